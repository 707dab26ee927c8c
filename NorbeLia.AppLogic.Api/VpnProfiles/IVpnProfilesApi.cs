using NorbeLia.Net.Toolkit.Utils;

namespace NorbeLia.AppLogic.Api.VpnProfiles;

public interface IVpnProfilesApi
{
    Task<VpnProfileInfo> ImportAccessKey(string accessKey, CancellationToken cancellationToken);
    Task<string?> GetAccessCode(Guid vpnProfileId, CancellationToken cancellationToken);
    Task<VpnProfileInfo> Update(Guid vpnProfileId, VpnProfileUpdateParams updateParams, CancellationToken cancellationToken);
}

public class VpnProfileInfo
{
    public required Guid VpnProfileId { get; init; }
    public required string Name { get; init; }
}

public class VpnProfileUpdateParams
{
    // Null leaves the code as it is; a patch whose value is null clears it.
    public Patch<string?>? AccessCode { get; init; }
}
