/*
 * Keeps a tray icon and its menu in step with the app's state and the current language. The
 * constructor makes four badged icons from the app's icon, wires the menu clicks, installs the
 * icon on the application and only then subscribes to state reads. A read that differs in the
 * drawn fields swaps the icon and tooltip and sets which items are enabled. A language change
 * relabels the menu and redraws from the last stored state. One cancellation source also serves as
 * the disposed flag, so every handler returns early once it is cancelled.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Microsoft.Extensions.Logging;
using NorbeLia.AppHosting.Desktop.Abstractions;
using NorbeLia.AppLogic.Api;
using NorbeLia.AppLogic.Api.App;
using NorbeLia.Net.Toolkit;
using NorbeLia.Net.Toolkit.Extensions;
using NorbeLia.Net.Toolkit.Logging;

namespace NorbeLia.AppHosting.Avalonia.Desktop;

internal sealed class AvaloniaDesktopTray : IDisposable
{
    private readonly NorbeLiaApi _api;
    private readonly AvaloniaAppStateFollower _stateFollower;
    private readonly string _appName;
    private readonly IDesktopStrings _strings;
    private readonly Action _showWindow;
    private readonly Action _exit;
    private readonly TrayIcon _trayIcon;
    private readonly WindowIcon _connectedIcon;
    private readonly WindowIcon _connectingIcon;
    private readonly WindowIcon _disconnectedIcon;
    private readonly WindowIcon _blockedIcon;
    private readonly NativeMenuItem _openItem;
    private readonly NativeMenuItem _connectItem;
    private readonly NativeMenuItem _disconnectItem;
    private readonly NativeMenuItem _exitItem;
    private readonly CancellationTokenSource _cancellation = new();
    /// <summary>
    /// The last state read. It stays null until the first StateRead arrives, so until then
    /// UpdateWords sets only the labels and Connect opens the window.
    /// </summary>
    private AppState? _state;

    public AvaloniaDesktopTray(
        global::Avalonia.Application application,
        NorbeLiaApi api,
        AvaloniaAppStateFollower stateFollower,
        string appName,
        IDesktopStrings strings,
        Action showWindow,
        Action exit)
    {
        _api = api;
        _stateFollower = stateFollower;
        _appName = appName;
        _strings = strings;
        _showWindow = showWindow;
        _exit = exit;

        // Each tray icon is the app's icon with a connection badge layered over it.
        var appIcon = ReadAppIcon();
        // The source bitmaps are disposed here once the four icons are made, and also when making
        // one of them throws.
        try
        {
            _connectedIcon = AvaloniaConnectionBadge.Create(appIcon, DesktopConnectionBadge.Connected);
            _connectingIcon = AvaloniaConnectionBadge.Create(appIcon, DesktopConnectionBadge.Connecting);
            _disconnectedIcon = AvaloniaConnectionBadge.Create(appIcon, DesktopConnectionBadge.Disconnected);
            _blockedIcon = AvaloniaConnectionBadge.Create(appIcon, DesktopConnectionBadge.Blocked);
        }
        finally
        {
            foreach (var bitmap in appIcon)
                bitmap.Dispose();
        }

        _openItem = CreateItem(ShowWindow);
        // Click handlers are synchronous, so each async action is started and its task discarded.
        // Connect and Disconnect log their own failures unless cancellation has been requested.
        _connectItem = CreateItem(() => _ = Connect());
        _disconnectItem = CreateItem(() => _ = Disconnect());
        _exitItem = CreateItem(() => _ = Exit());

        _trayIcon = new TrayIcon
        {
            Icon = _disconnectedIcon,
            ToolTipText = appName,
            Menu = new NativeMenu
            {
                Items =
                {
                    _openItem,
                    new NativeMenuItemSeparator(),
                    _connectItem,
                    _disconnectItem,
                    new NativeMenuItemSeparator(),
                    _exitItem
                }
            }
        };
        // Clicking the icon itself shows the window.
        _trayIcon.Clicked += (_, _) => ShowWindow();

        // The labels are filled in before the icon is installed, so the menu never appears with
        // empty headers.
        UpdateWords();
        _strings.PropertyChanged += Strings_PropertyChanged;

        var icons = new TrayIcons();
        icons.Add(_trayIcon);
        TrayIcon.SetIcons(application, icons);

        // This subscription comes last, so no state read reaches the tray before the icon, menu
        // and labels exist.
        _stateFollower.StateRead += StateFollower_StateRead;
    }

    private static NativeMenuItem CreateItem(Action click)
    {
        var item = new NativeMenuItem();
        item.Click += (_, _) => click();
        return item;
    }

    private static IReadOnlyList<Bitmap> ReadAppIcon()
    {
        // The tray is wanted even when the build has no icon, so a failure here must not stop it.
        try
        {
            var bitmaps = AvaloniaAppIcon.Read();
            if (bitmaps.Count == 0)
                VhLogger.Instance.LogWarning("The app's build has no icon, so the tray shows the connection's badge alone.");
            return bitmaps;
        }
        catch (Exception ex)
        {
            VhLogger.Instance.LogError(ex, "The tray could not read the app's icon, so it shows the connection's badge alone.");
            return [];
        }
    }

    private void Strings_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // The menu's items are updated on the UI thread.
        Dispatcher.UIThread.Post(UpdateWords);
    }

    /// <summary>
    /// This runs through a post from Strings_PropertyChanged, so it can arrive after Dispose, and
    /// the check skips it then. Redrawing from _state refreshes the tooltip, which is built from
    /// the current strings.
    /// </summary>
    private void UpdateWords()
    {
        if (_cancellation.IsCancellationRequested)
            return;

        _openItem.Header = _strings.Open;
        _connectItem.Header = _strings.Connect;
        _disconnectItem.Header = _strings.Disconnect;
        _exitItem.Header = _strings.ExitAndDisconnect;

        if (_state != null)
            Update(_state);
    }

    private void StateFollower_StateRead(object? sender, AppState state)
    {
        if (_cancellation.IsCancellationRequested)
            return;

        // For example, a read that differs only in VpnProfile leaves the tray as drawn, but it is
        // still stored, so Connect sees the new profile.
        if (IsChanged(_state, state))
            Update(state);

        _state = state;
    }

    /// <summary>
    /// Only these four fields decide a redraw. A null drawn state always counts as changed, so the
    /// first read always draws.
    /// </summary>
    private static bool IsChanged(AppState? drawn, AppState state)
    {
        return drawn == null ||
               drawn.ConnectionState != state.ConnectionState ||
               drawn.CanConnect != state.CanConnect ||
               drawn.CanDisconnect != state.CanDisconnect ||
               drawn.IsKillSwitchBlocking != state.IsKillSwitchBlocking;
    }

    private void Update(AppState state)
    {
        // Any badge other than Connected, Connecting or Blocked falls back to the disconnected
        // icon.
        _trayIcon.Icon = AvaloniaConnectionBadge.ForState(state) switch
        {
            DesktopConnectionBadge.Connected => _connectedIcon,
            DesktopConnectionBadge.Connecting => _connectingIcon,
            DesktopConnectionBadge.Blocked => _blockedIcon,
            _ => _disconnectedIcon
        };

        // A blocking kill switch keeps the network down, so the tooltip says that instead of the connection's state.
        _trayIcon.ToolTipText = state.IsKillSwitchBlocking
            ? $"{_appName} - {_strings.KillSwitchBlockingMessage}"
            : $"{_appName} - {_strings.ConnectionStateText(state.ConnectionState)}";
        _connectItem.IsEnabled = state.CanConnect;
        // For example, CanDisconnect false with IsKillSwitchBlocking true still enables
        // Disconnect.
        _disconnectItem.IsEnabled = state.CanDisconnect || state.IsKillSwitchBlocking;
    }

    private void ShowWindow()
    {
        _showWindow();
    }

    private async Task Connect()
    {
        // With no state read yet, or no profile, the window is shown instead of calling connect.
        if (_state?.VpnProfile == null)
        {
            ShowWindow();
            return;
        }

        try
        {
            await _api.App.Connect(cancellationToken: _cancellation.Token);
        }
        catch (Exception ex) when (!_cancellation.IsCancellationRequested)
        {
            VhLogger.Instance.LogWarning(ex, "The tray's connect failed.");
            ShowWindow();
        }
    }

    private async Task Disconnect()
    {
        try
        {
            await _api.App.Disconnect(_cancellation.Token);
        }
        catch (Exception ex) when (!_cancellation.IsCancellationRequested)
        {
            VhLogger.Instance.LogWarning(ex, "The tray's disconnect failed.");
        }
    }

    private async Task Exit()
    {
        // A connection that is not idle is taken down before the app exits.
        if (_state is { IsIdle: false })
            await Disconnect();

        _exit();
    }

    public void Dispose()
    {
        // A second call to Dispose returns here because the source is already cancelled.
        if (_cancellation.IsCancellationRequested)
            return;

        // Cancelling first makes pending handlers and posted UpdateWords calls return early, and
        // it ends any pending connect or disconnect.
        _cancellation.TryCancel();
        _stateFollower.StateRead -= StateFollower_StateRead;
        _strings.PropertyChanged -= Strings_PropertyChanged;
        _trayIcon.Dispose();
        _cancellation.Dispose();
    }
}
