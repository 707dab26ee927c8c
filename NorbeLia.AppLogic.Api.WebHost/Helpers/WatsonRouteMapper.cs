/*
 * Registers controllers' routes on one server's route tables. A handler's bad input (a body or
 * parameter that does not parse, a refused argument) becomes a 400 with its message, a missing item
 * (such as an unknown VPN profile) a 404, and any other failure a 500.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using NorbeLia.Net.Toolkit.Extensions;
using NorbeLia.Net.Toolkit.Logging;
using WatsonWebserver;
using WatsonWebserver.Core;

namespace NorbeLia.AppLogic.Api.WebHost.Helpers;

internal class WatsonRouteMapper(Webserver server) : IRouteMapper
{
    public void AddStatic(HttpMethod method, string path, Func<HttpContextBase, Task> handler)
    {
        server.Routes.PreAuthentication.Static.Add(method, path, ctx => Run(ctx, handler));
    }

    public void AddParam(HttpMethod method, string path, Func<HttpContextBase, Task> handler)
    {
        server.Routes.PreAuthentication.Parameter.Add(method, path, ctx => Run(ctx, handler));
    }

    private static async Task Run(HttpContextBase ctx, Func<HttpContextBase, Task> handler)
    {
        try
        {
            await handler(ctx).Vhc();
        }
        catch (Exception ex) when (!ctx.Response.ResponseSent && ex is JsonException or FormatException or ArgumentException)
        {
            await ctx.SendPlainText(ex.Message, 400).Vhc();
        }
        catch (KeyNotFoundException ex) when (!ctx.Response.ResponseSent)
        {
            await ctx.SendPlainText(ex.Message, 404).Vhc();
        }
        catch (Exception ex) when (!ctx.Response.ResponseSent && ex is not OperationCanceledException)
        {
            VhLogger.Instance.LogError(ex, "A web API call failed. Path: {Path}", ctx.Request.Url.RawWithoutQuery);
            await ctx.SendPlainText(ex.Message, 500).Vhc();
        }
    }
}
