/*
 * Builds the always-on console command. It reads the user settings over the daemon API, writes
 * them back with AlwaysOn changed when "on" or "off" is given, and prints the resulting value.
 */
using System.CommandLine;
using NorbeLia.AppHosting.Desktop.Daemon.Platform;
using NorbeLia.AppLogic.Api;
using NorbeLia.Net.Toolkit.Extensions;

namespace NorbeLia.AppHosting.Desktop.Daemon.Commands;

internal static class AlwaysOnCommand
{
    public static Command Create(IDesktopPlatform platform)
    {
        var valueArgument = new Argument<string?>("on|off")
            { Description = "Turn it on or off. None says which it is.", Arity = ArgumentArity.ZeroOrOne };
        // Restricts the optional value to on or off, and omitting it leaves the settings
        // unchanged.
        valueArgument.AcceptOnlyFromAmong("on", "off");

        var command = new Command("always-on", "Connect when the service starts, before anyone signs in, and again after a failure.");
        command.Add(valueArgument);
        command.SetAction((parseResult, cancellationToken) => DaemonSession.Run(platform,
            (api, token) => Run(api, parseResult.GetValue(valueArgument), token), cancellationToken));
        return command;
    }

    private static async Task<int> Run(NorbeLiaApi api, string? value, CancellationToken cancellationToken)
    {
        var info = await api.App.GetInfo(cancellationToken).Vhc();
        var userSettings = info.UserSettings;
        if (value is not null)
        {
            userSettings.AlwaysOn = value == "on";
            // The whole settings object from GetInfo is sent back, with only AlwaysOn changed.
            await api.App.SetUserSettings(userSettings, cancellationToken).Vhc();
        }

        // Prints the value from the local settings object, so after a change it shows what was
        // sent.
        await CliPrinter.Line("Always on: " + (userSettings.AlwaysOn ? "on" : "off"), cancellationToken).Vhc();
        return 0;
    }
}
