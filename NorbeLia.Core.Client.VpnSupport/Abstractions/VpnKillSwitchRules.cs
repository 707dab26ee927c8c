/*
 * What a kill switch lets through: the tunnel adapter, the ranges that bypass it, and the only
 * DNS servers outside it.
 */
using System.Net;
using NorbeLia.Net.Toolkit.Net;

namespace NorbeLia.Core.Client.VpnServices.Abstractions;

public class VpnKillSwitchRules
{
    public required string AdapterName { get; init; }
    public IReadOnlyList<IpRange> PassIpRanges { get; init; } = [];
    public IReadOnlyList<IPAddress> DnsServers { get; init; } = [];
}
