/*
 * Finds, downloads and installs updates. The publish info at the update URL names the newest
 * version, its package and its installation page; a newer version than the running one is offered
 * and its package is downloaded into storage/updates/download in the background. Installing runs
 * the package, an executable installer, in a session of its own, so that it outlives the service it
 * stops and starts again on the new version. A check or a download that failed is repeated by
 * RetryMissedUpdate.
 */
using System.Collections;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text.Json;
using NorbeLia.AppLogic.Api.Updaters;
using NorbeLia.Net.Toolkit;
using NorbeLia.Net.Toolkit.Extensions;
using NorbeLia.Net.Toolkit.Logging;
using Microsoft.Extensions.Logging;

namespace NorbeLia.AppLogic.App;

public sealed class DesktopAppUpdaterProvider : IDisposable
{
    /// <summary>
    /// Each read of the package takes at most this many bytes, and progress is updated after each
    /// read.
    /// </summary>
    private const int BufferSize = 81920;
    /// <summary>
    /// Web defaults match JSON property names regardless of case, so "version" fills Version.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Guards the offer, the update state, the package path and the failed-check flag, which the
    /// background download and the API calls both touch.
    /// </summary>
    private readonly Lock _lock = new();
    /// <summary>
    /// Cancelled by Dispose; the background download runs on this token rather than the caller's,
    /// so it outlives the StartUpdate call.
    /// </summary>
    private readonly CancellationTokenSource _disposeCts = new();
    private readonly HttpClient _httpClient = new() { Timeout = TimeSpan.FromMinutes(10) };
    /// <summary>
    /// Null turns checking off: VersionCheck returns Unknown without making a request.
    /// </summary>
    private readonly Uri? _updateInfoUrl;
    private readonly string? _runningVersion;
    private readonly string _updatesPath;
    /// <summary>
    /// Set only while a version newer than the running one is offered; Status is null whenever this
    /// is null.
    /// </summary>
    private PublishInfo? _publishInfo;
    /// <summary>
    /// Null when nothing is offered or the offer has no package URL; its Version ties background
    /// progress to the offer it belongs to.
    /// </summary>
    private AppUpdateState? _updateState;
    /// <summary>
    /// Set once a download has finished writing; Install runs this file.
    /// </summary>
    private string? _packagePath;
    /// <summary>
    /// Set when the last read of the publish info failed and cleared by the next successful read;
    /// RetryMissedUpdate looks at it first.
    /// </summary>
    private bool _isCheckFailed;

    internal DesktopAppUpdaterProvider(Uri? updateInfoUrl, string? runningVersion, string storagePath)
    {
        _updateInfoUrl = updateInfoUrl;
        _runningVersion = runningVersion;
        _updatesPath = Path.Combine(storagePath, "updates");
    }

    // Null unless a newer version is offered; UpdateState is null when it offers no package.
    internal AppUpdaterStatus? Status
    {
        get
        {
            // Built under the lock so that PublishInfo and UpdateState always belong to the same
            // offer.
            lock (_lock)
                return _publishInfo == null ? null : new AppUpdaterStatus { PublishInfo = _publishInfo, UpdateState = _updateState };
        }
    }

