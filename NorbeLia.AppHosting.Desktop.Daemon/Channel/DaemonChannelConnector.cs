/*
 * Attaches a caller to the running service: connects through the platform's channel, says hello
 * and gives back the connection whose Api forwards to the service. No channel to connect to means
 * no service, said with the platform's hint; a refused hello is a DaemonRefusedException.
 */
using System.Text;
using NorbeLia.AppHosting.Desktop.Daemon.Platform;
using NorbeLia.AppHosting.Desktop.Exceptions;
using NorbeLia.Net.Toolkit.Extensions;

namespace NorbeLia.AppHosting.Desktop.Daemon.Channel;

public static class DaemonChannelConnector
{
    public static async Task<DaemonChannelConnection> Open(IDesktopPlatform platform, CancellationToken cancellationToken)
    {
        Stream stream;
        try
        {
            stream = await platform.Channel.Connect(cancellationToken).Vhc();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            throw new IOException(platform.Instance.NotRunningHint, ex);
        }

        var reader = new StreamReader(stream, Encoding.UTF8, false, -1, true);
        try
        {
            var answer = await DaemonChannelClient.Ask(stream, reader, cancellationToken).Vhc()
                         ?? throw new IOException("The service closed the channel before answering.");
            if (answer.RefusalMessage != null)
                throw new DaemonRefusedException(answer.RefusalMessage);

            return new DaemonChannelConnection(stream, reader);
        }
        catch
        {
            reader.Dispose();
            await stream.DisposeAsync().Vhc();
            throw;
        }
    }
}
