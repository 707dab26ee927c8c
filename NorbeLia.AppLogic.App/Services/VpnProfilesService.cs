/*
 * The in-process IVpnProfilesApi: profiles made from access keys, and their premium access code.
 */
using NorbeLia.AppLogic.Api.VpnProfiles;

namespace NorbeLia.AppLogic.App.Services;

internal class VpnProfilesService(NorbeLiaApp app) : IVpnProfilesApi
{
    public Task<VpnProfileInfo> ImportAccessKey(string accessKey, CancellationToken cancellationToken) =>
        Task.FromResult(app.ImportAccessKey(accessKey));

    public Task<string?> GetAccessCode(Guid vpnProfileId, CancellationToken cancellationToken)
    {
        lock (app.Lock)
            return Task.FromResult(app.Profiles.Get(vpnProfileId).AccessCode);
    }

    // A patch whose value is null clears the code; a blank code is refused.
    public Task<VpnProfileInfo> Update(Guid vpnProfileId, VpnProfileUpdateParams updateParams,
        CancellationToken cancellationToken)
    {
        lock (app.Lock)
        {
            var profile = app.Profiles.Get(vpnProfileId);
            if (updateParams.AccessCode != null)
            {
                var accessCode = updateParams.AccessCode.Value;
                if (accessCode != null && string.IsNullOrWhiteSpace(accessCode))
                    throw new ArgumentException("The access code is blank.", nameof(updateParams));

                profile.AccessCode = accessCode;
                app.Profiles.Save();
            }

            return Task.FromResult(profile.ToInfo());
        }
    }
}
