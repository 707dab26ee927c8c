/*
 * The in-process IAppApi: the app's settings, state, connection, updates and log. Remote access
 * is the web server's, in NorbeLiaApp.WebHost.
 */
using NorbeLia.AppLogic.Api.App;
using NorbeLia.AppLogic.Api.Settings;
using NorbeLia.AppLogic.Api.Updaters;
using NorbeLia.Net.Toolkit.Extensions;

namespace NorbeLia.AppLogic.App.Services;

/// <summary>
/// Each member passes straight through to NorbeLiaApp or to its Updater. The settings, state and
/// profiles come from the app's lock-guarded copies.
/// </summary>
internal class AppService(NorbeLiaApp app) : IAppApi
{
    public Task<AppInfo> GetInfo(CancellationToken cancellationToken)
    {
        // UserSettings here is the clone from GetUserSettings, so the caller may change it freely.
        return Task.FromResult(new AppInfo
        {
            Descriptor = new AppDescriptor { AppName = app.Options.AppName, Version = app.AppVersion },
            UserSettings = app.GetUserSettings(),
            WebUrl = app.WebUrl
        });
    }

    public Task SetUserSettings(UserSettings userSettings, CancellationToken cancellationToken)
    {
        app.SetUserSettings(userSettings);
        return Task.CompletedTask;
    }

    // No kill switch is kept on this platform, so it never blocks.
    public Task<AppState> GetState(CancellationToken cancellationToken)
    {
        var connectionState = app.ConnectionState;
        var vpnProfile = app.CurrentVpnProfile;
        // Only None counts as idle. Disconnected does not, although the app moves on from it to
        // None straight away.
        var isIdle = connectionState == AppConnectionState.None;
        // CanConnect also needs a current profile that still resolves in the store. CanDisconnect
        // is true only while connecting or connected.
        return Task.FromResult(new AppState
        {
            ConnectionState = connectionState,
            CanConnect = isIdle && vpnProfile != null,
            CanDisconnect = connectionState is AppConnectionState.Connecting or AppConnectionState.Connected,
            IsIdle = isIdle,
            IsKillSwitchBlocking = false,
            VpnProfile = vpnProfile,
            CurrentUiCultureInfo = new UiCultureInfo { Code = app.CultureCode },
            UpdaterStatus = app.Updater.Status
        });
    }

    /// <summary>
    /// A null id connects with the current profile. A connect while a tunnel exists returns without
    /// starting another one.
    /// </summary>
    public Task Connect(Guid? vpnProfileId = null, CancellationToken cancellationToken = default) =>
        app.Connect(vpnProfileId, cancellationToken);

    /// <summary>
    /// The token is not passed on, because the app's Disconnect takes none and returns a completed
    /// task.
    /// </summary>
    public Task Disconnect(CancellationToken cancellationToken) => app.Disconnect();

    public Task<VersionCheckResult> VersionCheck(CancellationToken cancellationToken) =>
        app.Updater.VersionCheck(cancellationToken);

    public Task StartUpdate(CancellationToken cancellationToken) => app.Updater.StartUpdate(cancellationToken);

    public Task CompleteUpdate(CancellationToken cancellationToken) => app.Updater.CompleteUpdate(cancellationToken);

    public Task<RemoteAccessState> StartRemoteAccess(CancellationToken cancellationToken) =>
        app.StartRemoteAccess(cancellationToken);

    public Task StopRemoteAccess(CancellationToken cancellationToken) => app.StopRemoteAccess(cancellationToken);

    public Task<RemoteAccessState> GetRemoteAccess(CancellationToken cancellationToken) =>
        app.GetRemoteAccess(cancellationToken);

    /// <summary>
    /// Reads service.log straight from the storage folder and gives an empty string when the file
    /// does not exist yet.
    /// </summary>
    public Task<string> Log(CancellationToken cancellationToken) =>
        NorbeLiaApp.ReadLog(app.Options.StoragePath, cancellationToken);
}
