/*
 * Pairs registering the daemon with the OS service manager and removing it again, each returning
 * an int result.
 */
namespace NorbeLia.AppHosting.Desktop.Daemon.Platform;

/// <summary>OS-specific service/agent/Windows-Service install + uninstall.</summary>
public interface IAppInstanceSetup
{
    /// <summary>Writes the unit/agent/SCM entry, reloads the service manager, and start.</summary>
    Task<int> Install(CancellationToken cancellationToken);

    Task<int> Uninstall(CancellationToken cancellationToken);
}
