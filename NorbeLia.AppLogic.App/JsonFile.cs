/*
 * Reads and writes the app's JSON files in storage. A write goes to a temporary file first and
 * replaces the old one, so a crash never leaves half a file; a file only its owner may read is
 * created with that mode.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace NorbeLia.AppLogic.App;

internal static class JsonFile
{
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    // Null when the file is missing.
    public static T? Read<T>(string filePath) where T : class
    {
        return File.Exists(filePath) ? JsonSerializer.Deserialize<T>(File.ReadAllText(filePath), Options) : null;
    }

    public static void Write<T>(string filePath, T value, UnixFileMode? unixCreateMode = null)
    {
        var tempPath = filePath + ".tmp";
        var options = new FileStreamOptions { Mode = FileMode.Create, Access = FileAccess.Write };
        if (unixCreateMode != null && !OperatingSystem.IsWindows())
            options.UnixCreateMode = unixCreateMode;
        using (var stream = new FileStream(tempPath, options))
            JsonSerializer.Serialize(stream, value, Options);
        File.Move(tempPath, filePath, true);
    }

    // A separate copy, so a caller's changes reach the app only through its API.
    public static T Clone<T>(T value) => JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(value, Options), Options)!;
}
