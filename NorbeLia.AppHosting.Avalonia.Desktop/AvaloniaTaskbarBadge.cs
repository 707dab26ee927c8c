/*
 * Keeps a connection badge on the taskbar button in step with the app state. Each StateRead event
 * from the follower picks a badge and a text and skips repeats. The change goes either to the
 * desktop shell or, on Windows only, to an AvaloniaTaskbarOverlay fed with a drawn image. Create
 * settles on one of these paths once and returns null when neither can be used. Dispose
 * unsubscribes, clears the shell's badge and frees the overlay, and any event that still arrives
 * afterwards is ignored.
 */
using Avalonia.Controls;
using Microsoft.Extensions.Logging;
using System;
using NorbeLia.AppHosting.Desktop.Abstractions;
using NorbeLia.AppLogic.Api.App;
using NorbeLia.Net.Toolkit.Logging;

namespace NorbeLia.AppHosting.Avalonia.Desktop;

/// <summary>
/// Shows the connection's badge on the taskbar button, following <see cref="AvaloniaAppStateFollower"/>.
/// It goes through the shell when there is one, otherwise through the Windows taskbar.
/// </summary>
internal sealed class AvaloniaTaskbarBadge : IDisposable
{
    private readonly AvaloniaAppStateFollower _stateFollower;
    private readonly IDesktopStrings _strings;
    private readonly IDesktopShell? _shell;
    private readonly AvaloniaTaskbarOverlay? _overlay;
    /// <summary>
    /// The last badge and text sent; null until the first state arrives.
    /// </summary>
    private (DesktopConnectionBadge Badge, string Text)? _shown;
    private bool _disposed;

    private AvaloniaTaskbarBadge(
        AvaloniaAppStateFollower stateFollower,
        IDesktopStrings strings,
        IDesktopShell? shell,
        AvaloniaTaskbarOverlay? overlay)
    {
        _stateFollower = stateFollower;
        _strings = strings;
        _shell = shell;
        _overlay = overlay;

        // The handler stays attached to the follower until Dispose removes it.
        _stateFollower.StateRead += StateFollower_StateRead;
    }

    // null when the taskbar is reached neither through the shell nor through the Windows taskbar;
    // there is then nothing to draw the badge on
    public static AvaloniaTaskbarBadge? Create(
        Window window,
        AvaloniaAppStateFollower stateFollower,
        IDesktopStrings strings,
        IDesktopShell? shell)
    {
        // A shell takes precedence even on Windows, and then no overlay is created.
        if (shell != null)
            return new AvaloniaTaskbarBadge(stateFollower, strings, shell, null);

        if (!OperatingSystem.IsWindows())
            return null;

        var overlay = TryCreateOverlay(window);
        return overlay == null
            ? null
            : new AvaloniaTaskbarBadge(stateFollower, strings, null, overlay);
    }

    private static AvaloniaTaskbarOverlay? TryCreateOverlay(Window window)
    {
        if (!OperatingSystem.IsWindows())
            return null;

        try
        {
            return new AvaloniaTaskbarOverlay(window);
        }
        catch (Exception ex)
        {
            // the client must not fail to start over this decoration
            VhLogger.Instance.LogError(ex,
                "Could not reach the taskbar, so its button shows no connection badge.");
            return null;
        }
    }

    private void StateFollower_StateRead(object? sender, AppState state)
    {
        // Ignores an event raised after Dispose.
        if (_disposed)
            return;

        // The kill-switch badge takes its text from the blocking message, and any other badge
        // describes the connection state.
        var badge = AvaloniaConnectionBadge.ForState(state);
        var text = badge == DesktopConnectionBadge.Blocked
            ? _strings.KillSwitchBlockingMessage
            : _strings.ConnectionStateText(state.ConnectionState);

        // only a change of the badge or its text repaints it
        if (_shown is { } shown && shown.Badge == badge && shown.Text == text)
            return;

        // Recorded before showing, so a state that failed to paint is not retried until the badge
        // or the text changes.
        _shown = (badge, text);

        try
        {
            Show(badge, text);
        }
        catch (Exception ex)
        {
            VhLogger.Instance.LogError(ex, "Could not show the connection's badge on the taskbar button.");
        }
    }

    private void Show(DesktopConnectionBadge badge, string text)
    {
        if (_shell != null)
        {
            _shell.ShowConnectionBadge(badge);
            return;
        }

        // The text reaches only the overlay; the shell path receives the badge alone.
        if (_overlay != null && OperatingSystem.IsWindows())
            _overlay.SetIcon(AvaloniaConnectionBadge.DrawAlone(badge, _overlay.IconSize), text);
    }

    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;

        _stateFollower.StateRead -= StateFollower_StateRead;

        // take the badge off the taskbar button
        try
        {
            _shell?.ShowConnectionBadge(null);
        }
        catch (Exception ex)
        {
            VhLogger.Instance.LogError(ex, "Could not take the connection's badge off the taskbar button.");
        }

        if (OperatingSystem.IsWindows())
            _overlay?.Dispose();
    }
}
