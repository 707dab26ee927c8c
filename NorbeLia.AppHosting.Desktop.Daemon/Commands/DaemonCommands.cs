/*
 * Builds the whole command tree: the service itself (host) and every command run against it.
 * The root's own action, the desktop window, is attached by the program.
 */
using System.CommandLine;
using NorbeLia.AppHosting.Desktop.Daemon.Platform;

namespace NorbeLia.AppHosting.Desktop.Daemon.Commands;

public static class DaemonCommands
{
    public static RootCommand CreateRoot(IDesktopPlatform platform)
    {
        var root = new RootCommand("NorbeLia VPN. With no command, it opens the app's window.");
        root.Add(HostCommand.Create(platform));
        root.Add(ConnectCommand.Create(platform));
        root.Add(StatusCommand.Create(platform));
        root.Add(AlwaysOnCommand.Create(platform));
        root.Add(KillSwitchCommand.Create(platform));
        root.Add(PremiumCodeCommand.Create(platform));
        root.Add(RemoteAccessCommand.Create(platform));
        root.Add(SignInCommand.Create(platform));
        root.Add(SignInCommand.CreateSignOut(platform));
        root.Add(UpdateCommand.Create(platform));
        root.Add(LogCommand.Create(platform));
        return root;
    }
}
