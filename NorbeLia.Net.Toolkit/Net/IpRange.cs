/*
 * An inclusive range of IP addresses of one family.
 */
using System.Net;
using System.Net.Sockets;

namespace NorbeLia.Net.Toolkit.Net;

public record IpRange
{
    public IpRange(IPAddress firstIpAddress, IPAddress lastIpAddress)
    {
        if (firstIpAddress.AddressFamily != lastIpAddress.AddressFamily)
            throw new ArgumentException("Both ends of a range must be of the same address family.");

        FirstIpAddress = firstIpAddress;
        LastIpAddress = lastIpAddress;
    }

    public IpRange(IPAddress ipAddress) : this(ipAddress, ipAddress)
    {
    }

    public IPAddress FirstIpAddress { get; }
    public IPAddress LastIpAddress { get; }
    public AddressFamily AddressFamily => FirstIpAddress.AddressFamily;
}
