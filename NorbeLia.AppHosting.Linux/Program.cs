/*
 * The norbelia program: builds the Linux platform and the command tree, and runs what the command
 * line asks for. The service (host) handles its own stop signals; every other command is cancelled
 * by an interrupt.
 */
using System.CommandLine;
using NorbeLia.AppHosting.Desktop.Daemon.Commands;
using NorbeLia.AppHosting.Linux;

var platform = new LinuxDesktopPlatform();
var root = DaemonCommands.CreateRoot(platform);

// The desktop window, the root's own action when no command is given, attaches here.
NorbeLia.AppHosting.Linux.Desktop.LinuxDesktopWindow.Attach(root, platform);

var parseResult = root.Parse(args);
return await parseResult.InvokeAsync(new InvocationConfiguration
{
    ProcessTerminationTimeout = parseResult.CommandResult.Command.Name == "host" ? null : TimeSpan.FromSeconds(2)
});
