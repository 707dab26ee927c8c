/*
 * The app as a whole: its settings, connection, updates, remote access and log.
 */
using NorbeLia.AppLogic.Api.Settings;
using NorbeLia.AppLogic.Api.Updaters;

namespace NorbeLia.AppLogic.Api.App;

public interface IAppApi
{
    Task<AppInfo> GetInfo(CancellationToken cancellationToken);
    Task SetUserSettings(UserSettings userSettings, CancellationToken cancellationToken);
    Task<AppState> GetState(CancellationToken cancellationToken);
    Task Connect(Guid? vpnProfileId = null, CancellationToken cancellationToken = default);
    Task Disconnect(CancellationToken cancellationToken);
    /// <summary>
    /// In the desktop updater, Unknown comes back when no update URL is set, when the publish info
    /// can't be read, or when either version fails to parse.
    /// </summary>
    Task<VersionCheckResult> VersionCheck(CancellationToken cancellationToken);
    /// <summary>
    /// In the desktop updater this returns once the download has started, not when it ends.
    /// </summary>
    Task StartUpdate(CancellationToken cancellationToken);
    Task CompleteUpdate(CancellationToken cancellationToken);
    /// <summary>
    /// Returns the same state that GetRemoteAccess gives right after remote access starts.
    /// </summary>
    Task<RemoteAccessState> StartRemoteAccess(CancellationToken cancellationToken);
    Task StopRemoteAccess(CancellationToken cancellationToken);
    Task<RemoteAccessState> GetRemoteAccess(CancellationToken cancellationToken);
    Task<string> Log(CancellationToken cancellationToken);
}
