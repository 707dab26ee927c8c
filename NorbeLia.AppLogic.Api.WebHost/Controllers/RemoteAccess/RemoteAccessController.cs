/*
 * The page's one route for the remote-access password: POST /api/remote-access/password with
 * {"password": "..."} sets it, ending every signed-in session. Who may call it is settled before
 * routing: a caller on the device with the app's token, or a remote one that is signed in, or
 * anyone on the network while no password is set.
 */
using NorbeLia.AppLogic.Api.WebHost.Helpers;
using NorbeLia.AppLogic.App.WebHosting;
using NorbeLia.Net.Toolkit.Extensions;

namespace NorbeLia.AppLogic.Api.WebHost.Controllers.RemoteAccess;

internal class RemoteAccessController(RemoteAccessPassword password) : ControllerBase
{
    public override void AddRoutes(IRouteMapper mapper)
    {
        mapper.AddStatic(WatsonWebserver.Core.HttpMethod.POST, "/api/remote-access/password",
            async ctx =>
            {
                var request = ctx.ReadJson<SetPasswordRequest>();
                await password.Set(request.Password ?? "", ctx.Token).Vhc();
                ctx.Response.StatusCode = 204;
                await ctx.Response.Send(ctx.Token).Vhc();
            });
    }

    private sealed class SetPasswordRequest
    {
        public string? Password { get; init; }
    }
}
