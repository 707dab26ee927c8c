/*
 * A snapshot of the app, read whole on each GetState.
 */
using NorbeLia.AppLogic.Api.Updaters;
using NorbeLia.AppLogic.Api.VpnProfiles;

namespace NorbeLia.AppLogic.Api.App;

public class AppState
{
    public required AppConnectionState ConnectionState { get; init; }
    public bool CanConnect { get; init; }
    public bool CanDisconnect { get; init; }
    public bool IsIdle { get; init; }
    public bool IsKillSwitchBlocking { get; init; }
    public VpnProfileInfo? VpnProfile { get; init; }
    public required UiCultureInfo CurrentUiCultureInfo { get; init; }
    // Null when no newer version is offered.
    public AppUpdaterStatus? UpdaterStatus { get; init; }
}

public class UiCultureInfo
{
    public required string Code { get; init; }
}

// Disconnected is passed through on the way back to None.
public enum AppConnectionState
{
    None,
    Connecting,
    Connected,
    Disconnected
}
