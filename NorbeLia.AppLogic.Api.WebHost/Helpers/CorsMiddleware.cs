/*
 * Which page origins may call the web host: the page the host itself served, whose origin names the
 * same address and port the request was sent to, or any origin where the listener is open to all.
 */
namespace NorbeLia.AppLogic.Api.WebHost.Helpers;

internal static class CorsMiddleware
{
    // Example: origin "http://192.168.1.5:8080" with Host "192.168.1.5:8080" is allowed,
    // "http://evil.example" is not.
    public static bool IsAllowedOrigin(string origin, string? requestHost, bool allowAnyOrigin)
    {
        if (allowAnyOrigin)
            return true;

        return requestHost is not null &&
               Uri.TryCreate(origin, UriKind.Absolute, out var uri) &&
               uri.Scheme == Uri.UriSchemeHttp &&
               string.Equals(uri.Authority, requestHost, StringComparison.OrdinalIgnoreCase);
    }
}
