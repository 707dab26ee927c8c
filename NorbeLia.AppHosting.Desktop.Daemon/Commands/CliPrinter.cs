/*
 * Writes command output to the console as indented camelCase JSON, as aligned name-value lines, as
 * plain lines or as errors, and formats byte counts with binary units.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using NorbeLia.Net.Toolkit.Extensions;

namespace NorbeLia.AppHosting.Desktop.Daemon.Commands;

internal static class CliPrinter
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    public static Task Json<T>(T value, CancellationToken cancellationToken)
    {
        return Console.Out.WriteLineAsync(JsonSerializer.Serialize(value, JsonOptions).AsMemory(), cancellationToken);
    }

    public static Task Fields(IReadOnlyList<(string Name, string Value)> fields, CancellationToken cancellationToken)
    {
        // Each name gets a colon and is padded to the longest name plus two. For "Id" and "Status"
        // the width is 6, so every value starts at column 8. An empty list prints a blank line.
        var width = fields.Count == 0 ? 0 : fields.Max(x => x.Name.Length);
        var text = string.Join(Environment.NewLine,
            fields.Select(x => (x.Name + ":").PadRight(width + 2) + x.Value));
        return Console.Out.WriteLineAsync(text.AsMemory(), cancellationToken);
    }

    public static Task Line(string text, CancellationToken cancellationToken)
    {
        return Console.Out.WriteLineAsync(text.AsMemory(), cancellationToken);
    }

    public static Task Error(string text)
    {
        return Console.Error.WriteLineAsync(text.AsMemory(), CancellationToken.None);
    }

    public static string Bytes(long value)
    {
        string[] units = ["B", "KB", "MB", "GB", "TB"];
        var number = (double)value;
        var unit = 0;
        // Divides by 1024 until the number is below 1024 or the unit reaches TB. For 1536 this
        // gives 1.5 KB, while 500 and any negative value stay in bytes.
        for (; number >= 1024 && unit < units.Length - 1; number /= 1024, unit++)
        {
        }

        return unit == 0 ? $"{value} B" : $"{number:0.##} {units[unit]}";
    }
}
