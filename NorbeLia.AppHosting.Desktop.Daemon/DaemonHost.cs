/*
 * The service as it runs on any platform: it takes the service lock, starts the app (which starts
 * its web server), listens on the channel and serves callers, and keeps the update installers
 * attached until the stop token fires. The app then shuts down, unless the quick-close token cuts
 * the wait short.
 */
using Microsoft.Extensions.Logging;
using NorbeLia.AppHosting.Desktop.Daemon.Channel;
using NorbeLia.AppHosting.Desktop.Daemon.Platform;
using NorbeLia.AppHosting.Desktop.Daemon.Updaters;
using NorbeLia.AppHosting.Desktop.Platform;
using NorbeLia.AppLogic.App;
using NorbeLia.Net.Toolkit.Extensions;
using NorbeLia.Net.Toolkit.Logging;

namespace NorbeLia.AppHosting.Desktop.Daemon;

public sealed class DaemonHost(
    NorbeLiaAppOptions options,
    IDaemonChannel channel,
    Func<IDisposable> takeLock,
    TimeSpan idleUpdateWait) : IAppDaemonHost
{
    public async Task<int> Run(CancellationToken stopToken, CancellationToken quickCloseToken)
    {
        using var serviceLock = takeLock();
        var app = await NorbeLiaApp.Create(options, stopToken).Vhc();
        try
        {
            await using var listener = await channel.Listen(stopToken).Vhc();
            using var idleUpdateInstaller = new IdleUpdateInstaller(app, app.Updater, idleUpdateWait);
            using var missedUpdateRetrier = new MissedUpdateRetrier(app, app.Updater);
            VhLogger.Instance.LogInformation("The service runs. Its page: {WebUrl}", app.WebUrl);
            await new DaemonChannelServer(listener, app.Api).Run(stopToken).Vhc();
        }
        catch (OperationCanceledException) when (stopToken.IsCancellationRequested)
        {
        }
        finally
        {
            await Task.WhenAny(app.DisposeAsync().AsTask(), Task.Delay(Timeout.Infinite, quickCloseToken)).Vhc();
        }

        return 0;
    }
}
