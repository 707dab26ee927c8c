/*
 * Implements the client side of the service's control channel handshake. AskOnce connects and
 * wraps the stream in a UTF-8 reader. It then calls Ask, which writes a DaemonChannelHello
 * carrying the answer type's current version and reads one JSON line back. DaemonChannelLines
 * frames every message as one compact JSON object followed by a newline. ReadBounded offers a
 * capped, byte-at-a-time read of such a line straight from the stream.
 */
using System.Text;
using System.Text.Json;
using NorbeLia.Net.Toolkit.Extensions;

namespace NorbeLia.AppUi.Hosting.Desktop.Daemon.Channel;

/// <summary>
/// One attachment to the service's control channel: sends this side's hello, then reads the
/// service's answer.
/// </summary>
public static class DaemonChannelClient
{
    /// <summary>
    /// Sends the hello with the current version and reads the first line back as the answer, or
    /// null when the stream ends first.
    /// </summary>
    public static async Task<Desktop.Channel.DaemonChannelAnswer> Ask(Stream stream, StreamReader reader,
        CancellationToken cancellationToken)
    {
        // The hello is fully written and flushed before the read starts; the reader must wrap the
        // same stream the hello was written to.
        await DaemonChannelLines.Write(stream,
            new DaemonChannelHello {Version = Desktop.Channel.DaemonChannelAnswer.CurrentVersion}, cancellationToken).Vhc();
        // A null from Read passes through unchanged; AskOnce turns it into an IOException.
        return await DaemonChannelLines.Read<Desktop.Channel.DaemonChannelAnswer>(reader, cancellationToken).Vhc();
    }

    /// <summary>
    /// Attaches to a control channel for a single question, then closes it.
    /// </summary>
    public static async Task<Desktop.Channel.DaemonChannelAnswer> AskOnce(Platform.IDaemonChannel channel, CancellationToken cancellationToken)
    {
        var stream = await channel.Connect(cancellationToken).Vhc();
        // The reader is declared after the stream, so it is disposed first, and leaveOpen keeps
        // that from closing the stream before the stream's own disposal.
        await using var _ = stream.ConfigureAwait(false);
        using var reader = new StreamReader(stream, Encoding.UTF8, leaveOpen: true);
        return await Ask(stream, reader, cancellationToken).Vhc()
            ?? throw new IOException("The service closed the channel before answering.");
    }
}

/// <summary>
/// Sent once, before anything else down a control channel attachment, so a service knows whose
/// version it is talking to.
/// </summary>
public class DaemonChannelHello
{
    public required string Version { get; init; }
}

/// <summary>Writes and reads single JSON lines on a control channel.</summary>
internal static class DaemonChannelLines
{
    /// <summary>
    /// Unindented output keeps each serialized object on one line, which the newline framing
    /// depends on.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = false };

    /// <summary>Writes <paramref name="line"/> as one JSON line and flushes the stream.</summary>
    public static async Task Write<T>(Stream stream, T line, CancellationToken cancellationToken)
    {
        // E.g. a hello becomes {"Version":...} plus "\n", encoded into one buffer so a single
        // write sends the whole line.
        var data = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(line, Options) + "\n");
        await stream.WriteAsync(data, cancellationToken).Vhc();
        // The flush pushes the line out of any stream buffering before the caller waits for an
        // answer.
        await stream.FlushAsync(cancellationToken).Vhc();
    }

    /// <summary>Reads one line off <paramref name="reader"/>, or the end of the stream.</summary>
    public static async Task<T?> Read<T>(StreamReader reader, CancellationToken cancellationToken) where T : class
    {
        var line = await reader.ReadLineAsync(cancellationToken).Vhc();
        // An empty line makes the deserializer throw JsonException, while a JSON null literal
        // returns null just as the end of the stream does.
        return line is null ? null : JsonSerializer.Deserialize<T>(line, Options);
    }

    /// <summary>
    /// Reads a line only up to <paramref name="maxLength"/> bytes, or null at the end of the stream.
    /// </summary>
    /// <remarks>
    /// A byte at a time, so nothing past the line's newline is read.
    /// </remarks>
    public static async Task<T?> ReadBounded<T>(Stream stream, int maxLength, CancellationToken cancellationToken) where T : class
    {
        // The newline must fall within maxLength bytes, so a limit of 10 allows 9 content bytes,
        // and a limit of 0 always throws.
        var line = new byte[maxLength];
        var length = 0;
        while (length < maxLength) {
            // An end of stream in mid-line also returns null, dropping the bytes already read.
            if (await stream.ReadAsync(line.AsMemory(length, 1), cancellationToken).Vhc() is 0)
                return null;

            // The newline itself is left out of the span given to the deserializer.
            if (line[length] is (byte)'\n')
                return JsonSerializer.Deserialize<T>(line.AsSpan(0, length), Options);

            length++;
        }

        throw new InvalidDataException($"The line is longer than {maxLength} bytes.");
    }
}
