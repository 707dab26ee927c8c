/*
 * The kill switch against the WFP stand-in (stubs/wfp): who sees a block, which filters the rules
 * make, who lifts a block, and that a failed add leaves the earlier block as it was.
 */
using System.ComponentModel;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using NorbeLia.Core.Client.Devices.WindowsTun;
using NorbeLia.Core.Client.VpnServices.Abstractions;
using NorbeLia.Net.Toolkit.Net;
using Xunit;

namespace NorbeLia.KillSwitch.Tests;

public class WindowsVpnKillSwitchTest : IDisposable
{
    // Every filter of the fullest rules, in the order they are made: layer, weight, action, name.
    private static readonly string[] AllFilters =
    [
        "ALE_AUTH_CONNECT_V4 15 permit the service, out IPv4",
        "ALE_AUTH_CONNECT_V4 14 permit the tunnel, out IPv4",
        "ALE_AUTH_CONNECT_V4 13 permit loopback, out IPv4",
        "ALE_AUTH_CONNECT_V4 12 permit DHCP, out IPv4",
        "ALE_AUTH_CONNECT_V4 11 permit DNS servers, out IPv4",
        "ALE_AUTH_CONNECT_V4 10 block no DNS, out IPv4",
        "ALE_AUTH_CONNECT_V4 9 permit the split, out IPv4",
        "ALE_AUTH_CONNECT_V4 0 block the rest, out IPv4",
        "ALE_AUTH_RECV_ACCEPT_V4 15 permit the service, in IPv4",
        "ALE_AUTH_RECV_ACCEPT_V4 14 permit the tunnel, in IPv4",
        "ALE_AUTH_RECV_ACCEPT_V4 13 permit loopback, in IPv4",
        "ALE_AUTH_RECV_ACCEPT_V4 12 permit DHCP, in IPv4",
        "ALE_AUTH_RECV_ACCEPT_V4 9 permit the split, in IPv4",
        "ALE_AUTH_RECV_ACCEPT_V4 0 block the rest, in IPv4",
        "IPFORWARD_V4 14 permit into the tunnel, forwarded IPv4",
        "IPFORWARD_V4 14 permit from the tunnel, forwarded IPv4",
        "IPFORWARD_V4 9 permit the split, forwarded IPv4",
        "IPFORWARD_V4 0 block the rest, forwarded IPv4",
        "ALE_AUTH_CONNECT_V6 15 permit the service, out IPv6",
        "ALE_AUTH_CONNECT_V6 14 permit the tunnel, out IPv6",
        "ALE_AUTH_CONNECT_V6 13 permit loopback, out IPv6",
        "ALE_AUTH_CONNECT_V6 12 permit DHCP, out IPv6",
        "ALE_AUTH_CONNECT_V6 12 permit NDP, out IPv6",
        "ALE_AUTH_CONNECT_V6 11 permit DNS servers, out IPv6",
        "ALE_AUTH_CONNECT_V6 10 block no DNS, out IPv6",
        "ALE_AUTH_CONNECT_V6 9 permit the split, out IPv6",
        "ALE_AUTH_CONNECT_V6 0 block the rest, out IPv6",
        "ALE_AUTH_RECV_ACCEPT_V6 15 permit the service, in IPv6",
        "ALE_AUTH_RECV_ACCEPT_V6 14 permit the tunnel, in IPv6",
        "ALE_AUTH_RECV_ACCEPT_V6 13 permit loopback, in IPv6",
        "ALE_AUTH_RECV_ACCEPT_V6 12 permit DHCP, in IPv6",
        "ALE_AUTH_RECV_ACCEPT_V6 12 permit NDP, in IPv6",
        "ALE_AUTH_RECV_ACCEPT_V6 9 permit the split, in IPv6",
        "ALE_AUTH_RECV_ACCEPT_V6 0 block the rest, in IPv6",
        "IPFORWARD_V6 14 permit into the tunnel, forwarded IPv6",
        "IPFORWARD_V6 14 permit from the tunnel, forwarded IPv6",
        "IPFORWARD_V6 9 permit the split, forwarded IPv6",
        "IPFORWARD_V6 0 block the rest, forwarded IPv6"
    ];

    private static CancellationToken Ct => TestContext.Current.CancellationToken;

    public WindowsVpnKillSwitchTest() => Reset();
    public void Dispose() => Reset();

    [Fact]
    public async Task Block_is_seen_only_by_its_owner()
    {
        // Owner "A" blocks; ownership goes by the name passed to the constructor, not by the
        // object, since fresh instances are used below.
        await new WindowsVpnKillSwitch("A", null).Block(Rules(), Ct);

        // A new instance with the same name sees the block, so the block lives in the library's
        // state rather than in the object that made it.
        Assert.True(await new WindowsVpnKillSwitch("A", null).IsBlocking(Ct));
        Assert.False(await new WindowsVpnKillSwitch("B", null).IsBlocking(Ct));
    }

    [Theory]
    [InlineData(true, true, true, true)]
    [InlineData(false, false, false, false)]
    [InlineData(false, true, true, false)]
    [InlineData(true, false, false, true)]
    public async Task Block_makes_the_filters_of_its_rules(bool service, bool tunnel, bool dnsServers, bool passIpRanges)
    {
        // With a 1 the adapter named in Rules() is not found, so no tunnel filters are made; the
        // expected list below drops every line containing "tunnel".
        WfpStubLoseAdapter(tunnel ? 0 : 1);

        // A null service name yields no "the service" filters; the four cases cover all flags on,
        // all off and the two mixed sets.
        await new WindowsVpnKillSwitch("A", service ? "NorbeLia" : null).Block(Rules(dnsServers, passIpRanges), Ct);

        // Each flag that is off removes its lines from AllFilters, keeping order. For (false,
        // true, true, false), the 38 filters lose 4 service and 6 split filters, leaving 28.
        // "block no DNS" stays even without DNS servers.
        var expected = AllFilters.Where(x =>
            (service || !x.Contains("the service")) && (tunnel || !x.Contains("tunnel")) &&
            (dnsServers || !x.Contains("DNS servers")) && (passIpRanges || !x.Contains("the split")));
        // Assert.Equal compares the sequences in order, so both the set of filters and their
        // creation order are checked.
        Assert.Equal(expected, Filters());
    }

