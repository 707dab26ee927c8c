/*
 * Builds the kill-switch command, which shows or sets one of three blocking levels through a
 * single name-to-mode table. If the value is "off", the platform gives an off-script path and no
 * client instance is running, it runs that script directly and returns its exit code. Otherwise it
 * opens a daemon session, reads the user settings, writes the chosen mode back when a value was
 * given, and prints the level name.
 */
using System.CommandLine;
using NorbeLia.AppHosting.Desktop.Daemon.Platform;
using NorbeLia.AppLogic.Api;
using NorbeLia.AppLogic.Api.Settings;
using NorbeLia.Net.Toolkit.Extensions;

namespace NorbeLia.AppHosting.Desktop.Daemon.Commands;

internal static class KillSwitchCommand
{
    /// <summary>
    /// This table supplies the accepted argument values, the parse of the given value and the
    /// printed name, so a KillSwitchMode with no entry here makes the Single lookup on output
    /// throw.
    /// </summary>
    private static readonly (string Name, KillSwitchMode Mode)[] Levels =
    [
        ("off", KillSwitchMode.Off),
        ("until-disconnect", KillSwitchMode.UntilStop),
        ("lockdown", KillSwitchMode.Lockdown)
    ];

    public static Command Create(IDesktopPlatform platform)
    {
        var levels = Levels.Select(x => x.Name).ToArray();

        // The name joins the levels with '|', giving "off|until-disconnect|lockdown", so help
        // lists the choices.
        var valueArgument = new Argument<string>(string.Join('|', levels))
        {
            Description = "The level to set. None says which it is.",
            Arity = ArgumentArity.ZeroOrOne
        };
        // Restricting input to the table lets the later Single lookups always find exactly one
        // entry.
        valueArgument.AcceptOnlyFromAmong(levels);

        var command = new Command(
            "kill-switch",
            "Let nothing out but the VPN tunnel: from a connect until a disconnect, through a crash and a reboot, or with lockdown after a disconnect too.");
        command.Add(valueArgument);
        command.SetAction((parseResult, cancellationToken) => Run(
            platform, parseResult.GetValue(valueArgument), cancellationToken));

        return command;
    }

    private static async Task<int> Run(IDesktopPlatform platform, string? value, CancellationToken cancellationToken)
    {
        // A null path, or any value other than "off", skips the script and goes through the daemon
        // session.
        var offScriptPath = value == "off" ? platform.Paths.KillSwitchOffScriptPath : null;
        if (offScriptPath != null && !await platform.Instance.IsRunning(cancellationToken).Vhc())
        {
            try
            {
                return await platform.RunKillSwitchOffScript(offScriptPath, cancellationToken).Vhc();
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Any error but cancellation is printed and becomes exit code 1, while
                // cancellation propagates.
                await CliPrinter.Error(ex.Message).Vhc();
                return 1;
            }
        }

        return await DaemonSession.Run(platform,
            (api, token) => Run(api, value, token),
            cancellationToken).Vhc();
    }

    private static async Task<int> Run(NorbeLiaApi api, string? value, CancellationToken cancellationToken)
    {
        var appInfo = await api.App.GetInfo(cancellationToken).Vhc();
        var settings = appInfo.UserSettings;

        if (value is not null)
        {
            // The settings object is changed in place and sent back whole.
            settings.KillSwitch = Levels.Single(x => x.Name == value).Mode;
            await api.App.SetUserSettings(settings, cancellationToken).Vhc();
        }

        // The name is read after any update, so with no value given this shows the current level.
        var name = Levels.Single(x => x.Mode == settings.KillSwitch).Name;
        await CliPrinter.Line($"Kill switch: {name}", cancellationToken).Vhc();
        return 0;
    }
}
