/*
 * Reads and writes the app's JSON files in storage. A write goes to a temporary file first and
 * replaces the old one, so a crash never leaves half a file.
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

    public static void Write<T>(string filePath, T value)
    {
        var tempPath = filePath + ".tmp";
        File.WriteAllText(tempPath, JsonSerializer.Serialize(value, Options));
        File.Move(tempPath, filePath, true);
    }

    // A separate copy, so a caller's changes reach the app only through its API.
    public static T Clone<T>(T value) => JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(value, Options), Options)!;
}