    /// <summary>
    /// A failed read or parse is logged, flagged and returned as Unknown, but cancellation through
    /// the caller's token is not caught and propagates.
    /// </summary>
    internal async Task<VersionCheckResult> VersionCheck(CancellationToken cancellationToken)
    {
        if (_updateInfoUrl == null)
            return VersionCheckResult.Unknown;

        PublishInfo publishInfo;
        try
        {
            var json = await _httpClient.GetStringAsync(_updateInfoUrl, cancellationToken).Vhc();
            // A body of JSON null deserializes to null and is treated like any other failed read.
            var read = JsonSerializer.Deserialize<PublishInfo>(json, JsonOptions) ??
                       throw new InvalidDataException("The publish info is empty.");
            // Relative URLs are taken relative to the publish info.
            publishInfo = new PublishInfo
            {
                Version = read.Version,
                PackageUrl = read.PackageUrl == null ? null : new Uri(_updateInfoUrl, read.PackageUrl),
                InstallationPageUrl = read.InstallationPageUrl == null ? null : new Uri(_updateInfoUrl, read.InstallationPageUrl)
            };
        }
        catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
        {
            VhLogger.Instance.LogWarning("Could not read the update info at {Url}: {Message}", _updateInfoUrl, ex.Message);
            lock (_lock)
                _isCheckFailed = true;
            return VersionCheckResult.Unknown;
        }

        // An unparsable version gives Unknown, which, like RemoteOlder and Same, drops any offer
        // and its download state below.
        var result = Compare(_runningVersion, publishInfo.Version);
        lock (_lock)
        {
            _isCheckFailed = false;
            if (result != VersionCheckResult.RemoteNewer)
            {
                _publishInfo = null;
                _updateState = null;
            }
            // An offer of the same version keeps its download.
            else if (_publishInfo?.Version != publishInfo.Version)
            {
                // A different newer version replaces the offer and starts its state over at None,
                // so a download still running for the old version no longer matches in SetStateOf.
                _publishInfo = publishInfo;
                _updateState = publishInfo.PackageUrl == null
                    ? null
                    : new AppUpdateState { Version = publishInfo.Version, Stage = AppUpdateStage.None };
            }
        }

        return result;
    }

