/*
 * What the host needs from a UI class: its main window, made once the app is up. The host titles,
 * places, shows and hides the window itself.
 */
using Avalonia.Controls;
using NorbeLia.AppHosting.Avalonia.Desktop;
using NorbeLia.AppHosting.Desktop.Abstractions;
using NorbeLia.AppLogic.Api;
using NorbeLia.AppLogic.Api.App;

namespace NorbeLia.AppHosting.Avalonia;

public interface IAvaloniaUi
{
    Window CreateMainWindow(NorbeLiaApi api, AppInfo appInfo, AvaloniaAppStateFollower stateFollower,
        IDesktopStrings strings, IDesktopShell? shell);
}
