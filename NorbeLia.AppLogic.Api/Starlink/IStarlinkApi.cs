namespace NorbeLia.AppLogic.Api.Starlink;

public interface IStarlinkApi
{
    Task<StarlinkSettings> GetSettings(Guid vpnProfileId, CancellationToken cancellationToken);
    Task<StarlinkSettings> UpdateSettings(Guid vpnProfileId, StarlinkSettings settings, CancellationToken cancellationToken);
    // The router addresses, of those the settings name, that answered.
    Task<string[]> FindRouters(Guid vpnProfileId, CancellationToken cancellationToken);
    Task<bool> IsRelayReachable(Guid vpnProfileId, CancellationToken cancellationToken);
}

public class StarlinkSettings
{
    public bool IsEnabled { get; set; }
    // host:port end points to probe for a router.
    public string[] RouterAddresses { get; set; } = [];
    // host:port of the relay.
    public string? RelayEndPoint { get; set; }
}
