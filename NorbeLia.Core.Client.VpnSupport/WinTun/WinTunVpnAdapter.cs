/*
 * The WinTun adapter's naming: an adapter's interface GUID is derived from its name.
 */
using System.Security.Cryptography;
using System.Text;

namespace NorbeLia.Net.VpnAdapters.WinTun;

public static class WinTunVpnAdapter
{
    // The MD5 of the name, so one name always gives one GUID and two names two GUIDs.
    public static Guid BuildGuidFromName(string adapterName)
    {
        return new Guid(MD5.HashData(Encoding.UTF8.GetBytes(adapterName)));
    }
}