    [Fact]
    public async Task Block_puts_the_servers_and_ranges_in_conditions()
    {
        await new WindowsVpnKillSwitch("A", null).Block(Rules(), Ct);

        var list = List();
        // Each DNS server gets its own single-address range with remote port 53; the IPv4 server
        // sits on the IPv4 layer and ::1 on the IPv6 layer.
        Assert.Contains("DNS servers, out IPv4\n  IP_REMOTE_PORT equal 53\n  IP_REMOTE_ADDRESS range 127.0.0.53-127.0.0.53\n", list);
        Assert.Contains("DNS servers, out IPv6\n  IP_REMOTE_PORT equal 53\n  IP_REMOTE_ADDRESS range ::1-::1\n", list);
        // Forwarded traffic is matched on destination address, while the in and out layers use
        // remote address.
        Assert.Contains("the split, forwarded IPv4\n  IP_DESTINATION_ADDRESS range 192.168.0.0-192.168.255.255\n", list);
        Assert.Contains("the split, in IPv6\n  IP_REMOTE_ADDRESS range fe80::-febf:ffff:ffff:ffff:ffff:ffff:ffff:ffff\n", list);
    }

    [Theory]
    [InlineData("B", false, true)]
    [InlineData("B", true, false)]
    [InlineData("A", false, false)]
    public async Task Unblock_lifts_its_own_block_or_with_anyApp_any(string who, bool anyApp, bool stillBlocking)
    {
        // A's block is made with no service name, so it has 34 filters, without the 4 service
        // filters.
        await new WindowsVpnKillSwitch("A", null).Block(Rules(), Ct);

        // B without anyApp leaves A's block; B with anyApp, or A itself, removes it.
        await new WindowsVpnKillSwitch(who, null).Unblock(anyApp, Ct);

        Assert.Equal(stillBlocking, await new WindowsVpnKillSwitch("A", null).IsBlocking(Ct));
        // A lifted block leaves no filters at all, not just the owner mark.
        Assert.Equal(stillBlocking ? AllFilters.Length - 4 : 0, Filters().Length); // Without the service filters.
    }

    [Fact]
    public async Task A_failed_add_aborts_and_leaves_the_earlier_block()
    {
        await new WindowsVpnKillSwitch("A", null).Block(Rules(), Ct);
        // The whole listing, conditions included, is kept so that the comparison after the failure
        // checks the exact text.
        var before = List();
        // Arms a failing filter add so that B's Block throws Win32Exception before it completes.
        WfpStubFailFilterAdd(3);

        await Assert.ThrowsAsync<Win32Exception>(() =>
            new WindowsVpnKillSwitch("B", "NorbeLia").Block(Rules(dnsServers: false, passIpRanges: false), Ct));

        // Equal text means B's failed Block left A's filters as they were and added none of its
        // own.
        Assert.Equal(before, List());
        Assert.True(await new WindowsVpnKillSwitch("A", null).IsBlocking(Ct));
    }

    private static VpnKillSwitchRules Rules(bool dnsServers = true, bool passIpRanges = true)
    {
        return new VpnKillSwitchRules
        {
            AdapterName = "NorbeLia",
            DnsServers = dnsServers ? [IPAddress.Parse("127.0.0.53"), IPAddress.IPv6Loopback] : [],
            PassIpRanges = passIpRanges
                ? [
                    new IpRange(IPAddress.Parse("192.168.0.0"), IPAddress.Parse("192.168.255.255")),
                    new IpRange(IPAddress.Parse("fe80::"), IPAddress.Parse("febf:ffff:ffff:ffff:ffff:ffff:ffff:ffff"))
                ]
                : []
        };
    }

    /// <summary>
    /// Runs before and after each test, because the library's filter state is shared by all tests
    /// in the process. Passing 0 makes the adapter found again.
    /// </summary>
    private static void Reset()
    {
        WfpStubReset();
        WfpStubLoseAdapter(0);
    }

    // The stub's filter lines as "layer weight action name".
    private static string[] Filters()
    {
        // Keeps only lines starting with "filter " and strips that prefix and the display-name
        // prefix, so the lines match AllFilters exactly.
        return List().Split('\n')
            .Where(x => x.StartsWith("filter "))
            .Select(x => x["filter ".Length..].Replace("NorbeLia Kill Switch: ", ""))
            .ToArray();
    }

    private static string List()
    {
        // The first call, with no buffer, gives the size to allocate; the second fills the buffer
        // and returns the byte count that bounds the decode.
        var buffer = new byte[WfpStubList(null, 0) + 1];
        var length = WfpStubList(buffer, buffer.Length);
        return Encoding.UTF8.GetString(buffer, 0, length);
    }

    // The stand-in's test functions (stubs/wfp/wfp_stub.c).
    [DllImport("fwpuclnt")] private static extern int WfpStubList(byte[]? buffer, int size);
    [DllImport("fwpuclnt")] private static extern void WfpStubReset();
    [DllImport("fwpuclnt")] private static extern void WfpStubFailFilterAdd(int nth);
    [DllImport("iphlpapi")] private static extern void WfpStubLoseAdapter(int lost); // Each DLL name is its own copy.
}
