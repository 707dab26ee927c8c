/*
 * The app's built-in web server. One listener on 127.0.0.1 serves the app's own page, and while
 * remote access is on one more listens on each of the device's network addresses, all on one port.
 * The loopback listener and the remote ones each have their own WebHostAccess over the shared
 * WebHostFiles. Every request goes through OnPreRouting, then API paths through
 * RefuseWithoutLocalToken (the page itself is opened without the token, which its URL carries in
 * the fragment for the page's script); then the API routes, and all else goes to WebHostFiles.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using NorbeLia.AppLogic.Api.WebHost.Controllers;
using NorbeLia.AppLogic.Api.WebHost.Controllers.RemoteAccess;
using NorbeLia.AppLogic.Api.WebHost.Controllers.Starlink;
using NorbeLia.AppLogic.Api.WebHost.Helpers;
using NorbeLia.AppLogic.App.WebHosting;
using NorbeLia.Net.Toolkit.Extensions;
using WatsonWebserver;
using WatsonWebserver.Core;

namespace NorbeLia.AppLogic.Api.WebHost;

internal class WebHost : IDisposable
{
    private readonly WebHostCreateParams _params;
    private readonly WebHostFiles _files;
    private readonly WebHostAccess _localAccess;
    // Kept across stops, so a pairing code already shown stays valid when remote access comes back.
    private readonly WebHostAccess _remoteAccess;
    private readonly ControllerBase[] _controllers;
    private readonly Lock _lock = new();
    private Webserver? _local;
    private Webserver[] _remotes = [];

    public WebHost(WebHostCreateParams createParams)
    {
        _params = createParams;
        _files = new WebHostFiles(createParams);
        _localAccess = new WebHostAccess(createParams, isRemote: false, _files);
        _remoteAccess = new WebHostAccess(createParams, isRemote: true, _files);
        _controllers = createParams.Password is null
            ? [new StarlinkController(createParams.Api.Starlink)]
            : [new StarlinkController(createParams.Api.Starlink), new RemoteAccessController(createParams.Password)];
    }

    public Uri? LocalUrl { get; private set; }
    public IReadOnlyList<Uri> RemoteUrls { get; private set; } = [];
    public bool IsRemoteActive => _remotes.Length > 0;
    public IReadOnlyList<IPAddress> ConnectedDevices => IsRemoteActive ? _remoteAccess.ConnectedDevices : [];

    public async Task Start(CancellationToken cancellationToken)
    {
        await _files.PrepareIndexHtml(cancellationToken).Vhc();
        var port = _params.LocalPort != 0 ? _params.LocalPort : GetFreePort(IPAddress.Loopback);
        _local = StartServer(IPAddress.Loopback, port, _localAccess);
        _localAccess.BindToken();
        LocalUrl = _localAccess.BuildUrl(IPAddress.Loopback, port);
    }

    public void StartRemote()
    {
        lock (_lock)
        {
            if (IsRemoteActive)
                return;

            var addresses = GetNetworkAddresses();
            if (addresses.Length == 0)
                throw new InvalidOperationException("This device has no network address for remote access.");

            // A port free on every address at once, unless one was given.
            var port = _params.RemotePort != 0 ? _params.RemotePort : GetFreePort(IPAddress.Any);
            _remoteAccess.BindToken();
            var servers = new List<Webserver>();
            try
            {
                foreach (var address in addresses)
                    servers.Add(StartServer(address, port, _remoteAccess));
            }
            catch
            {
                servers.ForEach(x => x.Dispose());
                throw;
            }

            _remotes = [.. servers];
            RemoteUrls = [.. addresses.Select(x => _remoteAccess.BuildUrl(x, port))];
        }
    }

    public void StopRemote()
    {
        lock (_lock)
        {
            foreach (var server in _remotes)
                server.Dispose();
            _remotes = [];
            RemoteUrls = [];
        }
    }

    private Webserver StartServer(IPAddress address, int port, WebHostAccess access)
    {
        var boundHost = address.ToString();
        var server = new Webserver(new WebserverSettings(boundHost, port), _files.Serve);
        server.Routes.PreRouting = async ctx =>
        {
            if (await access.OnPreRouting(ctx, boundHost).Vhc())
                return;

            if (ctx.Request.Url.RawWithoutQuery.StartsWith("/api/", StringComparison.OrdinalIgnoreCase))
                await access.RefuseWithoutLocalToken(ctx).Vhc();
        };

        var mapper = new WatsonRouteMapper(server);
        foreach (var controller in _controllers)
            controller.AddRoutes(mapper);

        server.Start();
        return server;
    }

    // The device's own addresses on its networks: no loopback, and no IPv6 link-local, which a
    // URL cannot carry without its interface.
    private static IPAddress[] GetNetworkAddresses()
    {
        return NetworkInterface.GetAllNetworkInterfaces()
            .Where(x => x.OperationalStatus is OperationalStatus.Up or OperationalStatus.Unknown &&
                        x.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .SelectMany(x => x.GetIPProperties().UnicastAddresses.Select(y => y.Address))
            .Where(x => !IPAddress.IsLoopback(x) &&
                        (x.AddressFamily == AddressFamily.InterNetwork ||
                         x.AddressFamily == AddressFamily.InterNetworkV6 && !x.IsIPv6LinkLocal))
            .Distinct()
            .ToArray();
    }

    private static int GetFreePort(IPAddress address)
    {
        using var listener = new TcpListener(address, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    public void Dispose()
    {
        StopRemote();
        _local?.Dispose();
        _local = null;
        LocalUrl = null;
    }
}
