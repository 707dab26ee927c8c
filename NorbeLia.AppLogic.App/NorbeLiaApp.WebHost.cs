/*
 * The app's part of the built-in web server: starts it with the app (when there is a web root to
 * serve), gives its local page URL, and turns remote access on and off. A headless service
 * (IsRemoteAccessKept) keeps remote access on for as long as it runs, behind the password kept in
 * its storage; elsewhere remote access pairs by code and is on only while asked for.
 */
using Microsoft.Extensions.Logging;
using NorbeLia.AppLogic.Api.App;
using NorbeLia.AppLogic.Api.WebHost;
using NorbeLia.AppLogic.App.WebHosting;
using NorbeLia.Net.Toolkit.Extensions;
using NorbeLia.Net.Toolkit.Logging;

namespace NorbeLia.AppLogic.App;

public sealed partial class NorbeLiaApp
{
    private WebHost? _webHost;

    // The local page URL with its token; null while the web server is off.
    public Uri? WebUrl => _webHost?.LocalUrl;

    internal async Task StartWebHost(CancellationToken cancellationToken)
    {
        if (Options.WebRoot is null)
            return;

        var webHost = new WebHost(new WebHostCreateParams
        {
            Api = Api,
            AppName = Options.AppName,
            WebRoot = Options.WebRoot,
            UiAssetProvider = Options.UiAssetProvider,
            UiTheme = Options.UiTheme,
            LogoAssetPath = Options.LogoAssetPath,
            Password = Options.IsRemoteAccessKept ? new RemoteAccessPassword(Options.StoragePath) : null,
            PasswordResetCommand = Options.PasswordResetCommand,
            LocalPort = Options.LocalWebPort,
            RemotePort = Options.RemoteWebPort
        });

        try
        {
            await webHost.Start(cancellationToken).Vhc();
            if (Options.IsRemoteAccessKept)
                StartKeptRemoteAccess(webHost);
        }
        catch
        {
            webHost.Dispose();
            throw;
        }

        _webHost = webHost;
    }

    // A device with no network address yet still runs; `remote-access on` tries again.
    private static void StartKeptRemoteAccess(WebHost webHost)
    {
        try
        {
            webHost.StartRemote();
        }
        catch (InvalidOperationException ex)
        {
            VhLogger.Instance.LogWarning("Remote access could not start: {Message}", ex.Message);
        }
    }

    internal Task StopWebHost()
    {
        _webHost?.Dispose();
        _webHost = null;
        return Task.CompletedTask;
    }

    internal Task<RemoteAccessState> StartRemoteAccess(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var webHost = _webHost ?? throw new InvalidOperationException("The app's web server is off, so remote access cannot start.");
        webHost.StartRemote();
        return GetRemoteAccess(cancellationToken);
    }

    // Remote access that is kept on stays on.
    internal Task StopRemoteAccess(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (!Options.IsRemoteAccessKept)
            _webHost?.StopRemote();
        return Task.CompletedTask;
    }

    internal Task<RemoteAccessState> GetRemoteAccess(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var webHost = _webHost;
        return Task.FromResult(new RemoteAccessState
        {
            IsActive = webHost?.IsRemoteActive == true,
            IsAlwaysOn = Options.IsRemoteAccessKept,
            Urls = webHost?.RemoteUrls ?? [],
            ConnectedDevices = webHost?.ConnectedDevices.Select(x => x.ToString()).ToArray() ?? []
        });
    }
}
