/*
 * A lock that only one process holds: a file opened with no sharing, kept open for as long as the
 * object lives. A second opener gets an IOException that IsHeld recognises.
 */
namespace NorbeLia.AppLogic.App;

public sealed class InstanceLockFile : IDisposable
{
    private readonly FileStream _stream;

    public InstanceLockFile(string filePath)
    {
        _stream = new FileStream(filePath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
    }

    // Windows reports a sharing or lock violation; Unix reports the refused lock as EWOULDBLOCK
    // (11 on Linux, 35 on macOS) in HResult.
    public static bool IsHeld(IOException ex)
    {
        if (ex.GetType() != typeof(IOException))
            return false;

        return OperatingSystem.IsWindows()
            ? (ex.HResult & 0xFFFF) is 32 or 33
            : ex.HResult == (OperatingSystem.IsLinux() ? 11 : 35);
    }

    public void Dispose()
    {
        _stream.Dispose();
    }
}
