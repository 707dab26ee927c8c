/*
 * Reads the app's state (App.GetState) on a timer and raises StateRead with each read on the UI
 * thread, where the tray, the taskbar badge and the window draw it. A failed read is logged and
 * tried again on the next tick. Dispose stops the timer; a read still under way raises nothing.
 */
using Avalonia.Threading;
using Microsoft.Extensions.Logging;
using NorbeLia.AppLogic.Api.App;
using NorbeLia.Net.Toolkit;
using NorbeLia.Net.Toolkit.Extensions;
using NorbeLia.Net.Toolkit.Logging;

namespace NorbeLia.AppHosting.Avalonia.Desktop;

public sealed class AvaloniaAppStateFollower(IAppApi appApi, TimeSpan interval) : IDisposable
{
    private readonly CancellationTokenSource _cancellation = new();

    public event EventHandler<AppState>? StateRead;

    // The last state read; null until the first read.
    public AppState? State { get; private set; }

    public void Start()
    {
        _ = Follow();
    }

    private async Task Follow()
    {
        while (!_cancellation.IsCancellationRequested)
        {
            await Read().Vhc();
            try
            {
                await Task.Delay(interval, _cancellation.Token).Vhc();
            }
            catch (OperationCanceledException)
            {
                return;
            }
        }
    }

    // Also called after an action, so the change shows without waiting for the next tick.
    public async Task Read()
    {
        try
        {
            var state = await appApi.GetState(_cancellation.Token).Vhc();
            Dispatcher.UIThread.Post(() =>
            {
                if (_cancellation.IsCancellationRequested)
                    return;

                State = state;
                StateRead?.Invoke(this, state);
            });
        }
        catch (Exception ex)
        {
            // after Dispose a failed read is expected, so it is not logged
            if (!_cancellation.IsCancellationRequested)
                VhLogger.Instance.LogWarning(ex, "Could not read the app's state.");
        }
    }

    public void Dispose()
    {
        _cancellation.TryCancel();
    }
}
