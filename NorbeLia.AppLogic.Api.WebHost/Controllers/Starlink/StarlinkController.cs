/*
 * Registers four HTTP routes that take a VPN profile id from the URL and pass it, with the
 * request's token, to the injected Starlink API. Each route writes the API's result back as JSON.
 * All of them use AddParam, since every path carries a {vpnProfileId} placeholder. The controller
 * keeps no state beyond the api captured from the constructor.
 */
using System;
using NorbeLia.AppLogic.Api.Starlink;
using NorbeLia.AppLogic.Api.WebHost.Helpers;
using NorbeLia.Net.Toolkit.Extensions;
using static NorbeLia.AppLogic.Api.WebHost.Helpers.HttpContextBaseExtensions;

namespace NorbeLia.AppLogic.Api.WebHost.Controllers.Starlink;

/// <summary>
/// Bridges the UI to <see cref="IStarlinkApi"/>: GET/PUT the per-profile settings,
/// trigger router find and check relay reachability.
/// </summary>
internal class StarlinkController(IStarlinkApi api) : ControllerBase
{
    /// <summary>
    /// The mapper calls this once to register routes, and each handler runs later for each matching
    /// request.
    /// </summary>
    public override void AddRoutes(IRouteMapper mapper)
    {
        mapper.AddParam(WatsonWebserver.Core.HttpMethod.GET, "/api/starlink/settings/{vpnProfileId}",
            async ctx =>
            {
                var vpnProfileId = ctx.GetRouteParameter<Guid>("vpnProfileId");
                var settings = await api.GetSettings(vpnProfileId, ctx.Token).Vhc();
                await ctx.SendJson(settings).Vhc();
            });

        mapper.AddParam(WatsonWebserver.Core.HttpMethod.PUT, "/api/starlink/settings/{vpnProfileId}",
            async ctx =>
            {
                var vpnProfileId = ctx.GetRouteParameter<Guid>("vpnProfileId");
                // The body is read without awaiting, and the profile id comes from the path; the
                // response is the API's update result, not the posted settings.
                var settings = ctx.ReadJson<StarlinkSettings>();
                var result = await api.UpdateSettings(vpnProfileId, settings, ctx.Token).Vhc();
                await ctx.SendJson(result).Vhc();
            });

        // Both POST routes read no body and return whatever the API yields.
        mapper.AddParam(WatsonWebserver.Core.HttpMethod.POST, "/api/starlink/find/{vpnProfileId}",
            async ctx =>
            {
                var vpnProfileId = ctx.GetRouteParameter<Guid>("vpnProfileId");
                var result = await api.FindRouters(vpnProfileId, ctx.Token).Vhc();
                await ctx.SendJson(result).Vhc();
            });

        mapper.AddParam(WatsonWebserver.Core.HttpMethod.POST, "/api/starlink/reachable/{vpnProfileId}",
            async ctx =>
            {
                var vpnProfileId = ctx.GetRouteParameter<Guid>("vpnProfileId");
                var reachable = await api.IsRelayReachable(vpnProfileId, ctx.Token).Vhc();
                await ctx.SendJson(reachable).Vhc();
            });
    }
}
