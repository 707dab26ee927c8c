/*
 * Checks that the per-profile settings change only the profile they are saved for, and that router
 * discovery reports only addresses where something listens. A loopback TcpListener on a
 * system-chosen port acts as both the router and the relay. The second address uses a port from
 * TestStorage.FreePort, whose listener has already been stopped.
 */
using System.Net;
using System.Net.Sockets;
using NorbeLia.AppLogic.Api.Starlink;

namespace NorbeLia.AppLogic.App.Tests;

public class StarlinkTests
{
    private static CancellationToken Ct => TestContext.Current.CancellationToken;

    [Fact]
    public async Task Settings_are_kept_per_profile_and_a_listening_router_is_found()
    {
        await using var storage = new TestStorage();
        var app = await storage.Start();
        var home = (await app.Api.App.GetState(Ct)).VpnProfile!.VpnProfileId;
        var work = (await app.Api.VpnProfiles.ImportAccessKey("norbelia://127.0.0.1:5443#Work", Ct)).VpnProfileId;
        // Port 0 lets the OS choose a free port. The finally block stops the listener even when an
        // assertion fails.
        var router = new TcpListener(IPAddress.Loopback, 0);
        router.Start();
        try
        {
            var routerAddress = $"127.0.0.1:{((IPEndPoint)router.LocalEndpoint).Port}";
            var settings = new StarlinkSettings
            {
                IsEnabled = true,
                RouterAddresses = [routerAddress, $"127.0.0.1:{TestStorage.FreePort()}"],
                RelayEndPoint = routerAddress
            };
            Assert.Equal(settings.RouterAddresses, (await app.Api.Starlink.UpdateSettings(home, settings, Ct)).RouterAddresses);
            // The work profile was imported after the update, and it must still have its disabled
            // defaults.
            Assert.False((await app.Api.Starlink.GetSettings(work, Ct)).IsEnabled);

            Assert.Equal([routerAddress], await app.Api.Starlink.FindRouters(home, Ct));
            Assert.True(await app.Api.Starlink.IsRelayReachable(home, Ct));
            // The work profile never received a relay, so it is unreachable even though the
            // listener is up.
            Assert.False(await app.Api.Starlink.IsRelayReachable(work, Ct));
        }
        finally
        {
            router.Stop();
        }
    }
}
