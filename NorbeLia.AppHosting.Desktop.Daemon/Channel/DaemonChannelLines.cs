/*
 * Carries one JSON object per line. Write serializes and flushes, Read takes a line through a
 * StreamReader, and ReadBounded reads directly from the stream with a size limit.
 * DaemonChannelHello is the client's greeting.
 */
using System;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using NorbeLia.Net.Toolkit.Extensions;

namespace NorbeLia.AppHosting.Desktop.Daemon.Channel;

internal class DaemonChannelHello
{
    public required string Version { get; init; }
}

// Line-delimited JSON over the channel's stream. A line is not framed by length: JSON escapes the
// line break a value could otherwise contain, so the break always, and only, ends a line.
internal static class DaemonChannelLines
{
    /// <summary>
    /// Unindented output keeps each message on the single line that the framing needs.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = false };

    public static async Task Write<T>(Stream stream, T line, CancellationToken cancellationToken)
    {
        var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(line, Options) + "\n");
        await stream.WriteAsync(bytes, cancellationToken).Vhc();
        // Flushing sends the line before the caller waits for an answer.
        await stream.FlushAsync(cancellationToken).Vhc();
    }

    // Keeps the reader over the caller's stream open, because whatever was buffered past a line
    // is reused with the next one.
    public static async Task<T?> Read<T>(StreamReader reader, CancellationToken cancellationToken)
        where T : class
    {
        var raw = await reader.ReadLineAsync(cancellationToken).Vhc();
        // The result is null at end of stream, and also when the line is the JSON literal null.
        return raw is null ? null : JsonSerializer.Deserialize<T>(raw, Options);
    }

    // Reads at most `maxLength` bytes up to the first line break. Byte by byte rather than
    // through a `BufferedStream`, so nothing past the line is taken from the stream.
    public static async Task<T?> ReadBounded<T>(Stream stream, int maxLength, CancellationToken cancellationToken)
        where T : class
    {
        var line = new byte[maxLength];
        var length = 0;

        while (length < maxLength)
        {
            var read = await stream.ReadAsync(line.AsMemory(length, 1), cancellationToken).Vhc();
            // If the stream ends before a break, the partial bytes are dropped and null is
            // returned.
            if (read == 0)
                return null;

            if (line[length] == '\n')
                return JsonSerializer.Deserialize<T>(line.AsSpan(0, length), Options);

            length++;
        }

        // With maxLength 4, four bytes without a break are read and the fifth stays on the stream.
        // A maxLength of 0 throws without reading.
        throw new InvalidDataException($"The line is longer than {maxLength} bytes.");
    }
}
