/*
 * Builds the log command: the service's last lines, and with --follow its new lines as they come.
 */
using System.CommandLine;
using NorbeLia.AppHosting.Desktop.Daemon.Platform;

namespace NorbeLia.AppHosting.Desktop.Daemon.Commands;

internal static class LogCommand
{
    public static Command Create(IDesktopPlatform platform)
    {
        // -f and -n are the short aliases; follow defaults to false, so only the last lines are
        // printed.
        var followOption = new Option<bool>("--follow", "-f") { Description = "Keep printing new lines until interrupted." };
        // DefaultValueFactory supplies 50 when --lines is not given on the command line.
        var linesOption = new Option<int>("--lines", "-n") { Description = "How many of the last lines to print.", DefaultValueFactory = _ => 50 };

        var command = new Command("log", "Print the service's log.");
        command.Add(followOption);
        command.Add(linesOption);
        // Both values and the command's cancellation token go to ServiceLog.Run, which does all
        // the reading and printing.
        command.SetAction((parseResult, cancellationToken) => ServiceLog.Run(platform,
            parseResult.GetValue(followOption), parseResult.GetValue(linesOption), cancellationToken));
        return command;
    }
}
