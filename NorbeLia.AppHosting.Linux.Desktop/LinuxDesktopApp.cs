/*
 * The plainest UI class: a window with the app's name, the connection's state as the app reads
 * it, and a link that opens the app's own page (AppInfo.WebUrl) through the desktop shell.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using NorbeLia.AppHosting.Avalonia;
using NorbeLia.AppHosting.Avalonia.Desktop;
using NorbeLia.AppHosting.Desktop.Abstractions;
using NorbeLia.AppLogic.Api;
using NorbeLia.AppLogic.Api.App;

namespace NorbeLia.AppHosting.Linux.Desktop;

public class LinuxDesktopApp : NorbeLiaAvaloniaAppBase, IAvaloniaUi
{
    public Window CreateMainWindow(NorbeLiaApi api, AppInfo appInfo, AvaloniaAppStateFollower stateFollower,
        IDesktopStrings strings, IDesktopShell? shell)
    {
        var state = new TextBlock { FontSize = 18, HorizontalAlignment = HorizontalAlignment.Center };
        // Each state the follower reads replaces the text, which stays empty until the first read;
        // while the kill switch blocks, its message is shown instead of the connection state.
        stateFollower.StateRead += (_, x) => state.Text = x.IsKillSwitchBlocking
            ? strings.KillSwitchBlockingMessage
            : strings.ConnectionStateText(x.ConnectionState);

        // The link is enabled only when the app has a page URL and there is a shell to open it,
        // which is what lets the click handler use ! on both.
        var link = new HyperlinkButton
        {
            Content = $"Open {appInfo.Descriptor.AppName}'s page",
            HorizontalAlignment = HorizontalAlignment.Center,
            IsEnabled = appInfo.WebUrl != null && shell != null
        };
        // The task OpenLink returns is discarded, so a failed open is not reported here and the
        // click returns without waiting.
        link.Click += (_, _) => _ = shell!.OpenLink(appInfo.WebUrl!, CancellationToken.None);

        var window = new Window
        {
            Content = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
                Spacing = 24,
                Children =
                {
                    new TextBlock
                    {
                        Text = appInfo.Descriptor.AppName, FontSize = 32, FontWeight = FontWeight.Bold,
                        HorizontalAlignment = HorizontalAlignment.Center
                    },
                    state,
                    link
                }
            }
        };
        // The application's BackgroundBrush resource is used only when it exists and is a brush;
        // otherwise the window keeps its default background.
        if (this.TryFindResource("BackgroundBrush", out var background) && background is IBrush brush)
            window.Background = brush;
        return window;
    }
}
