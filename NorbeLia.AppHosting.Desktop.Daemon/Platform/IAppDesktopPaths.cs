/*
 * Extends the UI paths with daemon command and storage paths, and DevStoragePath defaults to
 * UiDataPath.
 */
using NorbeLia.AppHosting.Desktop.Platform;

namespace NorbeLia.AppHosting.Desktop.Daemon.Platform;

public interface IAppDesktopPaths : IDesktopUiPaths
{
    string CommandName { get; }
    bool IsStartedAsCommand { get; }
    string StoragePath { get; }
    string? KillSwitchOffScriptPath { get; }
    string DevStoragePath => UiDataPath;
}
