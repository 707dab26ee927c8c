/*
 * Builds the connect command: connects the VPN profile ProfileLookup.Resolve picks and says the
 * connection's state once the service answers.
 */
using System.CommandLine;
using NorbeLia.AppHosting.Desktop.Daemon.Platform;
using NorbeLia.AppLogic.Api;
using NorbeLia.Net.Toolkit.Extensions;

namespace NorbeLia.AppHosting.Desktop.Daemon.Commands;

internal static class ConnectCommand
{
    public static Command Create(IDesktopPlatform platform)
    {
        var command = new Command("connect", "Connect the VPN with the current profile.");
        // DaemonSession.Run opens the service connection, passes its Api here and turns any
        // failure into exit code 1.
        command.SetAction((_, cancellationToken) => DaemonSession.Run(platform,
            (api, token) => Run(api, platform.Paths.CommandName, token), cancellationToken));
        return command;
    }

    private static async Task<int> Run(NorbeLiaApi api, string commandName, CancellationToken cancellationToken)
    {
        // Null asks for no particular profile, so the user settings' current one is used; with
        // none, ProfileLookup throws before Connect is called.
        var profileId = ProfileLookup.Resolve(await api.App.GetInfo(cancellationToken).Vhc(), null, commandName);
        await api.App.Connect(profileId, cancellationToken).Vhc();
        // State is read after Connect returns, so it shows whatever the service reports at that
        // moment.
        var state = await api.App.GetState(cancellationToken).Vhc();
        await CliPrinter.Line($"Connection: {state.ConnectionState}", cancellationToken).Vhc();
        return 0;
    }
}
