/*
 * Builds the status command, which shows the service's state as the platform's service manager
 * reports it.
 */
using System.CommandLine;
using NorbeLia.AppHosting.Desktop.Daemon.Platform;

namespace NorbeLia.AppHosting.Desktop.Daemon.Commands;

internal static class StatusCommand
{
    public static Command Create(IDesktopPlatform platform)
    {
        var command = new Command("status", "Say whether the service runs.");
        command.SetAction((_, cancellationToken) => platform.Instance.ShowStatus(cancellationToken));
        return command;
    }
}
