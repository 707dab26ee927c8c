/*
 * The app's API in parts. The service hands out its in-process implementation; a command or the
 * window gets one whose parts forward each call over the control channel.
 */
using NorbeLia.AppLogic.Api.Accounts;
using NorbeLia.AppLogic.Api.App;
using NorbeLia.AppLogic.Api.Starlink;
using NorbeLia.AppLogic.Api.VpnProfiles;

namespace NorbeLia.AppLogic.Api;

public class NorbeLiaApi
{
    public required IAppApi App { get; init; }
    public required IVpnProfilesApi VpnProfiles { get; init; }
    public required IAccountApi Account { get; init; }
    public required IStarlinkApi Starlink { get; init; }
}
