/*
 * Guards every request to the built-in web server before routing, and builds the address a browser
 * opens. BindToken must run before BuildUrl. For the local listener it makes a fresh hex token,
 * and for a remote one it keeps or creates a short pairing code. BuildUrl then puts that token
 * into the link. OnPreRouting checks the Host and Origin headers for all callers, then a password
 * session or the pairing cookie or bearer token for remote ones. It records each admitted remote
 * address in _clients for ConnectedDevices, and RefuseWithoutLocalToken is the matching check for
 * callers on the device itself.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using NorbeLia.AppLogic.Api.App;
using NorbeLia.AppLogic.Api.WebHost.Helpers;
using NorbeLia.AppLogic.App.WebHosting;
using NorbeLia.Net.Toolkit.Extensions;
using NorbeLia.Net.Toolkit.Logging;
using WatsonWebserver.Core;

namespace NorbeLia.AppLogic.Api.WebHost;

internal class WebHostAccess(
    WebHostCreateParams createParams,
    bool isRemote,
    WebHostFiles files)
{
    // A device counts as connected when its address was seen this recently.
    private static readonly TimeSpan PresenceWindow = TimeSpan.FromSeconds(5);

    // The pairing link carries its token under this query name.
    private const string PairQueryName = "pair";
    /// <summary>
    /// Holds the pairing token after the one redirect that takes it out of the query string.
    /// </summary>
    private const string PairCookieName = "vh-pair";
    private const string BearerPrefix = "Bearer ";

    // Lower case with no look-alikes.
    private const string PairAlphabet = "abcdefghjkmnpqrstuvwxyz23456789";

    private const int PairTokenLength = 8;

    private const int LocalTokenBytes = 32;

    private const string SignInPath = "/sign-in";
    private const string SessionCookieName = "vh-session";
    /// <summary>
    /// Max-Age is in seconds, so 34560000 keeps the session cookie for 400 days.
    /// </summary>
    private const int SessionCookieMaxAge = 34560000;
    private const int SignInFormMaxLength = 4096;

    /// <summary>
    /// Fixed for this instance, so every local URL it builds carries the same nocache value.
    /// </summary>
    private readonly string _nocache = Environment.TickCount64.ToString();
    private WebHostCreateParams Params { get; } = createParams;
    private bool IsRemote { get; } = isRemote;
    private readonly WebHostFiles _files = files;
    private string? _token;
    /// <summary>
    /// Last request time per remote address, written by OnPreRouting and pruned by
    /// ConnectedDevices; concurrent because requests are handled in parallel.
    /// </summary>
    private readonly ConcurrentDictionary<IPAddress, DateTime> _clients = new();
    private bool IsTokenRequired => Params.IsTokenRequired;

    /// <summary>
    /// Null unless this is a remote listener that requires a token, so a configured password has no
    /// effect on local or open listeners.
    /// </summary>
    private RemoteAccessPassword? Password => IsRemote && IsTokenRequired ? Params.Password : null;
    private bool IsPairingRequired => IsRemote && IsTokenRequired && Params.Password is null;

    /// <summary>
    /// A remote listener with no token requirement is open to anyone, so pages from any origin may
    /// call it.
    /// </summary>
    public bool AllowAnyOrigin => IsRemote && !IsTokenRequired;
    public bool UsesPassword => Password is not null;

    // Who is there right now, rather than who was ever counted. A device stops being listed
    // once its last request is older than the window.
    public IReadOnlyList<IPAddress> ConnectedDevices
    {
        get
        {
            // Example: with the 5 second window, an address last seen 6 seconds ago is removed
            // here and one seen 3 seconds ago is kept.
            var threshold = DateTime.UtcNow - PresenceWindow;
            foreach (var address in _clients.Where(x => x.Value < threshold).Select(x => x.Key).ToArray())
                _clients.TryRemove(address, out _);

            // Returns a copy, so later requests do not change the list the caller holds.
            return [.. _clients.Keys];
        }
    }

    public void BindToken()
    {
        // A local listener gets a new token on every call, while a pairing token is kept once made
        // so a code already shown stays valid; with a password or no token requirement the token
        // is cleared.
        _token = !IsRemote
            ? CreateLocalToken()
            : IsPairingRequired ? _token ?? CreatePairToken() : null;
    }

    /// <summary>
    /// Throws for a local listener whose token was never bound; a remote listener with a password
    /// or no token requirement gets a bare root address.
    /// </summary>
    public Uri BuildUrl(IPAddress address, int port)
    {
        var endPoint = new IPEndPoint(address, port);
        var queryAndFragment = IsRemote
            ? IsPairingRequired ? $"?{PairQueryName}={_token}" : ""
            : $"?nocache={_nocache}{LocalApiToken.Fragment(_token ?? throw new InvalidOperationException("The local listener has no token."))}";

        return new Uri($"http://{endPoint}/{queryAndFragment}");
    }

    private static string CreatePairToken()
    {
        // Picks 8 characters from the 31-character alphabet, giving 31^8, about 8.5 × 10^11,
        // possible codes.
        return new string(RandomNumberGenerator.GetItems<char>(PairAlphabet, PairTokenLength));
    }

    // This token is compared rather than parsed, so any value that cannot collide will do.
    private static string CreateLocalToken()
    {
        // 32 random bytes become 64 lowercase hex characters.
        var bytes = RandomNumberGenerator.GetBytes(LocalTokenBytes);
        return Convert.ToHexStringLower(bytes);
    }

    /// <summary>
    /// Returns true when a response has already been sent and routing must stop, false to let the
    /// request go on; the checks run host, origin, then password or pairing for remote callers
    /// only.
    /// </summary>
    public async Task<bool> OnPreRouting(HttpContextBase ctx, string boundHost)
    {
        // The DNS-rebinding guard. The host and address the request was sent to have to be the ones the
        // device is listening on, so a page on another site cannot reach the API by pointing a hostname at it.
        var requestHost = ctx.Request.RetrieveHeaderValue("Host");
        if (!IsExpectedHost(requestHost, boundHost))
        {
            await ctx.SendPlainText("This address is not one the device is listening on.", 403);
            return true;
        }

        // A page on another site asking from a browser always says where it is, a plain `curl` says nothing.
        var origin = ctx.Request.Headers.Get("Origin");
        if (!string.IsNullOrEmpty(origin) && !CorsMiddleware.IsAllowedOrigin(origin, requestHost, AllowAnyOrigin))
        {
            await ctx.SendPlainText("A page on another site cannot use this API.", 403);
            return true;
        }

        // Callers on the device itself stop here; their token is checked by
        // RefuseWithoutLocalToken and they are never counted as connected devices.
        if (!ctx.IsRemote())
            return false;

        var password = Password;
        if (password is not null)
        {
            if (await RefuseWithoutPassword(ctx, password))
                return true;
        }
        else if (IsTokenRequired)
        {
            // The pairing token arrives as a query once, is then swapped for a cookie and taken off the address bar.
            var expected = _token!;
            // If BindToken was never called, expected is null and TokenEquals refuses every token,
            // so remote requests get the 401 below.
            if (ctx.Request.QuerystringExists(PairQueryName) &&
                TokenEquals(ctx.Request.RetrieveQueryValue(PairQueryName), expected))
            {
                // The 302 to the root drops the query from the address bar; the cookie has no
                // Max-Age, so the browser keeps it only for its session.
                ctx.Response.StatusCode = 302;
                ctx.Response.Headers.Add("Set-Cookie", $"{PairCookieName}={expected}; Path=/; HttpOnly; SameSite=Lax");
                ctx.Response.Headers.Add("Location", "/");
                await ctx.Response.Send(ctx.Token);
                return true;
            }

            // Either the cookie set above or a bearer header with the same token is enough, so a
            // client that never followed the redirect can still get in.
            if (!TokenEquals(ctx.GetCookie(PairCookieName), expected) && !TokenEquals(GetBearerToken(ctx), expected))
            {
                await ctx.SendPlainText("Scan the code on the TV, or type the full address shown under it.", 401);
                return true;
            }
        }

        // Counted once the token is good, by whoever sent it. The address is all a request has to say who it is.
        if (IPAddress.TryParse(ctx.Request.Source.IpAddress, out var clientIp))
            _clients[clientIp] = DateTime.UtcNow;
        return false;
    }

    private async Task<bool> RefuseWithoutPassword(HttpContextBase ctx, RemoteAccessPassword password)
    {
        // A password that is not set lets remote callers through without signing in.
        if (!password.IsSet)
            return false;

        // The cookie carries a session, never the password itself.
        if (password.IsSession(ctx.GetCookie(SessionCookieName)))
            return false;

        var method = ctx.Request.Method;
        // Assets stay reachable without a session, so the sign-in page can show its logo from the
        // assets path.
        if (method is HttpMethod.GET or HttpMethod.HEAD &&
            ctx.Request.Url.Uri.LocalPath.StartsWith("/" + WebHostFiles.AssetsPrefix, StringComparison.OrdinalIgnoreCase))
            return false;

        var path = ctx.Request.Url.RawWithoutQuery;
        // Only a POST to /sign-in reaches SignIn; a GET to it falls through to the sign-in page
        // below.
        if (method == HttpMethod.POST && path.Equals(SignInPath, StringComparison.OrdinalIgnoreCase))
        {
            await SignIn(ctx, password);
            return true;
        }

        // An api path gets a status its caller can act on, rather than the sign-in page.
        if (path.StartsWith("/api/", StringComparison.OrdinalIgnoreCase))
        {
            await ctx.SendPlainText("Sign in to this page first.", 401);
            return true;
        }

        // Every other path, including the root, gets the sign-in page with a 401 status.
        await _files.SendSignInPage(ctx, isWrongPassword: false);
        return true;
    }

    private async Task SignIn(HttpContextBase ctx, RemoteAccessPassword password)
    {
        // The body is a form, read only under a cap, so a request cannot be used to grow the server's memory.
        var form = ctx.Request.ContentLength > 0 && ctx.Request.ContentLength <= SignInFormMaxLength
            ? ctx.Request.DataAsString
            : "";
        // A missing, empty or over-4096-byte body leaves the form empty, so the value passed to
        // SignIn is the empty string.
        var value = ReadFormValue(form, "password") ?? "";

        // A null session means the password was refused, and the page is sent again with its
        // wrong-password message.
        var session = await password.SignIn(value, ctx.Token);
        if (session is null)
        {
            await _files.SendSignInPage(ctx, isWrongPassword: true);
            return;
        }

        // 303 makes the browser follow up with a GET to the root, so a reload does not post the
        // password again.
        ctx.Response.StatusCode = 303;
        ctx.Response.Headers.Add("Set-Cookie",
            $"{SessionCookieName}={session}; Path=/; Max-Age={SessionCookieMaxAge}; HttpOnly; SameSite=Lax");
        ctx.Response.Headers.Add("Location", "/");
        await ctx.Response.Send(ctx.Token);
    }

    private static string? ReadFormValue(string form, string name)
    {
        // Example: "a=1&password=p%40ss+word" yields "p@ss word", since + becomes a space before
        // unescaping. A key with no = yields an empty string, the first matching key wins, and
        // null means the name is absent.
        foreach (var pair in form.Split('&'))
        {
            var separator = pair.IndexOf('=');
            var key = Uri.UnescapeDataString((separator < 0 ? pair : pair[..separator]).Replace('+', ' '));
            if (key != name)
                continue;

            return separator < 0
                ? ""
                : Uri.UnescapeDataString(pair[(separator + 1)..].Replace('+', ' '));
        }

        return null;
    }

    // The app's own window sends the token the app handed it.
    public async Task<bool> RefuseWithoutLocalToken(HttpContextBase ctx)
    {
        // Remote callers, listeners with no token requirement and callers sending the bound token
        // as a bearer header all pass.
        if (ctx.IsRemote() || !IsTokenRequired || TokenEquals(GetBearerToken(ctx), _token))
            return false;

        // This one image is served without the token.
        if (ctx.Request.Url.RawWithoutQuery.Equals("/api/app/promotion.jpg", StringComparison.OrdinalIgnoreCase))
            return false;

        await ctx.SendPlainText("The API needs the app's token, sent as a bearer header.", 401);
        return true;
    }

    private static bool IsExpectedHost(string? hostHeader, string boundHost)
    {
        var host = StripPort(hostHeader);
        if (host is null) return false;
        if (string.Equals(host, boundHost, StringComparison.OrdinalIgnoreCase)) return true;

        // `localhost` reaches the loopback listener too, since both name the same device to the browser.
        return string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase) &&
               IPAddress.TryParse(boundHost, out var boundAddress) && IPAddress.IsLoopback(boundAddress);
    }

    // `Host` is `host`, or `host:port`, or the same two with a bracketed IPv6 address.
    private static string? StripPort(string? hostHeader)
    {
        if (string.IsNullOrEmpty(hostHeader))
            return null;

        // Example: "[::1]:8080" has its last colon after the bracket, so the port is cut and the
        // brackets removed, giving ::1; "[::1]" keeps its colons and also gives ::1.
        var closeBracket = hostHeader.LastIndexOf(']');
        var colon = hostHeader.LastIndexOf(':');

        // A colon before the bracket belongs to the address itself, and a bare IPv6 address has colons and no bracket.
        var host = colon > 0 && colon > closeBracket ? hostHeader[..colon] : hostHeader;
        return host.Length > 1 && host[0] == '[' && host[^1] == ']' ? host[1..^1] : host;
    }

    private static string? GetBearerToken(HttpContextBase ctx)
    {
        var header = ctx.Request.Headers.Get("Authorization");
        if (header is null || !header.StartsWith(BearerPrefix, StringComparison.OrdinalIgnoreCase))
            return null;

        // The "Bearer " match ignores case and the rest is trimmed, so "bearer abc " yields "abc".
        return header[BearerPrefix.Length..].Trim();
    }

    private static bool TokenEquals(string? presented, string? expected)
    {
        // FixedTimeEquals returns false when lengths differ and otherwise takes the same time
        // wherever the bytes differ; a null on either side never matches.
        return presented is not null && expected is not null &&
               CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(presented), Encoding.UTF8.GetBytes(expected));
    }
}
