/*
 * Gives callers one set of lifecycle and log operations for the registered daemon, whatever the OS
 * tool behind it. Stop, Restart, ShowStatus and ShowOfflineLog return an int result, while
 * IsRunning returns a flag.
 */
namespace NorbeLia.AppHosting.Desktop.Daemon.Platform;

/// <summary>
/// Per-OS user-friendly start/stop/status/log operations for the registered daemon.
/// Wraps systemctl + sudo on Linux, launchctl + osascript on macOS, and the SCM on Windows.
/// </summary>
public interface IAppInstanceController
{
    /// <summary>OS-specific hint shown when a command is invoked while the daemon isn't registered.</summary>
    string NotRunningHint { get; }

    /// <summary>True iff the registered service/agent is currently running.</summary>
    Task<bool> IsRunning(CancellationToken cancellationToken);

    /// <summary>
    /// Start returns no int result, so a caller learns of failure only through the returned task.
    /// </summary>
    Task Start(bool mayRegister, CancellationToken cancellationToken);

    Task<int> Stop(CancellationToken cancellationToken);

    Task<int> Restart(CancellationToken cancellationToken);

    Task<int> ShowStatus(CancellationToken cancellationToken);

    /// <summary>
    /// follow and lines are passed on together with the token.
    /// </summary>
    Task<int> ShowOfflineLog(bool follow, int lines, CancellationToken cancellationToken);
}
