/*
 * Two factory methods each return an IAppDaemonHost; IDesktopPlatform exposes this factory as
 * DaemonHostFactory for the per-OS host code.
 */
using NorbeLia.AppHosting.Desktop.Platform;

namespace NorbeLia.AppHosting.Desktop.Daemon.Platform;

/// <summary>
/// Creates the per-OS IAppDaemonHost, either as the registered service or for development
/// with an explicit storage path.
/// </summary>
public interface IAppDaemonHostFactory
{
    IAppDaemonHost CreateService();
    IAppDaemonHost CreateDev(string storagePath);
}
