/*
 * Reads the current user's Internet Settings registry values and hands them to a pure overload
 * that makes the decision, so the rule can be checked without the registry.
 */
using System.Runtime.Versioning;
using Microsoft.Win32;

namespace NorbeLia.AppHosting.Avalonia.Desktop;

internal static class WindowsSystemProxy
{
    private const string InternetSettingsKey = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings";

    [SupportedOSPlatform("windows")]
    public static bool IsSet()
    {
        using var key = Registry.CurrentUser.OpenSubKey(InternetSettingsKey);
        if (key is null)
            return false;

        // Values of another registry type become null through `as`, so they count as unset.
        return IsSet(
            key.GetValue("ProxyEnable") as int?,
            key.GetValue("ProxyServer") as string,
            key.GetValue("AutoConfigURL") as string);
    }

    internal static bool IsSet(int? proxyEnable, string? proxyServer, string? autoConfigUrl)
    {
        // `&&` binds before `||`, so a script address alone is enough, and a null `proxyEnable`
        // compares false. For example, (0, "host:8080", null) gives false, while (null, null, "x")
        // gives true.
        return proxyEnable > 0 && !string.IsNullOrWhiteSpace(proxyServer) ||
               !string.IsNullOrWhiteSpace(autoConfigUrl);
    }
}
