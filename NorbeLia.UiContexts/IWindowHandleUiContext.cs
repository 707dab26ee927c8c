/*
 * A UI context that can hand a device its window's native handle, for system dialogs owned by the
 * window.
 */
namespace NorbeLia.Core.Client.Devices.Abstractions.UiContexts;

public interface IWindowHandleUiContext
{
    Task<nint> GetWindowHandle();
}
