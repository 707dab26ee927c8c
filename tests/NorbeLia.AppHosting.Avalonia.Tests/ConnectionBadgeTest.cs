/*
 * Checks which tray badge each connection state gives: None and Disconnected both give
 * Disconnected, and a blocking kill switch gives Blocked even while Connected.
 */
using NorbeLia.AppHosting.Avalonia.Desktop;
using NorbeLia.AppHosting.Desktop.Abstractions;
using NorbeLia.AppLogic.Api.App;

namespace NorbeLia.AppHosting.Avalonia.Tests;

public class ConnectionBadgeTest
{
    [Theory]
    [InlineData(AppConnectionState.None, false, DesktopConnectionBadge.Disconnected)]
    [InlineData(AppConnectionState.Connecting, false, DesktopConnectionBadge.Connecting)]
    [InlineData(AppConnectionState.Connected, false, DesktopConnectionBadge.Connected)]
    [InlineData(AppConnectionState.Disconnected, false, DesktopConnectionBadge.Disconnected)]
    [InlineData(AppConnectionState.Connected, true, DesktopConnectionBadge.Blocked)] // the kill switch wins
    public void ForState(AppConnectionState connectionState, bool isKillSwitchBlocking, DesktopConnectionBadge expected)
    {
        // Every other field keeps NewState's defaults: CanConnect and CanDisconnect false, and no
        // profile.
        var state = FakeAppApi.NewState(connectionState, isKillSwitchBlocking: isKillSwitchBlocking);

        Assert.Equal(expected, AvaloniaConnectionBadge.ForState(state));
    }
}
