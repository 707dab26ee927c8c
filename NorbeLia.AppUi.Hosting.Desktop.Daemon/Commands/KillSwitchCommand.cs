/*
 * Builds the kill-switch command, which maps three level strings to KillSwitchMode values through
 * one table. With no argument it only prints the current level. With "off" while the app isn't
 * running, it runs the platform's off script and returns that script's exit code. Every other case
 * opens a daemon session, saves the chosen level into the user settings if one was given, and
 * prints it.
 */
using System.CommandLine;
using NorbeLia.AppLib.Api;
using NorbeLia.AppLib.Api.Settings;
using NorbeLia.AppUi.Hosting.Desktop.Daemon.Platform;
using NorbeLia.Net.Toolkit.Extensions;

namespace NorbeLia.AppUi.Hosting.Desktop.Daemon.Commands;

internal static class KillSwitchCommand
{
    /// <summary>
    /// Serves lookups both ways, so each string and each mode must appear exactly once, or Single
    /// throws.
    /// </summary>
    private static readonly (string Value, KillSwitchMode Mode)[] Levels =
    [
        ("off", KillSwitchMode.None),
        ("until-disconnect", KillSwitchMode.UntilDisconnect),
        ("lockdown", KillSwitchMode.Lockdown)
    ];

    public static Command Create(IDesktopPlatform platform)
    {
        var values = Levels.Select(x => x.Value).ToArray();
        var valueArgument = new Argument<string>(string.Join('|', values)) {
            Description = "The level to set. None says which it is.",
            Arity = ArgumentArity.ZeroOrOne
        };
        // Parsing rejects any other string, so the value-to-mode lookup in Run always finds one
        // entry.
        valueArgument.AcceptOnlyFromAmong(values);

        var command = new Command("kill-switch",
            "Let nothing out but the VPN tunnel: from a connect until a disconnect, through a crash and a reboot, or with lockdown after a disconnect too.");
        command.Add(valueArgument);
        command.SetAction((parseResult, cancellationToken) => Run(platform, parseResult.GetValue(valueArgument), cancellationToken));
        return command;
    }

    private static async Task<int> Run(IDesktopPlatform platform, string? value, CancellationToken cancellationToken)
    {
        // off can be applied by the off script when the app isn't running.
        string? scriptPath = null;
        if (value == "off")
        {
            scriptPath = platform.Paths.KillSwitchOffScriptPath;
        }

        // If the platform gives no script path, "off" goes through the API like any other level.
        if (scriptPath is not null && !await platform.Instance.IsRunning(cancellationToken).Vhc())
        {
            try
            {
                return await platform.RunKillSwitchOffScript(scriptPath, cancellationToken).Vhc();
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Errors other than cancellation are printed and give exit code 1; cancellation
                // propagates.
                await Console.Error.WriteLineAsync(ex.Message).Vhc();
                return 1;
            }
        }

        return await DaemonSession.Run(platform, (api, token) => Run(api, value, token), cancellationToken).Vhc();
    }

    private static async Task<int> Run(NorbeLiaApi api, string? value, CancellationToken cancellationToken)
    {
        var appInfo = await api.App.GetInfo(cancellationToken).Vhc();
        var settings = appInfo.UserSettings;
        if (value is not null)
        {
            settings.KillSwitch = Levels.Single(x => x.Value == value).Mode;
            await api.App.SetUserSettings(settings, cancellationToken).Vhc();
        }

        // Reads the local settings object rather than re-fetching, and throws if its mode is
        // missing from the table.
        var display = Levels.Single(x => x.Mode == settings.KillSwitch).Value;
        await CliPrinter.Line($"Kill switch: {display}", cancellationToken).Vhc();
        return 0;
    }
}
