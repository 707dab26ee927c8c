/*
 * Builds the premium-code command, which always works inside a daemon session on the profile that
 * ProfileLookup.Resolve picks from freshly read app info with no explicit profile. With no value
 * it only reports whether an access code exists, never the code itself. "remove" clears the code
 * with a null patch, and anything else is trimmed and saved. A failed save is rethrown with a
 * plain message, while cancellation and failed removals pass through unchanged.
 */
using System.CommandLine;
using NorbeLia.AppHosting.Desktop.Daemon.Platform;
using NorbeLia.AppLogic.Api;
using NorbeLia.AppLogic.Api.VpnProfiles;
using NorbeLia.Net.Toolkit.Extensions;
using NorbeLia.Net.Toolkit.Utils;

namespace NorbeLia.AppHosting.Desktop.Daemon.Commands;

internal static class PremiumCodeCommand
{
    /// <summary>
    /// Because this word is reserved, a code spelled exactly "remove" can never be saved.
    /// </summary>
    private const string RemoveValue = "remove";

    public static Command Create(IDesktopPlatform platform)
    {
        var valueArgument = new Argument<string>("code")
        {
            Description =
                $"The code to use, or '{RemoveValue}' to take it off. None says whether one is set.",
            Arity = ArgumentArity.ZeroOrOne
        };

        var command = new Command(
            "premium-code",
            "Set the premium code the app connects with.");
        command.Add(valueArgument);
        command.SetAction((parseResult, cancellationToken) => DaemonSession.Run(
            platform,
            (api, token) => Run(api, platform.Paths.CommandName, parseResult.GetValue(valueArgument), token),
            cancellationToken));

        return command;
    }

    private static async Task<int> Run(
        NorbeLiaApi api, string commandName, string? value, CancellationToken cancellationToken)
    {
        var profileId = ProfileLookup.Resolve(await api.App.GetInfo(cancellationToken).Vhc(), null, commandName);

        if (value == null)
        {
            var accessCode = await api.VpnProfiles.GetAccessCode(profileId, cancellationToken).Vhc();
            // Null and empty both count as none.
            await CliPrinter.Line(
                $"Premium code: {(string.IsNullOrEmpty(accessCode) ? "none" : "set")}", cancellationToken).Vhc();
            return 0;
        }

        var isRemove = value == RemoveValue;
        try
        {
            // A value of "  ABC  " is saved as "ABC", and a null inside the patch clears the
            // stored code.
            await api.VpnProfiles.Update(profileId, new VpnProfileUpdateParams
            {
                AccessCode = new Patch<string?>(isRemove ? null : value.Trim())
            }, cancellationToken).Vhc();
        }
        catch (Exception ex) when (ex is not OperationCanceledException && !isRemove)
        {
            // The original error is kept as the inner exception.
            throw new InvalidOperationException("That is not a valid premium code.", ex);
        }

        await CliPrinter.Line(
            isRemove ? "Premium code removed." : $"Premium code saved. Connect with: {commandName} connect",
            cancellationToken).Vhc();
        return 0;
    }
}
