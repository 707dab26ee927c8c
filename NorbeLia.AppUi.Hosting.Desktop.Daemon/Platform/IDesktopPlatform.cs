/*
 * Gathers the per-OS paths, channel, peer check, session, setup and host factory behind one
 * injectable object. It also offers OS helpers: the admin check, logger providers and relaunching
 * the UI.
 */
using Microsoft.Extensions.Logging;
using NorbeLia.AppUi.Hosting.Desktop.Platform;

namespace NorbeLia.AppUi.Hosting.Desktop.Daemon.Platform;

/// <summary>
/// Injectable per-OS composites + misc OS helpers.
/// </summary>
public interface IDesktopPlatform
{
    IAppDesktopPaths Paths { get; }
    IAppInstanceController Instance { get; }
    IDaemonChannel Channel { get; }
    ILoopbackPeerCheck PeerCheck { get; }
    IDesktopSession DesktopSession { get; }
    IAppInstanceSetup InstanceSetup { get; }
    IAppDaemonHostFactory DaemonHostFactory { get; }
    bool IsAdministrator();
    ILoggerProvider CreateConsoleLoggerProvider();
    ILoggerProvider CreateSystemLogLoggerProvider();
    void StartUiAgain(bool startHidden);
    Task<int> RunKillSwitchOffScript(string scriptPath, CancellationToken cancellationToken);
    /// <summary>
    /// run is the DaemonRun callback. It receives the platform's stop and quick-close tokens and
    /// returns the process exit code.
    /// </summary>
    Task<int> HostDaemon(DaemonRun run, CancellationToken cancellationToken);
}
