/*
 * Turns repeated reads of a whole log into output: First gives the last lines of the first read,
 * Next only what was added since the previous read. A log that got shorter (rotated or cleared) is
 * taken as new and given whole.
 */
namespace NorbeLia.AppLogic.Api.Logging;

public class ServiceLogFollower
{
    private int _length;

    public string First(string log, int lines)
    {
        _length = log.Length;
        // "a\nb\nc\n" with two lines gives "b\nc\n": a final break ends a line, it starts none.
        var all = log.Split('\n');
        var count = all.Length - (log.EndsWith('\n') ? 1 : 0);
        return string.Join('\n', all.Skip(Math.Max(0, count - lines)));
    }

    public string Next(string log)
    {
        var added = log.Length >= _length ? log[_length..] : log;
        _length = log.Length;
        return added;
    }
}
