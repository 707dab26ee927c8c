/*
 * Opens one connection through the channel, sends a hello with the client's protocol version,
 * reads the single answer line, and always disposes the stream afterwards.
 */
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using NorbeLia.AppHosting.Desktop.Channel;
using NorbeLia.AppHosting.Desktop.Daemon.Platform;
using NorbeLia.Net.Toolkit.Extensions;

namespace NorbeLia.AppHosting.Desktop.Daemon.Channel;

public static class DaemonChannelClient
{
    /// <summary>
    /// The reader is passed separately so that a caller who keeps one reader can reuse its buffered
    /// bytes for later lines.
    /// </summary>
    internal static async Task<DaemonChannelAnswer> Ask(Stream stream, StreamReader reader, CancellationToken cancellationToken)
    {
        await DaemonChannelLines.Write(stream, new DaemonChannelHello { Version = DaemonChannelAnswer.CurrentVersion }, cancellationToken).Vhc();
        return await DaemonChannelLines.Read<DaemonChannelAnswer>(reader, cancellationToken).Vhc();
    }

    public static async Task<DaemonChannelAnswer> AskOnce(IDaemonChannel channel, CancellationToken cancellationToken)
    {
        var stream = await channel.Connect(cancellationToken).Vhc();
        try
        {
            // leaveOpen is true, so the finally block alone disposes the stream.
            using var reader = new StreamReader(stream, Encoding.UTF8, true, -1, true);
            // A null here means the stream ended before a full line arrived.
            return await Ask(stream, reader, cancellationToken).Vhc()
                ?? throw new IOException("The service closed the channel before answering.");
        }
        finally
        {
            if (stream is not null) await stream.DisposeAsync();
        }
    }
}
