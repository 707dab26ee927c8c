/*
 * Retries a missed update each time the connection newly reaches Connected. Interlocked flags make
 * it fire only on the transition into Connected and keep at most one retry running.
 */
using NorbeLia.AppLogic.Api.App;
using NorbeLia.AppLogic.App;
using NorbeLia.Net.Toolkit.Extensions;

namespace NorbeLia.AppHosting.Desktop.Daemon.Updaters;

public sealed class MissedUpdateRetrier : IDisposable
{
    private readonly NorbeLiaApp _app;
    private readonly DesktopAppUpdaterProvider _updater;
    private int _isConnected;
    private int _isRetrying;
    private volatile bool _disposed;

    public MissedUpdateRetrier(NorbeLiaApp app, DesktopAppUpdaterProvider updater)
    {
        _app = app;
        _updater = updater;
        app.ConnectionStateChanged += App_ConnectionStateChanged;
    }

    private void App_ConnectionStateChanged(object? sender, EventArgs e)
    {
        if (_disposed)
            return;

        var isConnected = _app.ConnectionState == AppConnectionState.Connected;
        var wasConnected = Interlocked.Exchange(ref _isConnected, isConnected ? 1 : 0) == 1;
        // A transition into Connected that arrives while _isRetrying is 1 is dropped, not queued.
        if (isConnected && !wasConnected && Interlocked.Exchange(ref _isRetrying, 1) == 0)
            _ = Retry(CancellationToken.None);
    }

    private async Task Retry(CancellationToken cancellationToken)
    {
        try
        {
            await _updater.RetryMissedUpdate(cancellationToken).Vhc();
        }
        finally
        {
            // Reset in finally so that a failed retry does not block later ones.
            Volatile.Write(ref _isRetrying, 0);
        }
    }

    public void Dispose()
    {
        _disposed = true;
        _app.ConnectionStateChanged -= App_ConnectionStateChanged;
    }
}
