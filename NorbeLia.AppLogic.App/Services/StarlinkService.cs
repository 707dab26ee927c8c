/*
 * The in-process IStarlinkApi: each profile's Starlink settings, kept with the profile, and probes
 * of the routers and the relay they name. A probe is a TCP connect with a short timeout.
 */
using System.Net.Sockets;
using NorbeLia.AppLogic.Api.Starlink;
using NorbeLia.Net.Toolkit.Extensions;

namespace NorbeLia.AppLogic.App.Services;

/// <summary>
/// Settings are read and written under the app's lock and always copied in and out. Probes run
/// outside the lock.
/// </summary>
internal class StarlinkService(NorbeLiaApp app) : IStarlinkApi
{
    /// <summary>
    /// Each probe has its own timeout. FindRouters runs its probes together, so it waits about as
    /// long as its slowest probe, not their sum.
    /// </summary>
    private static readonly TimeSpan ProbeTimeout = TimeSpan.FromSeconds(2);

    public Task<StarlinkSettings> GetSettings(Guid vpnProfileId, CancellationToken cancellationToken)
    {
        // Get throws KeyNotFoundException for an unknown id. The clone keeps the caller from
        // changing the stored settings.
        lock (app.Lock)
            return Task.FromResult(JsonFile.Clone(app.Profiles.Get(vpnProfileId).Starlink));
    }

    public Task<StarlinkSettings> UpdateSettings(Guid vpnProfileId, StarlinkSettings settings,
        CancellationToken cancellationToken)
    {
        lock (app.Lock)
        {
            var profile = app.Profiles.Get(vpnProfileId);
            // The given settings are cloned on the way in and on the way out. Save writes every
            // profile to the file.
            profile.Starlink = JsonFile.Clone(settings);
            app.Profiles.Save();
            return Task.FromResult(JsonFile.Clone(profile.Starlink));
        }
    }

    public async Task<string[]> FindRouters(Guid vpnProfileId, CancellationToken cancellationToken)
    {
        var settings = await GetSettings(vpnProfileId, cancellationToken).Vhc();
        // WhenAll keeps the order of its input, so answers[i] belongs to RouterAddresses[i].
        var answers = await Task.WhenAll(settings.RouterAddresses.Select(x => Probe(x, cancellationToken))).Vhc();
        // For example, ["a:1", "b:2"] with answers [false, true] gives ["b:2"].
        return settings.RouterAddresses.Where((_, i) => answers[i]).ToArray();
    }

    public async Task<bool> IsRelayReachable(Guid vpnProfileId, CancellationToken cancellationToken)
    {
        var settings = await GetSettings(vpnProfileId, cancellationToken).Vhc();
        // A profile with no relay answers false without probing.
        return settings.RelayEndPoint != null && await Probe(settings.RelayEndPoint, cancellationToken).Vhc();
    }

    // Whether host:port takes a TCP connection within the timeout.
    private static async Task<bool> Probe(string endPoint, CancellationToken cancellationToken)
    {
        if (!Uri.TryCreate("tcp://" + endPoint, UriKind.Absolute, out var uri) || uri.Port <= 0)
            return false;

        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // The linked token ends the connect when either the caller cancels or ProbeTimeout passes.
        timeoutCts.CancelAfter(ProbeTimeout);
        using var client = new TcpClient();
        try
        {
            await client.ConnectAsync(uri.DnsSafeHost, uri.Port, timeoutCts.Token).Vhc();
            return true;
        }
        catch (Exception ex) when (ex is SocketException ||
                                   (ex is OperationCanceledException && !cancellationToken.IsCancellationRequested))
        {
            // A refused or unreachable connection and the timeout both give false. Cancellation by
            // the caller, and any other exception, propagate.
            return false;
        }
    }
}
