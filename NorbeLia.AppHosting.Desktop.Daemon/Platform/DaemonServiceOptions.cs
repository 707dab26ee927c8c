/*
 * Holds two init-only flags that can be set only during object initialization.
 */
namespace NorbeLia.AppHosting.Desktop.Daemon.Platform;

public class DaemonServiceOptions
{
    public bool IsRemoteAccessKept { get; init; }
    public bool IsGateway { get; init; }
}
