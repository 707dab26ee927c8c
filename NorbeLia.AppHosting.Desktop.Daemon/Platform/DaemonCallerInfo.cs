/*
 * An immutable record of a daemon caller's name and whether it is an administrator.
 */
namespace NorbeLia.AppHosting.Desktop.Daemon.Platform;

public record DaemonCallerInfo(string Name, bool IsAdministrator);
