/*
 * Exposes one Avalonia window to the app logic. Every query is marshalled onto the UI thread
 * through the dispatcher and returned as a task, so callers on any thread can await the answer.
 */
using Avalonia.Controls;
using Avalonia.Threading;
using System;
using System.Threading.Tasks;
using NorbeLia.AppLogic.Abstractions.UiContexts;
using NorbeLia.Core.Client.Devices.Abstractions.UiContexts;

namespace NorbeLia.AppHosting.Avalonia.Desktop;

internal sealed class AvaloniaUiContext(Window window) : IWindowHandleUiContext, IUiContext
{
    public Task<bool> IsActive()
    {
        return Dispatcher.UIThread.InvokeAsync(() => window.IsActive).GetTask();
    }

    public Task<bool> IsDestroyed()
    {
        // Any hidden window, not only a closed one, is reported as destroyed.
        return Dispatcher.UIThread.InvokeAsync(() => !window.IsVisible).GetTask();
    }

    public Task<nint> GetWindowHandle()
    {
        return Dispatcher.UIThread.InvokeAsync(() =>
            (window.TryGetPlatformHandle() ?? throw new InvalidOperationException("The window has no native handle.")).Handle).GetTask();
    }

    public Task<T> RunOnUiThread<T>(Func<T> action)
    {
        return Dispatcher.UIThread.InvokeAsync(action).GetTask();
    }
}
