/*
 * Installs a downloaded update after the app has been used and then stayed idle for a set wait.
 * Each state change either cancels a pending wait when activity resumes, or arms one when the
 * state returns to None. One lock guards all shared fields, and the install runs outside it.
 */
using NorbeLia.AppLogic.Api.App;
using NorbeLia.AppLogic.App;
using NorbeLia.Net.Toolkit.Extensions;

namespace NorbeLia.AppHosting.Desktop.Daemon.Updaters;

public sealed class IdleUpdateInstaller : IDisposable
{
    public static readonly TimeSpan DefaultIdleWait = TimeSpan.FromSeconds(10);

    private readonly NorbeLiaApp _app;
    private readonly DesktopAppUpdaterProvider _updater;
    private readonly TimeSpan _idleWait;
    private readonly Lock _lock = new();
    private CancellationTokenSource? _waitCts;
    private bool _hasBeenInUse;
    private bool _disposed;

    public IdleUpdateInstaller(NorbeLiaApp app, DesktopAppUpdaterProvider updater, TimeSpan idleWait)
    {
        _app = app;
        _updater = updater;
        _idleWait = idleWait;
        app.ConnectionStateChanged += App_ConnectionStateChanged;
    }

    private void App_ConnectionStateChanged(object? sender, EventArgs e)
    {
        lock (_lock)
        {
            var state = _app.ConnectionState;
            // Disconnected is ignored outright, so it neither cancels a pending wait nor arms a
            // new one.
            if (_disposed || state == AppConnectionState.Disconnected)
                return;

            if (state != AppConnectionState.None)
            {
                _hasBeenInUse = true;
                CancelWait();
                return;
            }

            // Only one wait runs at a time, and only after a period of use. For example, Connected
            // followed by None arms a wait, but None at startup does not.
            if (!_hasBeenInUse || _waitCts is not null)
                return;

            _waitCts = new CancellationTokenSource();
            // The connect count is captured so the install check can tell whether a connect began
            // during the wait. The task is not awaited.
            _ = InstallAfterWait(_app.ConnectCount, _waitCts);
        }
    }

    private async Task InstallAfterWait(int connectCount, CancellationTokenSource waitCts)
    {
        try
        {
            await InstallAfterWait(connectCount, waitCts.Token).Vhc();
        }
        finally
        {
            lock (_lock)
            {
                // CancelWait clears the field before this runs, so the source is disposed here
                // only when this wait still owns it, and never twice.
                if (ReferenceEquals(_waitCts, waitCts))
                {
                    waitCts.Dispose();
                    _waitCts = null;
                }
            }
        }
    }

    private async Task InstallAfterWait(int connectCount, CancellationToken cancellationToken)
    {
        try
        {
            await Task.Delay(_idleWait, cancellationToken).Vhc();
        }
        catch (OperationCanceledException)
        {
            return;
        }

        lock (_lock)
        {
            if (_disposed || cancellationToken.IsCancellationRequested ||
                _app.ConnectionState != AppConnectionState.None)
                return;

            // Cleared so that a later idle period needs fresh use before another install attempt.
            _hasBeenInUse = false;
        }

        try
        {
            await _updater
                .InstallDownloadedUpdate(() => !_app.IsConnectBegunSince(connectCount) &&
                                               _app.ConnectionState == AppConnectionState.None,
                    cancellationToken).Vhc();
        }
        catch (OperationCanceledException)
        {
        }
    }

    private void CancelWait()
    {
        _waitCts?.Cancel();
        _waitCts?.Dispose();
        _waitCts = null;
    }

    public void Dispose()
    {
        lock (_lock)
        {
            _disposed = true;
            CancelWait();
        }

        _app.ConnectionStateChanged -= App_ConnectionStateChanged;
    }
}
