/*
 * The VPN profiles, kept in storage as vpn-profiles.json. A profile is made from an access key and
 * holds the premium access code and the Starlink settings that go with it. Callers hold the app's
 * lock around every use.
 */
using NorbeLia.AppLogic.Api.Starlink;
using NorbeLia.AppLogic.Api.VpnProfiles;

namespace NorbeLia.AppLogic.App;

internal class VpnProfile
{
    public required Guid VpnProfileId { get; init; }
    public required string Name { get; init; }
    public required string AccessKey { get; init; }
    // host:port of the VPN server.
    public required string ServerEndPoint { get; init; }
    public string? AccessCode { get; set; }
    public StarlinkSettings Starlink { get; set; } = new();

    public VpnProfileInfo ToInfo() => new() { VpnProfileId = VpnProfileId, Name = Name };
}

internal class VpnProfileStore(string filePath)
{
    private const int DefaultPort = 443;
    private readonly List<VpnProfile> _profiles = JsonFile.Read<List<VpnProfile>>(filePath) ?? [];

    public bool IsEmpty => _profiles.Count == 0;

    public VpnProfile? Find(Guid? vpnProfileId) => _profiles.FirstOrDefault(x => x.VpnProfileId == vpnProfileId);

    public VpnProfile Get(Guid vpnProfileId) =>
        Find(vpnProfileId) ?? throw new KeyNotFoundException($"There is no VPN profile with the id {vpnProfileId}.");

    // An access key is a URI naming the VPN server and the profile: norbelia://HOST[:PORT][#NAME]
    // (port 443 when none is given, the host as the name when none is given). A key imported again
    // gives its existing profile.
    public VpnProfile Import(string accessKey)
    {
        accessKey = accessKey.Trim();
        var existing = _profiles.FirstOrDefault(x => x.AccessKey == accessKey);
        if (existing != null)
            return existing;

        if (!Uri.TryCreate(accessKey, UriKind.Absolute, out var uri) || uri.Scheme != "norbelia" || uri.Host == "")
            throw new ArgumentException("That is not an access key: it looks like norbelia://HOST:PORT#NAME.", nameof(accessKey));

        var name = Uri.UnescapeDataString(uri.Fragment.TrimStart('#'));
        var profile = new VpnProfile
        {
            VpnProfileId = Guid.NewGuid(),
            Name = name == "" ? uri.Host : name,
            AccessKey = accessKey,
            ServerEndPoint = $"{uri.Host}:{(uri.Port > 0 ? uri.Port : DefaultPort)}"
        };
        _profiles.Add(profile);
        Save();
        return profile;
    }

    public void Save() => JsonFile.Write(filePath, _profiles);
}
