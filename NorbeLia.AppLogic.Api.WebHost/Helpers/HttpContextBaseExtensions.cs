/*
 * Small request and reply helpers for the web host's handlers: plain text and JSON replies, a JSON
 * body, a typed route parameter, a cookie, and whether the caller is on another device. JSON uses
 * the web defaults (camelCase names).
 */
using System.Globalization;
using System.Net;
using System.Text.Json;
using NorbeLia.Net.Toolkit.Extensions;
using WatsonWebserver.Core;

namespace NorbeLia.AppLogic.Api.WebHost.Helpers;

internal static class HttpContextBaseExtensions
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public static async Task SendPlainText(this HttpContextBase ctx, string text, int statusCode)
    {
        ctx.Response.StatusCode = statusCode;
        ctx.Response.ContentType = "text/plain; charset=utf-8";
        await ctx.Response.Send(text, ctx.Token).Vhc();
    }

    public static async Task SendJson(this HttpContextBase ctx, object? value)
    {
        ctx.Response.ContentType = "application/json; charset=utf-8";
        await ctx.Response.Send(JsonSerializer.Serialize(value, JsonOptions), ctx.Token).Vhc();
    }

    // A body that is not JSON of that type throws JsonException; a literal null one too.
    public static T ReadJson<T>(this HttpContextBase ctx)
    {
        return JsonSerializer.Deserialize<T>(ctx.Request.DataAsBytes, JsonOptions) ??
               throw new JsonException("The request has no body.");
    }

    // Example: "{vpnProfileId}" in the route and a GUID in the path give that Guid; a value that
    // does not parse throws FormatException.
    public static T GetRouteParameter<T>(this HttpContextBase ctx, string name) where T : IParsable<T>
    {
        return T.Parse(ctx.Request.Url.Parameters[name] ?? "", CultureInfo.InvariantCulture);
    }

    // Any source address other than the device's own loopback is another device.
    public static bool IsRemote(this HttpContextBase ctx)
    {
        return !IPAddress.TryParse(ctx.Request.Source.IpAddress, out var address) ||
               !IPAddress.IsLoopback(address.IsIPv4MappedToIPv6 ? address.MapToIPv4() : address);
    }

    // Example: "a=1; vh-session=xyz" gives "xyz" for vh-session; null when absent.
    public static string? GetCookie(this HttpContextBase ctx, string name)
    {
        var header = ctx.Request.Headers.Get("Cookie");
        if (header is null)
            return null;

        foreach (var pair in header.Split(';'))
        {
            var separator = pair.IndexOf('=');
            if (separator > 0 && pair[..separator].Trim() == name)
                return pair[(separator + 1)..].Trim();
        }

        return null;
    }
}
