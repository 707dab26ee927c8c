/*
 * Where norbelia keeps its data on Linux: the service's storage under /var/lib and the UI's data
 * under the user's data folder. NORBELIA_STORAGE and NORBELIA_UI_DATA move them, so runs and tests
 * can use their own. There is no kill switch here, so no script turns it off.
 */
using NorbeLia.AppHosting.Desktop.Daemon.Platform;

namespace NorbeLia.AppHosting.Linux;

public class LinuxAppPaths : IAppDesktopPaths
{
    public string CommandName => "norbelia";
    public bool IsStartedAsCommand => Environment.GetCommandLineArgs().Length > 1;

    public string StoragePath { get; } = Environment.GetEnvironmentVariable("NORBELIA_STORAGE") ?? "/var/lib/norbelia";

    public string UiDataPath { get; } = Environment.GetEnvironmentVariable("NORBELIA_UI_DATA") ??
                                        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "norbelia");

    public string? KillSwitchOffScriptPath => null;
}
