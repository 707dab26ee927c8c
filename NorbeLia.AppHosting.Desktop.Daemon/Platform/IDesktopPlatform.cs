/*
 * Gathers the platform-specific services and operations the daemon host needs: paths, instance
 * control, the channel, logging providers and daemon hosting. The offline maintenance members have
 * defaults that throw NotSupportedException, so only platforms that override both support it.
 */
using Microsoft.Extensions.Logging;
using NorbeLia.AppHosting.Desktop.Platform;

namespace NorbeLia.AppHosting.Desktop.Daemon.Platform;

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
    string AdministratorsOnlyMessage { get; }
    ILoggerProvider CreateConsoleLoggerProvider();
    ILoggerProvider CreateSystemLogLoggerProvider();
    Task StartUiAgain(bool startHidden, CancellationToken cancellationToken);
    Task<int> RunKillSwitchOffScript(string scriptPath, CancellationToken cancellationToken);
    string GetFirewallCommand(int port);

    Task<int> HostDaemon(DaemonRun run, CancellationToken cancellationToken);

    /// <summary>
    /// Callers must expect NotSupportedException unless the platform overrides this and
    /// TakeServiceLock.
    /// </summary>
    string GetServiceStoragePath()
    {
        throw new NotSupportedException("This platform does not support offline maintenance.");
    }

    IDisposable TakeServiceLock()
    {
        throw new NotSupportedException("This platform does not support offline maintenance.");
    }
}
