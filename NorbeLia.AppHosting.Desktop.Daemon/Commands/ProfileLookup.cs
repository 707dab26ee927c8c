/*
 * Picks the VPN profile a command works on: the one asked for, else the current one in the user
 * settings. With neither there is none yet, and the error says how to add one.
 */
using NorbeLia.AppLogic.Api.App;

namespace NorbeLia.AppHosting.Desktop.Daemon.Commands;

internal static class ProfileLookup
{
    public static Guid Resolve(AppInfo appInfo, Guid? vpnProfileId, string commandName)
    {
        return vpnProfileId ?? appInfo.UserSettings.CurrentVpnProfileId ?? throw new InvalidOperationException(
            $"There is no VPN profile yet. Add one with an access key in the app: run {commandName} with no command, or open its page.");
    }
}