    // Versions are compared with missing parts as 0, so 1.0 is the same as 1.0.0.0.
    private static VersionCheckResult Compare(string? localVersion, string remoteVersion)
    {
        if (!Version.TryParse(localVersion, out var local) || !Version.TryParse(remoteVersion, out var remote))
            return VersionCheckResult.Unknown;

        var order = Normalize(remote).CompareTo(Normalize(local));
        return order > 0 ? VersionCheckResult.RemoteNewer : order < 0 ? VersionCheckResult.RemoteOlder : VersionCheckResult.Same;

        static Version Normalize(Version v) => new(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));
    }

    // Starts the download of the offered package and returns; GetState follows its progress.
    internal async Task StartUpdate(CancellationToken cancellationToken)
    {
        // With no offer yet, a check runs first, so StartUpdate works without an earlier
        // VersionCheck.
        if (Status == null)
            await VersionCheck(cancellationToken).Vhc();

        lock (_lock)
        {
            if (_publishInfo?.PackageUrl == null || _updateState == null)
                throw new InvalidOperationException("No newer version is offered to download.");

            // Only a fresh or failed state starts a download; one that is running, finished or
            // installed is left alone, so repeated calls start at most one.
            if (_updateState.Stage is not (AppUpdateStage.None or AppUpdateStage.Failed))
                return;

            // Set to Downloading inside the lock before the task starts, so a concurrent call sees
            // the new stage and returns.
            SetState(AppUpdateStage.Downloading, 0, null);
            // Not awaited: the download reports only through SetStateOf, and failures inside its
            // try are recorded as Failed.
            _ = Download(_publishInfo.PackageUrl, _publishInfo.Version, _disposeCts.Token);
        }
    }

    private async Task Download(Uri packageUrl, string version, CancellationToken cancellationToken)
    {
        var fileName = Path.GetFileName(packageUrl.LocalPath);
        // The file takes the URL's last path segment, so .../v2/setup.exe is saved as
        // updates/download/setup.exe; a URL ending in a slash gives an empty name and update.pkg
        // is used instead.
        var packagePath = Path.Combine(_updatesPath, "download", fileName == "" ? "update.pkg" : fileName);
        try
        {
            // ResponseHeadersRead returns once the headers arrive, so the body is streamed in
            // chunks below instead of being buffered whole.
            using var response = await _httpClient
                .GetAsync(packageUrl, HttpCompletionOption.ResponseHeadersRead, cancellationToken).Vhc();
            // A non-success status throws here and ends as Failed.
            response.EnsureSuccessStatusCode();
            var totalBytes = response.Content.Headers.ContentLength;
            Directory.CreateDirectory(Path.GetDirectoryName(packagePath)!);

            long downloadedBytes = 0;
            await using (var source = await response.Content.ReadAsStreamAsync(cancellationToken).Vhc())
            await using (var file = File.Create(packagePath))
            {
                var buffer = new byte[BufferSize];
                int read;
                while ((read = await source.ReadAsync(buffer, cancellationToken).Vhc()) > 0)
                {
                    await file.WriteAsync(buffer.AsMemory(0, read), cancellationToken).Vhc();
                    downloadedBytes += read;
                    SetStateOf(version, AppUpdateStage.Downloading, downloadedBytes, totalBytes);
                }
            }

            // The path is stored after both streams are closed and before the stage becomes
            // Downloaded, which is what Install checks, so the path is set whenever installing is
            // allowed.
            lock (_lock)
                _packagePath = packagePath;
            SetStateOf(version, AppUpdateStage.Downloaded, downloadedBytes, totalBytes);
            VhLogger.Instance.LogInformation("Downloaded the update to {Version}.", version);
        }
        catch (Exception ex)
        {
            VhLogger.Instance.LogWarning("Could not download the update to {Version}: {Message}", version, ex.Message);
            // File.Create truncates, so a retry through StartUpdate or RetryMissedUpdate downloads
            // again from the start.
            SetStateOf(version, AppUpdateStage.Failed, 0, null, ex.Message);
        }
    }

    // Only while that version is still the one offered.
    private void SetStateOf(string version, AppUpdateStage stage, long downloadedBytes, long? totalBytes,
        string? errorMessage = null)
    {
        lock (_lock)
            if (_updateState?.Version == version)
                SetState(stage, downloadedBytes, totalBytes, errorMessage);
    }

    /// <summary>
    /// The caller holds the lock and _updateState is non-null; replacing the object instead of
    /// changing it means a status read earlier never changes under its reader.
    /// </summary>
    private void SetState(AppUpdateStage stage, long downloadedBytes, long? totalBytes, string? errorMessage = null)
    {
        _updateState = new AppUpdateState
        {
            Version = _updateState!.Version,
            Stage = stage,
            DownloadedBytes = downloadedBytes,
            TotalBytes = totalBytes,
            ErrorMessage = errorMessage
        };
    }

    /// <summary>
    /// Returns quietly once the installer has started; otherwise it needs a finished download, and
    /// it installs under the lock so two calls cannot both start the installer.
    /// </summary>
    internal Task CompleteUpdate(CancellationToken cancellationToken)
    {
        lock (_lock)
        {
            if (_updateState?.Stage == AppUpdateStage.ReadyToRestart)
                return Task.CompletedTask;

            if (_updateState?.Stage != AppUpdateStage.Downloaded)
                throw new InvalidOperationException("There is no downloaded update to install.");

            Install();
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Installs only when a download has finished and canInstall agrees; canInstall is called under
    /// the lock and only in that stage, and in every other case nothing happens and no error is
    /// raised.
    /// </summary>
    public Task InstallDownloadedUpdate(Func<bool> canInstall, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        lock (_lock)
        {
            if (_updateState?.Stage == AppUpdateStage.Downloaded && canInstall())
                Install();
        }

        return Task.CompletedTask;
    }

    // Under the lock, with the package downloaded. A package that can't be started stays downloaded.
    private void Install()
    {
        var version = _updateState!.Version;
        try
        {
            // Outside Windows the user-execute bit is added to the file's mode before it is run.
            if (!OperatingSystem.IsWindows())
                File.SetUnixFileMode(_packagePath!, File.GetUnixFileMode(_packagePath!) | UnixFileMode.UserExecute);
            var pid = StartInNewSession(_packagePath!);
            VhLogger.Instance.LogInformation("Started the installer of {Version} (pid {Pid}); it starts the service again on it.", version, pid);
        }
        catch (Exception ex)
        {
            VhLogger.Instance.LogError("Could not start the installer of {Version}: {Message}", version, ex.Message);
            // Callers see an InvalidOperationException with the original error as its
            // InnerException.
            throw new InvalidOperationException($"Could not start the installer of {version}: {ex.Message}", ex);
        }

        // Reached only when the installer has started; the byte counts are kept and any error
        // message is cleared.
        SetState(AppUpdateStage.ReadyToRestart, _updateState.DownloadedBytes, _updateState.TotalBytes);
    }

    private const short PosixSpawnSetSid = 0x80;

    private static unsafe int StartInNewSession(string path)
    {
        // Stack space for the opaque posix_spawnattr_t, which has to be initialised before use and
        // destroyed afterwards.
        var attributes = stackalloc byte[1024]; // posix_spawnattr_t
        posix_spawnattr_init(attributes);
        posix_spawnattr_setflags(attributes, PosixSpawnSetSid);
        // The child gets this process's environment as KEY=value strings, ending in the null entry
        // that posix_spawn expects.
        var environment = Environment.GetEnvironmentVariables().Cast<DictionaryEntry>()
            .Select(x => $"{x.Key}={x.Value}").Append(null).ToArray();
        // posix_spawn returns an error number instead of setting errno, and 0 means the process
        // started; argv holds only the path and its null terminator.
        var error = posix_spawn(out var pid, path, IntPtr.Zero, attributes, [path, null], environment);
        posix_spawnattr_destroy(attributes);
        // A nonzero result is thrown as a Win32Exception that carries that error number.
        return error == 0 ? pid : throw new Win32Exception(error);
    }

    [DllImport("libc")]
    private static extern unsafe int posix_spawnattr_init(byte* attributes);

    [DllImport("libc")]
    private static extern unsafe int posix_spawnattr_setflags(byte* attributes, short flags);

    [DllImport("libc")]
    private static extern unsafe int posix_spawnattr_destroy(byte* attributes);

    [DllImport("libc")]
    private static extern unsafe int posix_spawn(out int pid, [MarshalAs(UnmanagedType.LPStr)] string path,
        IntPtr fileActions, byte* attributes, [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPStr)] string?[] argv,
        [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPStr)] string?[] environment);

    // The start's check: an offered package is downloaded in the background.
    internal async Task CheckAndDownload(CancellationToken cancellationToken)
    {
        // A download starts only when the check finds a newer version that has a package; a failed
        // check leaves its flag set for RetryMissedUpdate.
        if (await VersionCheck(cancellationToken).Vhc() == VersionCheckResult.RemoteNewer && Status?.UpdateState != null)
            await StartUpdate(cancellationToken).Vhc();
    }

    /// <summary>
    /// A failed check takes priority and reruns the whole check and download; otherwise a failed
    /// download is started again for the same offer; with neither, nothing happens.
    /// </summary>
    public async Task RetryMissedUpdate(CancellationToken cancellationToken)
    {
        bool isCheckFailed, isDownloadFailed;
        // Both flags are read under the lock and acted on after it, because the calls below await
        // and an await cannot sit inside a lock statement.
        lock (_lock)
        {
            isCheckFailed = _isCheckFailed;
            isDownloadFailed = _updateState?.Stage == AppUpdateStage.Failed;
        }

        if (isCheckFailed)
            await CheckAndDownload(cancellationToken).Vhc();
        else if (isDownloadFailed)
            await StartUpdate(cancellationToken).Vhc();
    }

    public void Dispose()
    {
        // Cancelling first ends a running download through its token, and that download then
        // records Failed.
        _disposeCts.TryCancel();
        _httpClient.Dispose();
    }
}
