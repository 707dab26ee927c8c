/*
 * Serves the web page and its files, and builds the password sign-in page. Serve maps a path to an
 * asset from UiAssetProvider under /assets/, to index.html with its placeholders filled, to a file
 * in WebRoot or its .gz copy, and otherwise to index.html again. The filled index.html and each
 * sign-in page variant are built once and cached in this instance, and both take their colours
 * from ReadThemeColors. PrepareIndexHtml can fill the index cache before the first request, and it
 * records once whether the page is absent; an absent page is then a 404.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.IO.Compression;
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using NorbeLia.AppLogic.App.WebHosting;
using NorbeLia.Net.Toolkit.Assets;
using NorbeLia.Net.Toolkit.Extensions;
using NorbeLia.Net.Toolkit.Graphics;
using NorbeLia.Net.Toolkit.Logging;
using NorbeLia.Net.Toolkit.Utils;
using WatsonWebserver.Core;

namespace NorbeLia.AppLogic.Api.WebHost;

internal class WebHostFiles(WebHostCreateParams createParams)
{
    internal const string AssetsPrefix = "assets/";

    // Leaves no flash of the wrong colour while the page is rendered
    private const string DefaultBackgroundColor = "#1b1e3a";
    private const string DefaultBarColor = "#ffffff";

    /// <summary>
    /// Example: "main-ab12cd34.js" and "chunk.0123456789.css" match, "app.js" does not; matching
    /// names get a long-lived cache header.
    /// </summary>
    private static readonly Regex FingerprintRegex = new(
        @"(-[a-z0-9_-]{8}|\.[a-z0-9]{10})\.[a-z0-9]+$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private WebHostCreateParams Params { get; } = createParams;
    private string? _indexHtml;
    private bool _isIndexHtmlMissing;
    /// <summary>
    /// Keyed by culture name and the wrong-password flag, so each language has at most two cached
    /// pages.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _signInPages = new();

    public async Task SendSignInPage(HttpContextBase ctx, bool isWrongPassword)
    {
        // The language comes from the app's current UI culture at each request, not from the
        // browser's headers.
        var culture = CultureInfo.GetCultureInfo((await Params.Api.App.GetState(ctx.Token)).CurrentUiCultureInfo.Code);
        var cacheKey = $"{culture.Name}|{isWrongPassword}";
        // Two first requests may both build the page; GetOrAdd keeps whichever is stored first and
        // both send that one.
        var html = _signInPages.TryGetValue(cacheKey, out var cached)
            ? cached
            : _signInPages.GetOrAdd(cacheKey, await CreateSignInPage(culture, isWrongPassword, ctx.Token));

        // Always 401 with no-store, on a first visit and after a wrong password alike, so no cache
        // keeps the page.
        ctx.Response.StatusCode = 401;
        ctx.Response.ContentType = "text/html; charset=utf-8";
        ctx.Response.Headers["Cache-Control"] = "no-store";
        await ctx.Response.Send(html, ctx.Token);
    }

    // The user's locale first, the English one behind it, so a word missing from the translation still reads.
    private async Task<string> CreateSignInPage(CultureInfo culture, bool isWrongPassword, CancellationToken cancellationToken)
    {
        using var english = await ReadWords("en", cancellationToken);
        // Example: for pt-BR the file pt-BR.json is tried, then pt.json; with neither, local is
        // null and the page is English and left to right.
        using var local =
            await ReadWords(culture.Name, cancellationToken) ??
            await ReadWords(culture.TwoLetterISOLanguageName, cancellationToken);

        var (background, bar) = await ReadThemeColors(cancellationToken);
        return SignInPage.Create(
            new SignInPageWords
            {
                Description = Word(local, english, "REMOTE_ACCESS_SIGN_IN_DESC"),
                Password = Word(local, english, "PASSWORD"),
                Continue = Word(local, english, "CONTINUE"),
                WrongPassword = Word(local, english, "WRONG_PASSWORD"),
                ForgotPassword = Word(local, english, "REMOTE_ACCESS_FORGOT_PASSWORD")
            },
            Params.AppName,
            LogoUrl,
            background,
            bar,
            local is not null ? culture.Name : "en",
            local is not null && culture.TextInfo.IsRightToLeft,
            isWrongPassword,
            Params.PasswordResetCommand);
    }

    private async Task<JsonDocument?> ReadWords(string cultureName, CancellationToken cancellationToken)
    {
        await using var stream = Params.UiAssetProvider is not null
            ? await Params.UiAssetProvider.TryOpenReadAsync($"locales/{cultureName}.json", cancellationToken)
            : null;
        return stream is null ? null : await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken);
    }

    private static string Word(JsonDocument? local, JsonDocument english, string key)
    {
        // A word missing from both files is shown as its key.
        return ReadWord(local, key) ?? ReadWord(english, key) ?? key;
    }

    private static string? ReadWord(JsonDocument? words, string key)
    {
        // A value that is not a JSON string counts as missing.
        return words is not null &&
               words.RootElement.TryGetProperty(key, out var value) &&
               value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;
    }

    private static bool IsFingerprinted(string localPath)
    {
        return FingerprintRegex.IsMatch(Path.GetFileName(localPath));
    }

    public async Task Serve(HttpContextBase context)
    {
        var localPath = context.Request.Url.Uri.LocalPath.TrimStart('/');
        // Example: "assets/img/logo.png" is opened as "img/logo.png" from the asset provider; a
        // missing provider or file gives an empty 404.
        if (localPath.StartsWith(AssetsPrefix, StringComparison.OrdinalIgnoreCase))
        {
            await using var asset = Params.UiAssetProvider != null
                ? await Params.UiAssetProvider.TryOpenReadAsync(localPath[AssetsPrefix.Length..], context.Token)
                : null;

            if (asset is null)
            {
                context.Response.StatusCode = 404;
                await context.Response.Send(context.Token);
                return;
            }

            // Assets are always sent with no-cache, whatever their names.
            await Send(context, localPath, asset, isFingerprinted: false);
            return;
        }

        // The page is served with its placeholders filled in.
        if (localPath.Equals("index.html", StringComparison.OrdinalIgnoreCase))
        {
            await SendIndexHtml(context);
            return;
        }

        await using var file = await Params.WebRoot.TryOpenReadAsync(localPath, context.Token);
        if (file != null)
        {
            await Send(context, localPath, file, IsFingerprinted(localPath));
            return;
        }

        // A packed copy of the file, sent as gzip or unpacked.
        await using var compressed = await Params.WebRoot.TryOpenReadAsync(localPath + ".gz", context.Token);
        // Example: a missing "app.js" is looked for as "app.js.gz", and its content type still
        // comes from "app.js".
        if (compressed != null)
        {
            await SendCompressed(context, localPath, compressed, IsFingerprinted(localPath));
            return;
        }

        // Any path with no file behind it gets the page itself rather than a 404.
        await SendIndexHtml(context);
    }

    private async Task SendIndexHtml(HttpContextBase context)
    {
        // A page found missing at the start is an empty 404, not read again.
        if (_isIndexHtmlMissing)
        {
            context.Response.StatusCode = 404;
            await context.Response.Send(context.Token);
            return;
        }

        context.Response.ContentType = "text/html; charset=utf-8";
        // Filled on first use and reused after that; concurrent first requests may each read the
        // file.
        _indexHtml ??= await ReadIndexHtml(context.Token);
        await context.Response.Send(_indexHtml, context.Token);
    }

    private static async Task Send(HttpContextBase context, string name, Stream stream, bool isFingerprinted)
    {
        context.Response.ContentType = MimeTypeUtils.GetContentType(name);

        // Fingerprinted names are cached for 31536000 seconds, 365 days; others carry no-cache, so
        // the browser must check back before reuse.
        context.Response.Headers["Cache-Control"] = isFingerprinted
            ? "public, max-age=31536000, immutable"
            : "no-cache";

        // The whole file is buffered in memory before it is sent.
        var memoryStream = new MemoryStream();
        await stream.CopyToAsync(memoryStream, context.Token);
        await context.Response.Send(memoryStream.ToArray(), context.Token);
    }

    // Sent as it is to a client that accepts gzip, unpacked for any other.
    private static async Task SendCompressed(HttpContextBase context, string name, Stream gzip, bool isFingerprinted)
    {
        // Set on both branches so caches keep the gzip and plain replies apart.
        context.Response.Headers["Vary"] = "Accept-Encoding";

        if (AcceptsGzip(context.Request))
        {
            context.Response.Headers["Content-Encoding"] = "gzip";
            await Send(context, name, gzip, isFingerprinted);
            return;
        }

        await using var unpacked = new GZipStream(gzip, CompressionMode.Decompress);
        await Send(context, name, unpacked, isFingerprinted);
    }

    // Any listed gzip with a non-zero quality.
    private static bool AcceptsGzip(HttpRequestBase request)
    {
        var header = request.Headers.Get("Accept-Encoding");
        // Example: "br, gzip" and a bare "gzip" accept, since a missing quality is null rather
        // than 0, while "gzip;q=0" and "*" do not.
        return header is not null &&
               header.Split(',').Any(x =>
               {
                   if (StringWithQualityHeaderValue.TryParse(x.Trim(), out var item))
                       return item.Value.Equals("gzip", StringComparison.OrdinalIgnoreCase) && item.Quality is not 0;
                   return false;
               });
    }

    public async Task PrepareIndexHtml(CancellationToken cancellationToken)
    {
        // Once a missing page has been logged it is not looked for again, and a filled page is
        // never reread here.
        if (_indexHtml != null || _isIndexHtmlMissing)
            return;

        try
        {
            _indexHtml = await ReadIndexHtml(cancellationToken);
        }
        catch (AssetNotFoundException ex)
        {
            VhLogger.Instance.LogWarning(
                "The web host has no page to serve, only its API. Reason: {Reason}", ex.Message);
            _isIndexHtmlMissing = true;
        }
    }

    private async Task<string> ReadIndexHtml(CancellationToken cancellationToken)
    {
        await using var stream = await Params.WebRoot.OpenReadAsync("index.html", cancellationToken);
        using var reader = new StreamReader(stream);
        var html = await reader.ReadToEndAsync(cancellationToken);

        var (background, bar) = await ReadThemeColors(cancellationToken);
        // The app name and logo URL are HTML-encoded; the colours go in as they are, since they
        // are always hex strings from ReadColor or the defaults.
        return html
            .Replace("{appName}", WebUtility.HtmlEncode(Params.AppName))
            .Replace("{logoUrl}", WebUtility.HtmlEncode(LogoUrl))
            .Replace("{backgroundColor}", background)
            .Replace("{barColor}", bar);
    }

    /// <summary>
    /// Example: "/img/my logo.png" becomes "/assets/img/my%20logo.png", with each segment escaped
    /// and the slashes kept.
    /// </summary>
    private string LogoUrl => "/" + AssetsPrefix +
                              string.Join('/', Params.LogoAssetPath.TrimStart('/').Split('/')
                                  .Select(Uri.EscapeDataString));

    // The loading screen's colours, from the theme's manifest.
    // A theme that fails to state a colour simply keeps the defaults above.
    private async Task<(string Background, string Bar)> ReadThemeColors(CancellationToken cancellationToken)
    {
        try
        {
            // Example: theme "dark" reads themes/dark/manifest.json; with no provider or no such
            // file the defaults are returned.
            await using var stream = Params.UiAssetProvider is not null
                ? await Params.UiAssetProvider.TryOpenReadAsync($"themes/{Params.UiTheme}/manifest.json", cancellationToken)
                : null;
            if (stream is null)
                return (DefaultBackgroundColor, DefaultBarColor);

            using var manifest = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken);
            return (ReadColor(manifest, "windowBackground") ?? DefaultBackgroundColor,
                ReadColor(manifest, "progressBar") ?? DefaultBarColor);
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException)
        {
            // JsonException covers malformed JSON, and InvalidOperationException a manifest part
            // of the wrong kind, such as "colors" that is not an object or a colour that is not a
            // string; other exceptions still propagate.
            VhLogger.Instance.LogError(ex, "Could not read the theme's colours for the page's loading screen.");
            return (DefaultBackgroundColor, DefaultBarColor);
        }
    }

    private static string? ReadColor(JsonDocument manifest, string name)
    {
        if (!manifest.RootElement.TryGetProperty("colors", out var colors) ||
            !colors.TryGetProperty(name, out var value) ||
            !VhColor.TryParse(value.GetString(), out var color))
            return null;

        // Always eight lowercase hex digits with alpha last: R=27, G=30, B=58, A=255 becomes
        // #1b1e3aff.
        return $"#{color.R:x2}{color.G:x2}{color.B:x2}{color.A:x2}";
    }
}
