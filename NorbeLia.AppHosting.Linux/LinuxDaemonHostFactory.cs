/*
 * Makes the Linux service: on the service's storage, or on a storage of its own for development,
 * with the settings file's options, the UI asset store and web root beside the binary.
 */
using NorbeLia.AppHosting.Desktop.Daemon;
using NorbeLia.AppHosting.Desktop.Daemon.Platform;
using NorbeLia.AppHosting.Desktop.Daemon.Updaters;
using NorbeLia.AppHosting.Desktop.Platform;
using NorbeLia.AppLogic.App;
using NorbeLia.Net.Toolkit.Assets;

namespace NorbeLia.AppHosting.Linux;

/// <summary>
/// The installed service and a development run differ only in storage folder, channel and lock;
/// both go through Create, so both read the same settings file.
/// </summary>
public class LinuxDaemonHostFactory(LinuxDesktopPlatform platform) : IAppDaemonHostFactory
{
    public IAppDaemonHost CreateService() =>
        Create(platform.Paths.StoragePath, platform.Channel, platform.TakeServiceLock);

    /// <summary>
    /// A dev host gets its own socket and lock file inside the given folder, so it can run beside
    /// the installed service without meeting its socket or lock.
    /// </summary>
    public IAppDaemonHost CreateDev(string storagePath) =>
        Create(storagePath, LinuxDesktopPlatform.CreateChannel(storagePath), () => LinuxDesktopPlatform.TakeLock(storagePath));

    private DaemonHost Create(string storagePath, IDaemonChannel channel, Func<IDisposable> takeLock)
    {
        // When the settings file is missing, Load returns defaults, so both ports are then 0 and
        // UiTheme is "dark".
        var settings = LinuxServiceSettings.Load();
        var options = new NorbeLiaAppOptions
        {
            StoragePath = storagePath,
            AppVersion = settings.AppVersion,
            BuiltInAccessKey = settings.BuiltInAccessKey,
            UpdateInfoUrl = settings.UpdateInfoUrl,
            AccountsFilePath = settings.AccountsFilePath,
            UiAssetProvider = new FolderAssetProvider(Path.Combine(AppContext.BaseDirectory, "ui")),
            WebRoot = new FolderAssetProvider(Path.Combine(AppContext.BaseDirectory, "wwwroot")),
            UiTheme = settings.UiTheme,
            IsRemoteAccessKept = settings.Service.IsRemoteAccessKept,
            LocalWebPort = settings.LocalWebPort,
            RemoteWebPort = settings.RemoteWebPort,
            PasswordResetCommand = $"sudo {platform.Paths.CommandName} remote-access reset-password"
        };
        // Example: IdleUpdateWaitSeconds 90 gives a 90 second wait; with no value the wait is
        // IdleUpdateInstaller.DefaultIdleWait.
        var idleUpdateWait = settings.IdleUpdateWaitSeconds is { } seconds
            ? TimeSpan.FromSeconds(seconds)
            : IdleUpdateInstaller.DefaultIdleWait;
        // The lock is not taken here: DaemonHost gets the function that takes it.
        return new DaemonHost(options, channel, takeLock, idleUpdateWait);
    }
}
