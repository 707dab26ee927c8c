/*
 * Runs one command's work against the running service: opens a connection, hands its Api to the
 * work and closes it. A failure, including no service to reach, is printed and gives exit code 1;
 * an interrupt gives 130.
 */
using NorbeLia.AppHosting.Desktop.Daemon.Channel;
using NorbeLia.AppHosting.Desktop.Daemon.Platform;
using NorbeLia.AppLogic.Api;
using NorbeLia.Net.Toolkit.Extensions;

namespace NorbeLia.AppHosting.Desktop.Daemon.Commands;

internal static class DaemonSession
{
    public static async Task<int> Run(IDesktopPlatform platform, Func<NorbeLiaApi, CancellationToken, Task<int>> run,
        CancellationToken cancellationToken)
    {
        try
        {
            await using var connection = await DaemonChannelConnector.Open(platform, cancellationToken).Vhc();
            return await run(connection.Api, cancellationToken).Vhc();
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            return 130;
        }
        catch (Exception ex)
        {
            await CliPrinter.Error(ex.Message).Vhc();
            return 1;
        }
    }
}
