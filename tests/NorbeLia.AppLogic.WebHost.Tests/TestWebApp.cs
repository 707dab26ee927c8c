/*
 * A running app with its web server on 127.0.0.1, over a web root of its own (the shipped
 * index.html plus a fingerprinted, a plain and a packed file) and the shipped UI asset store.
 * Removes its storage when disposed. Tests run one at a time, since the app sets the process-wide
 * logger, which another app running beside it would keep writing into this storage.
 */
using System.IO.Compression;
using NorbeLia.AppLogic.App;
using NorbeLia.Net.Toolkit.Assets;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NorbeLia.AppLogic.WebHost.Tests;

internal sealed class TestWebApp : IAsyncDisposable
{
    private readonly string _folder;

    private TestWebApp(string folder, NorbeLiaApp app, Guid profileId)
    {
        _folder = folder;
        App = app;
        ProfileId = profileId;
        // Redirects and cookies are off, so each request carries only the headers that Send sets,
        // and a redirect comes back as is.
        Client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false });
    }

    public NorbeLiaApp App { get; }
    public Guid ProfileId { get; }
    public HttpClient Client { get; }
    /// <summary>
    /// Keeps the scheme, host and port of the web URL and drops its path and fragment.
    /// </summary>
    public Uri Url => new(App.WebUrl!.GetLeftPart(UriPartial.Authority));
    /// <summary>
    /// The token travels in the URL fragment, and everything after #token= is the token.
    /// </summary>
    public string Token => App.WebUrl!.Fragment["#token=".Length..];

    /// <summary>
    /// Walks up parent folders from the test output until one holds NorbeLia.slnx, then resolves
    /// name inside the NorbeLia.AppHosting.Linux folder there.
    /// </summary>
    public static string ShippedPath(string name)
    {
        var folder = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(folder, "NorbeLia.slnx")))
            folder = Path.GetDirectoryName(folder)!;
        return Path.Combine(folder, "NorbeLia.AppHosting.Linux", name);
    }

    public static async Task<TestWebApp> Create(IAssetProvider? uiAssets = null, bool isRemoteAccessKept = false)
    {
        // The web root and the app storage both live under one temp folder, so DisposeAsync
        // removes everything with a single delete.
        var folder = Directory.CreateTempSubdirectory("norbelia-web-").FullName;
        var webRoot = Directory.CreateDirectory(Path.Combine(folder, "wwwroot")).FullName;
        File.Copy(Path.Combine(ShippedPath("wwwroot"), "index.html"), Path.Combine(webRoot, "index.html"));
        await File.WriteAllTextAsync(Path.Combine(webRoot, "main-ab12cd34.js"), "fingerprinted");
        await File.WriteAllTextAsync(Path.Combine(webRoot, "app.js"), "plain");
        // The using block closes the gzip stream before the app starts, so the file is complete.
        // No plain lib.js is written, only this .gz copy.
        await using (var gzip = new GZipStream(File.Create(Path.Combine(webRoot, "lib.js.gz")), CompressionLevel.Fastest))
            await gzip.WriteAsync("packed"u8.ToArray());

        var app = await NorbeLiaApp.Create(new NorbeLiaAppOptions
        {
            StoragePath = Path.Combine(folder, "storage"),
            AppName = "Web Test",
            BuiltInAccessKey = "norbelia://127.0.0.1:9#Test",
            WebRoot = new FolderAssetProvider(webRoot),
            UiAssetProvider = uiAssets ?? new FolderAssetProvider(ShippedPath("ui")),
            IsRemoteAccessKept = isRemoteAccessKept
        }, CancellationToken.None);
        // Tests pass the profile that is current right after start to the routes.
        var info = await app.Api.App.GetInfo(CancellationToken.None);
        return new TestWebApp(folder, app, info.UserSettings.CurrentVpnProfileId!.Value);
    }

    public Task<HttpResponseMessage> Send(HttpMethod method, string path, string? token = null,
        string? host = null, string? origin = null, string? acceptEncoding = null, string? body = null)
    {
        var request = new HttpRequestMessage(method, new Uri(Url, path));
        if (token != null) request.Headers.Authorization = new("Bearer", token);
        if (host != null) request.Headers.Host = host;
        if (origin != null) request.Headers.Add("Origin", origin);
        if (acceptEncoding != null) request.Headers.TryAddWithoutValidation("Accept-Encoding", acceptEncoding);
        // StringContent is not sent as application/json, so the JSON routes must parse the body
        // without that type.
        if (body != null) request.Content = new StringContent(body);
        return Client.SendAsync(request);
    }

    public async ValueTask DisposeAsync()
    {
        // The folder is deleted last, after the app that writes into its storage has stopped.
        Client.Dispose();
        await App.DisposeAsync();
        Directory.Delete(_folder, true);
    }
}
