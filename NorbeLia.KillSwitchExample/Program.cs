/*
 * The kill switch in one run: owner "A" blocks, owner "B" tries to lift it without and then with
 * anyApp. On Linux it runs on the WFP stand-in; WFP_STUB_DUMP=1 lists the filters it holds.
 */
using System.Net;
using NorbeLia.Core.Client.Devices.WindowsTun;
using NorbeLia.Core.Client.VpnServices.Abstractions;
using NorbeLia.Net.Toolkit.Net;

var ownerA = new WindowsVpnKillSwitch("A", serviceName: "NorbeLia");
var ownerB = new WindowsVpnKillSwitch("B", serviceName: null);

await ownerA.Block(new VpnKillSwitchRules
{
    AdapterName = "NorbeLia",
    DnsServers = [IPAddress.Parse("127.0.0.53"), IPAddress.IPv6Loopback],
    PassIpRanges =
    [
        new IpRange(IPAddress.Parse("192.168.0.0"), IPAddress.Parse("192.168.255.255")),
        new IpRange(IPAddress.Parse("fe80::"), IPAddress.Parse("febf:ffff:ffff:ffff:ffff:ffff:ffff:ffff"))
    ]
}, CancellationToken.None);
Console.WriteLine($"A blocked. A IsBlocking: {await ownerA.IsBlocking(CancellationToken.None)}");

await ownerB.Unblock(anyApp: false, CancellationToken.None);
Console.WriteLine($"B Unblock(anyApp: false). A IsBlocking: {await ownerA.IsBlocking(CancellationToken.None)}");

await ownerB.Unblock(anyApp: true, CancellationToken.None);
Console.WriteLine($"B Unblock(anyApp: true). A IsBlocking: {await ownerA.IsBlocking(CancellationToken.None)}");
