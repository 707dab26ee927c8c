/*
 * Update types reported by the updater: how the published version compares with the running one,
 * what was published, and where the download or install of that version stands.
 */
namespace NorbeLia.AppLogic.Api.Updaters;

public enum VersionCheckResult
{
    Unknown,
    RemoteOlder,
    Same,
    RemoteNewer
}

public class AppUpdaterStatus
{
    public PublishInfo? PublishInfo { get; init; }
    // Null where the install cannot update itself.
    public AppUpdateState? UpdateState { get; init; }
}

public class PublishInfo
{
    public required string Version { get; init; }
    public Uri? PackageUrl { get; init; }
    public Uri? InstallationPageUrl { get; init; }
}

public class AppUpdateState
{
    public required string Version { get; init; }
    public required AppUpdateStage Stage { get; init; }
    /// <summary>
    /// DownloadedBytes counts the bytes written so far and returns to 0 on failure; TotalBytes is
    /// null when the server sends no length.
    /// </summary>
    public long DownloadedBytes { get; init; }
    public long? TotalBytes { get; init; }
    public string? ErrorMessage { get; init; }
}

public enum AppUpdateStage
{
    None,
    Downloading,
    Downloaded,
    Failed,
    ReadyToRestart
}
