/*
 * A block of all traffic outside the VPN tunnel, set and lifted per owner.
 */
namespace NorbeLia.Core.Client.VpnServices.Abstractions;

public interface IVpnKillSwitch
{
    // True when this owner's block is up.
    Task<bool> IsBlocking(CancellationToken cancellationToken);
    Task Block(VpnKillSwitchRules rules, CancellationToken cancellationToken);
    // anyApp lifts a block whoever set it; otherwise only this owner's.
    Task Unblock(bool anyApp, CancellationToken cancellationToken);
}
