/*
 * Drives an AvaloniaDesktopTray in the headless test app through the fake App API: each test sets
 * a state, lets the follower read it and drains the UI dispatcher, then checks the tray icon's
 * tooltip and its Connect and Disconnect items. The expected tooltips hold raw keys such as
 * CONNECTION_STATE_NONE, which is what DesktopStrings gives for a word found in no file.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using NorbeLia.AppHosting.Avalonia.Desktop;
using NorbeLia.AppHosting.Desktop.Abstractions;
using NorbeLia.AppLogic.Api;
using NorbeLia.AppLogic.Api.App;
using NorbeLia.Net.Toolkit.Assets;

namespace NorbeLia.AppHosting.Avalonia.Tests;

public class DesktopTrayTest
{
    private readonly FakeAppApi _appApi = new();

    private (AvaloniaDesktopTray Tray, AvaloniaAppStateFollower Follower, TrayIcon Icon, NativeMenuItem Connect,
        NativeMenuItem Disconnect) CreateTray()
    {
        var api = new NorbeLiaApi { App = _appApi, VpnProfiles = null!, Account = null!, Starlink = null! };
        var follower = new AvaloniaAppStateFollower(_appApi, TimeSpan.FromMinutes(1));
        var strings = new DesktopStrings(new FolderAssetProvider(Path.GetTempPath()));
        var tray = new AvaloniaDesktopTray(Application.Current!, api, follower, "NorbeLia", strings, () => { }, () => { });
        // Single() fails unless exactly one tray icon is on the application.
        var icon = TrayIcon.GetIcons(Application.Current!)!.Single();
        // Separators are dropped before indexing, so items[1] and items[2] are the second and
        // third real entries, taken as Connect and Disconnect; a change in the menu order breaks
        // these tests.
        var items = icon.Menu!.Items.OfType<NativeMenuItem>().Where(x => x is not NativeMenuItemSeparator).ToArray();
        return (tray, follower, icon, items[1], items[2]);
    }

    /// <summary>
    /// Sets the fake's state, has the follower fetch it and drains the UI dispatcher, so the tray
    /// has redrawn before any assert.
    /// </summary>
    private async Task Read(AvaloniaAppStateFollower follower, AppState state)
    {
        _appApi.State = state;
        await follower.Read();
        Dispatcher.UIThread.RunJobs();
    }

    [AvaloniaTheory]
    [InlineData(true, false, false, true, false, "NorbeLia - CONNECTION_STATE_NONE")]
    [InlineData(false, true, false, false, true, "NorbeLia - CONNECTION_STATE_CONNECTED")]
    [InlineData(false, false, true, false, true, "NorbeLia - KILL_SWITCH_BLOCKING")] // blocking enables Disconnect
    public async Task A_read_sets_the_tooltip_and_the_menu(bool canConnect, bool canDisconnect, bool isBlocking,
        bool connectEnabled, bool disconnectEnabled, string toolTip)
    {
        var (tray, follower, icon, connect, disconnect) = CreateTray();
        using (tray)
        {
            // Rows pick Connected from canDisconnect, else None; in the blocking row the state
            // stays None, yet Disconnect is enabled and the tooltip shows the kill switch key
            // instead of the state.
            var connectionState = canDisconnect ? AppConnectionState.Connected : AppConnectionState.None;
            await Read(follower, FakeAppApi.NewState(connectionState, canConnect, canDisconnect, isBlocking));

            Assert.Equal(toolTip, icon.ToolTipText);
            Assert.Equal(connectEnabled, connect.IsEnabled);
            Assert.Equal(disconnectEnabled, disconnect.IsEnabled);
        }
    }

    [AvaloniaFact]
    public async Task Only_a_change_of_the_drawn_fields_redraws()
    {
        var (tray, follower, icon, connect, _) = CreateTray();
        using (tray)
        {
            await Read(follower, FakeAppApi.NewState(AppConnectionState.None, canConnect: true));
            // Overwritten by hand so that any redraw shows up as a change back.
            icon.ToolTipText = "drawn";

            // another profile alone leaves the tray as drawn, yet Connect sees it
            await Read(follower, FakeAppApi.NewState(AppConnectionState.None, canConnect: true, profileName: "p"));
            Assert.Equal("drawn", icon.ToolTipText);
            ((INativeMenuItemExporterEventsImplBridge)connect).RaiseClicked();
            Assert.Equal(1, _appApi.ConnectCount);

            // The connection state is a drawn field, so this read redraws the tooltip.
            await Read(follower, FakeAppApi.NewState(AppConnectionState.Connecting));
            Assert.Equal("NorbeLia - CONNECTION_STATE_CONNECTING", icon.ToolTipText);
        }
    }
}
