/*
 * Reports whether a system tray can hold the app's icon. Windows always counts as having one. On
 * Linux an instance watches the session bus for an owner of the StatusNotifierWatcher name. When
 * the bus cannot be reached, or the system is neither of these, the watcher is null and no tray is
 * reported. WaitShownAsync lets a caller wait for a tray to appear later.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Tmds.DBus.Protocol;
using NorbeLia.Net.Toolkit.Logging;

namespace NorbeLia.AppHosting.Avalonia.Desktop;

/// <summary>
/// Tells whether a tray area is there to show the window's tray icon. On Linux
/// it watches the owner of the StatusNotifierWatcher on the session bus.
/// </summary>
internal sealed class AvaloniaTrayArea : IDisposable
{
    private const string StatusNotifierWatcherName = "org.kde.StatusNotifierWatcher";
    private readonly NameOwnerWatcher? _watcher;

    // GNOME's AppIndicator and KDE both have a StatusNotifierWatcher
    public static async Task<AvaloniaTrayArea> Watch()
    {
        return new AvaloniaTrayArea(OperatingSystem.IsLinux() ? await TryWatchLinux().ConfigureAwait(false) : null);
    }

    private static async Task<NameOwnerWatcher?> TryWatchLinux()
    {
        try
        {
            return await DBusConnection.Session.WatchNameOwnerAsync(StatusNotifierWatcherName).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            VhLogger.Instance.LogWarning(ex, "Could not reach the session bus, so the window has no tray icon.");
            return null;
        }
    }

    private AvaloniaTrayArea(NameOwnerWatcher? watcher)
    {
        _watcher = watcher;
    }

    // Windows always has a tray area
    public bool IsShown => OperatingSystem.IsWindows() || _watcher?.GetCurrentOwner() != null;

    // Waits until the tray area appears; returns false when waiting was cancelled or failed.
    public async Task<bool> WaitShownAsync(CancellationToken cancellationToken)
    {
        // Returns at once when the tray is already there or there is nothing to watch, which on
        // other systems or after a failed bus connection yields false.
        if (IsShown || _watcher == null)
            return IsShown;

        try
        {
            await _watcher.WaitForOwnerAsync(cancellationToken).ConfigureAwait(false);
            return true;
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            return false;
        }
        catch (Exception ex)
        {
            VhLogger.Instance.LogWarning(ex, "Could not wait for the desktop's tray.");
            return false;
        }
    }

    public void Dispose()
    {
        _watcher?.Dispose();
    }
}
