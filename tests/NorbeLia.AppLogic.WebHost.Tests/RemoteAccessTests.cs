/*
 * Remote callers, as request contexts from another device's address: pairing by link, cookie or
 * bearer token; the password sign-in with its form and session; the sign-in page cached by the
 * app's culture; and the password kept in storage.
 */
using System.Net;
using NorbeLia.AppLogic.Api.WebHost;
using NorbeLia.AppLogic.App.WebHosting;
using NorbeLia.Net.Toolkit.Assets;
using WatsonWebserver.Core;
using HttpMethod = WatsonWebserver.Core.HttpMethod;

namespace NorbeLia.AppLogic.WebHost.Tests;

public class RemoteAccessTests : IAsyncLifetime
{
    /// <summary>
    /// The password contains an @ and a space, so the form tests send it percent- and plus-encoded
    /// as p%40ss+word.
    /// </summary>
    private const string RightPassword = "p@ss word";
    private TestWebApp _web = null!;
    private string _uiFolder = null!;

    public async ValueTask InitializeAsync()
    {
        // The shipped asset store plus a right-to-left language whose file can change under the cache.
        _uiFolder = Directory.CreateTempSubdirectory("norbelia-ui-").FullName;
        // Copies the shipped ui tree file by file, keeping relative paths, so the test can write
        // locale files without touching the shipped copy.
        foreach (var file in Directory.GetFiles(TestWebApp.ShippedPath("ui"), "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(_uiFolder, Path.GetRelativePath(TestWebApp.ShippedPath("ui"), file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target);
        }
        // A Persian locale with only the PASSWORD key lets the page's language, direction and
        // caching be checked.
        await File.WriteAllTextAsync(Path.Combine(_uiFolder, "locales", "fa.json"), """{"PASSWORD": "گذرواژه"}""");
        // The app uses this folder as its UI asset store, and CreateAccess points its own
        // WebHostAccess at the same folder.
        _web = await TestWebApp.Create(new FolderAssetProvider(_uiFolder));
    }

    public async ValueTask DisposeAsync()
    {
        await _web.DisposeAsync();
        Directory.Delete(_uiFolder, true);
    }

    /// <summary>
    /// Builds a WebHostAccess directly, marked remote and without a server. Tests feed it
    /// RequestContexts and read what it put into the response.
    /// </summary>
    private WebHostAccess CreateAccess(RemoteAccessPassword? password)
    {
        var createParams = new WebHostCreateParams
        {
            Api = _web.App.Api,
            AppName = "Web Test",
            WebRoot = new FolderAssetProvider(_uiFolder),
            UiAssetProvider = new FolderAssetProvider(_uiFolder),
            Password = password,
            PasswordResetCommand = "norbelia remote-access reset-password"
        };
        return new WebHostAccess(createParams, isRemote: true, new WebHostFiles(createParams));
    }

    /// <summary>
    /// Stores RightPassword under the app's storage path, so every RemoteAccessPassword created on
    /// that path sees it.
    /// </summary>
    private async Task<RemoteAccessPassword> CreatePassword()
    {
        var password = new RemoteAccessPassword(_web.App.Options.StoragePath);
        await password.Set(RightPassword, CancellationToken.None);
        return password;
    }

    /// <summary>
    /// Asserts whether OnPreRouting answered the request itself (true) or let it through to the
    /// routes (false), then returns the context for its response.
    /// </summary>
    private static async Task<RequestContext> Send(WebHostAccess access, RequestContext ctx, bool isHandled)
    {
        Assert.Equal(isHandled, await access.OnPreRouting(ctx, RequestContext.Host));
        return ctx;
    }

    [Fact]
    public async Task Pairing_LinkSetsCookie_CookieOrBearerLetsIn_WrongCodeRefused()
    {
        var access = CreateAccess(password: null);
        // BindToken comes before BuildUrl, which puts the pairing code in the link's pair query.
        access.BindToken();
        var url = access.BuildUrl(IPAddress.Parse(RequestContext.Host), 8080);
        // The code is everything after ?pair= in the link's query.
        var code = url.Query["?pair=".Length..];

        // Opening the link answers 302 to / and sets a cookie that carries the same code.
        var link = await Send(access, new RequestContext(HttpMethod.GET, url.PathAndQuery), isHandled: true);
        Assert.Equal(302, link.Response.StatusCode);
        Assert.Equal("/", link.Response.Headers["Location"]);
        Assert.StartsWith($"vh-pair={code};", link.Response.Headers["Set-Cookie"]);

        // The cookie and a bearer header with the same code each get through. The caller's source
        // address is listed once as a connected device, even after two requests.
        await Send(access, new RequestContext(HttpMethod.GET, "/", cookie: $"vh-pair={code}"), isHandled: false);
        var bearer = new RequestContext(HttpMethod.GET, "/api/x");
        bearer.Request.Headers["Authorization"] = $"Bearer {code}";
        await Send(access, bearer, isHandled: false);
        Assert.Equal([IPAddress.Parse("192.0.2.10")], access.ConnectedDevices);

        // A link with a wrong code is answered with 401.
        var wrong = await Send(access, new RequestContext(HttpMethod.GET, "/?pair=aaaaaaaa"), isHandled: true);
        Assert.Equal(401, wrong.Response.StatusCode);
        // A remote caller needs no local token, and the same code survives a second BindToken.
        Assert.False(await access.RefuseWithoutLocalToken(bearer));
        access.BindToken();
        Assert.Equal(url, access.BuildUrl(IPAddress.Parse(RequestContext.Host), 8080));
    }

    [Fact]
    public async Task Password_SignInPage_WrongThenRight_SessionLetsIn()
    {
        var access = CreateAccess(await CreatePassword());

        // Without a session, a page path gets the sign-in page with 401. It carries the styling,
        // the reset command from CreateAccess and the logo, and no error text yet.
        var page = await Send(access, new RequestContext(HttpMethod.GET, "/"), isHandled: true);
        Assert.Equal(401, page.Response.StatusCode);
        Assert.Contains("Enter the password for remote access", page.Body);
        Assert.Contains("background: #1b1e3aff", page.Body);
        Assert.Contains("<code>norbelia remote-access reset-password</code>", page.Body);
        Assert.Contains("src=\"/assets/img/logo.png\"", page.Body);
        Assert.DoesNotContain("Wrong password", page.Body);

        // An API path gets a bare 401, while /assets paths pass through without sign-in; the
        // page's logo is loaded from there.
        var api = await Send(access, new RequestContext(HttpMethod.GET, "/api/starlink/settings/x"), isHandled: true);
        Assert.Equal(401, api.Response.StatusCode);
        await Send(access, new RequestContext(HttpMethod.GET, "/assets/img/logo.png"), isHandled: false);

        var wrong = await Send(access, new RequestContext(HttpMethod.POST, "/sign-in", form: "password=nope"), isHandled: true);
        Assert.Equal(401, wrong.Response.StatusCode);
        Assert.Contains("Wrong password", wrong.Body);

        // The form value is URL-decoded, so p%40ss+word matches RightPassword. Success answers 303
        // with a session cookie.
        var right = await Send(access, new RequestContext(HttpMethod.POST, "/sign-in", form: "password=p%40ss+word"), isHandled: true);
        Assert.Equal(303, right.Response.StatusCode);
        // Only the name=value part of Set-Cookie is sent back, as a browser would send it.
        var cookie = right.Response.Headers["Set-Cookie"]!.Split(';')[0];
        await Send(access, new RequestContext(HttpMethod.GET, "/api/starlink/settings/x", cookie: cookie), isHandled: false);
        // A session value that the password store never issued gets the sign-in page again.
        await Send(access, new RequestContext(HttpMethod.GET, "/", cookie: "vh-session=forged"), isHandled: true);
    }

    /// <summary>
    /// The password is found among other fields, and a repeated field whose first value is right
    /// signs in. The field name is case-sensitive, and a name with no value or an empty form gets
    /// 401.
    /// </summary>
    [Theory]
    [InlineData("a=1&password=p%40ss+word", true)]
    [InlineData("password=p%40ss+word&password=nope", true)]
    [InlineData("password", false)]
    [InlineData("Password=p%40ss+word", false)]
    [InlineData("", false)]
    public async Task SignIn_ReadsThePasswordFromTheForm(string form, bool isSignedIn)
    {
        var access = CreateAccess(await CreatePassword());
        var ctx = await Send(access, new RequestContext(HttpMethod.POST, "/sign-in", form: form), isHandled: true);
        Assert.Equal(isSignedIn ? 303 : 401, ctx.Response.StatusCode);
    }

    [Fact]
    public async Task SignIn_FormOverTheCapIsEmpty()
    {
        var access = CreateAccess(await CreatePassword());
        // The padding pushes the body past the form size cap, so the form is read as empty and the
        // right password in it does not count.
        var form = "password=p%40ss+word&pad=" + new string('x', 4096);
        var ctx = await Send(access, new RequestContext(HttpMethod.POST, "/sign-in", form: form), isHandled: true);
        Assert.Equal(401, ctx.Response.StatusCode);
    }

    [Fact]
    public async Task SignInPage_CachedPerCulture_InItsLanguageAndDirection()
    {
        var access = CreateAccess(await CreatePassword());
        // info.UserSettings is changed in place for each culture and saved back through
        // SetUserSettings before the page is requested.
        var info = await _web.App.Api.App.GetInfo(CancellationToken.None);

        async Task<string> PageIn(string culture)
        {
            info.UserSettings.CultureCode = culture;
            await _web.App.Api.App.SetUserSettings(info.UserSettings, CancellationToken.None);
            return (await Send(access, new RequestContext(HttpMethod.GET, "/"), isHandled: true)).Body;
        }

        var persian = await PageIn("fa");
        Assert.Contains("lang=\"fa\" dir=\"rtl\"", persian);
        Assert.Contains("گذرواژه", persian);
        // A language with no words of its own falls back to English, left to right.
        Assert.Contains("lang=\"en\" dir=\"ltr\"", await PageIn("de"));

        // The page is cached per culture, so rewriting fa.json after the first Persian page still
        // returns the earlier HTML unchanged.
        await File.WriteAllTextAsync(Path.Combine(_uiFolder, "locales", "fa.json"), """{"PASSWORD": "changed"}""");
        Assert.Equal(persian, await PageIn("fa"));
    }

    [Fact]
    public async Task Password_SetEndsSessions_ClearRemovesIt()
    {
        // Another instance on the same storage path accepts the session, so sessions are read from
        // storage.
        var password = await CreatePassword();
        var session = await password.SignIn(RightPassword, CancellationToken.None);
        Assert.True(new RemoteAccessPassword(_web.App.Options.StoragePath).IsSession(session));

        // Setting a new password ends existing sessions, and the old password then signs in to
        // nothing, which is null.
        await password.Set("another", CancellationToken.None);
        Assert.False(password.IsSession(session));
        Assert.Null(await password.SignIn(RightPassword, CancellationToken.None));

        // ClearFromStorage is static and needs only the path, after which a new instance reports
        // that no password is set.
        RemoteAccessPassword.ClearFromStorage(_web.App.Options.StoragePath);
        Assert.False(new RemoteAccessPassword(_web.App.Options.StoragePath).IsSet);
    }
}
