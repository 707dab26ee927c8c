/*
 * The web server as the app runs it, over real HTTP on 127.0.0.1: the page and the token the API
 * asks for, the Host and Origin guard, how files are sent, and the Starlink routes.
 */
using System.IO.Compression;
using System.Net;
using System.Text.Json;

namespace NorbeLia.AppLogic.WebHost.Tests;

/// <summary>
/// xUnit's IAsyncLifetime gives each test a fresh TestWebApp, created before the test and disposed
/// after it.
/// </summary>
public class LocalWebHostTests : IAsyncLifetime
{
    private TestWebApp _web = null!;

    public async ValueTask InitializeAsync() => _web = await TestWebApp.Create();
    public ValueTask DisposeAsync() => _web.DisposeAsync();

    [Fact]
    public async Task Page_OpensWithoutToken_ApiOnlyWithIt()
    {
        // The page opens without a token, and its HTML carries the configured app name, the
        // styling and the logo path.
        var page = await _web.Send(HttpMethod.Get, "/");
        Assert.Equal(HttpStatusCode.OK, page.StatusCode);
        var html = await page.Content.ReadAsStringAsync();
        Assert.Contains("<title>Web Test</title>", html);
        Assert.Contains("background: #1b1e3aff", html);
        Assert.Contains("/assets/img/logo.png", html);

        // An /api route needs the bearer token taken from the app's web URL. A missing or wrong
        // token gets 401.
        var path = $"/api/starlink/settings/{_web.ProfileId}";
        Assert.Equal(HttpStatusCode.Unauthorized, (await _web.Send(HttpMethod.Get, path)).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await _web.Send(HttpMethod.Get, path, token: "wrong")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await _web.Send(HttpMethod.Get, path, token: _web.Token)).StatusCode);
    }

    [Theory]
    [InlineData("127.0.0.1", HttpStatusCode.OK)]
    [InlineData("127.0.0.1:1", HttpStatusCode.OK)]
    [InlineData("LOCALHOST:1", HttpStatusCode.OK)]
    [InlineData("[::1]:8080", HttpStatusCode.Forbidden)]
    [InlineData("127.0.0.1.evil.example", HttpStatusCode.Forbidden)]
    public async Task Host_MustBeTheBoundOne(string host, HttpStatusCode expected)
    {
        Assert.Equal(expected, (await _web.Send(HttpMethod.Get, "/", host: host)).StatusCode);
    }

    /// <summary>
    /// The Origin must match the page's scheme as well as its host and port, so the same authority
    /// over https is refused.
    /// </summary>
    [Theory]
    [InlineData("http://evil.example", HttpStatusCode.Forbidden)]
    [InlineData("https://{own}", HttpStatusCode.Forbidden)]
    [InlineData("http://{own}", HttpStatusCode.OK)]
    public async Task Origin_MustBeThePageItself(string origin, HttpStatusCode expected)
    {
        // {own} is replaced with the running server's host and port, which are known only after it
        // starts.
        var response = await _web.Send(HttpMethod.Get, $"/api/starlink/settings/{_web.ProfileId}", _web.Token,
            origin: origin.Replace("{own}", _web.Url.Authority));
        Assert.Equal(expected, response.StatusCode);
    }

    [Fact]
    public async Task Files_CachedByName_UnknownPathGetsThePage()
    {
        // A name with a hash-like suffix is cached as immutable for a long time. A plain name gets
        // no-cache, so the browser revalidates it.
        var fingerprinted = await _web.Send(HttpMethod.Get, "/main-ab12cd34.js");
        Assert.Equal("public, max-age=31536000, immutable", fingerprinted.Headers.CacheControl!.ToString());
        Assert.Equal("fingerprinted", await fingerprinted.Content.ReadAsStringAsync());

        var plain = await _web.Send(HttpMethod.Get, "/app.js");
        Assert.True(plain.Headers.CacheControl!.NoCache);

        var asset = await _web.Send(HttpMethod.Get, "/assets/img/logo.png");
        Assert.Equal("image/png", asset.Content.Headers.ContentType!.MediaType);
        // A missing file under /assets is a real 404. Any other unknown path gets the page with
        // status 200.
        Assert.Equal(HttpStatusCode.NotFound, (await _web.Send(HttpMethod.Get, "/assets/none.png")).StatusCode);

        var unknown = await _web.Send(HttpMethod.Get, "/no/such/page");
        Assert.Equal(HttpStatusCode.OK, unknown.StatusCode);
        Assert.Contains("<title>Web Test</title>", await unknown.Content.ReadAsStringAsync());
    }

    /// <summary>
    /// The web root holds only lib.js.gz. When gzip is accepted with a non-zero q, in any letter
    /// case or list position, it is sent compressed as is; otherwise it is sent unpacked. A bare *
    /// does not count, and Vary: Accept-Encoding is set in every case.
    /// </summary>
    [Theory]
    [InlineData("gzip", true)]
    [InlineData("br, GZIP", true)]
    [InlineData("gzip;q=0.5", true)]
    [InlineData("gzip;q=0", false)]
    [InlineData("*", false)]
    [InlineData(null, false)]
    public async Task PackedCopy_SentAsGzipOnlyWhereAccepted(string? acceptEncoding, bool isGzip)
    {
        var response = await _web.Send(HttpMethod.Get, "/lib.js", acceptEncoding: acceptEncoding);
        Assert.Equal(isGzip, response.Content.Headers.ContentEncoding.Contains("gzip"));
        Assert.Contains("Accept-Encoding", response.Headers.Vary);
        var body = await response.Content.ReadAsStreamAsync();
        // HttpClientHandler does not decompress by default, so the test unpacks gzip itself.
        using var reader = new StreamReader(isGzip ? new GZipStream(body, CompressionMode.Decompress) : body);
        Assert.Equal("packed", await reader.ReadToEndAsync());
    }

    [Fact]
    public async Task Starlink_FourRoutes()
    {
        // Each route is checked only for its response shape: camelCase JSON settings, an array of
        // routers, and a bare boolean for reachability.
        var id = _web.ProfileId;
        var settings = await _web.Send(HttpMethod.Get, $"/api/starlink/settings/{id}", _web.Token);
        Assert.Contains("\"isEnabled\":false", await settings.Content.ReadAsStringAsync());

        var updated = await _web.Send(HttpMethod.Put, $"/api/starlink/settings/{id}", _web.Token,
            body: """{"isEnabled":true,"routerAddresses":["127.0.0.1:1"],"relayEndPoint":"127.0.0.1:1"}""");
        Assert.Contains("\"isEnabled\":true", await updated.Content.ReadAsStringAsync());

        var routers = await _web.Send(HttpMethod.Post, $"/api/starlink/find/{id}", _web.Token);
        Assert.Equal(JsonValueKind.Array, JsonDocument.Parse(await routers.Content.ReadAsStringAsync()).RootElement.ValueKind);

        var reachable = await _web.Send(HttpMethod.Post, $"/api/starlink/reachable/{id}", _web.Token);
        Assert.Contains(await reachable.Content.ReadAsStringAsync(), new[] { "true", "false" });
    }

    /// <summary>
    /// A non-GUID id or a non-JSON body gives 400. A well-formed id that matches no profile gives
    /// 404.
    /// </summary>
    [Theory]
    [InlineData("GET", "/api/starlink/settings/not-a-guid", null, HttpStatusCode.BadRequest)]
    [InlineData("PUT", "/api/starlink/settings/{id}", "not json", HttpStatusCode.BadRequest)]
    [InlineData("GET", "/api/starlink/settings/00000000-0000-0000-0000-000000000001", null, HttpStatusCode.NotFound)]
    public async Task Starlink_BadCallsSayWhy(string method, string path, string? body, HttpStatusCode expected)
    {
        var response = await _web.Send(new HttpMethod(method), path.Replace("{id}", _web.ProfileId.ToString()), _web.Token, body: body);
        Assert.Equal(expected, response.StatusCode);
    }
}
