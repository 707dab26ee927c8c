/*
 * What the app is started with: where it keeps its data, its name and version, its built-in access
 * key, where it reads update and account data, and the settings of its built-in web server.
 */
using NorbeLia.Net.Toolkit.Assets;

namespace NorbeLia.AppLogic.App;

public class NorbeLiaAppOptions
{
    public required string StoragePath { get; init; }
    public string AppName { get; init; } = "NorbeLia";
    // Null takes the entry assembly's version.
    public string? AppVersion { get; init; }
    // Gives the first VPN profile when the storage has none.
    public string? BuiltInAccessKey { get; init; }
    // The publish info JSON that offers updates; null checks for none.
    public Uri? UpdateInfoUrl { get; init; }
    // The sign-in service's accounts file; null leaves signing in unavailable.
    public string? AccountsFilePath { get; init; }

    // The web server.
    public IAssetProvider? UiAssetProvider { get; init; }
    public IAssetProvider? WebRoot { get; init; }
    public string UiTheme { get; init; } = "dark";
    public string LogoAssetPath { get; init; } = "img/logo.png";
    public bool IsRemoteAccessKept { get; init; }
    // 0 takes any free port.
    public int LocalWebPort { get; init; }
    public int RemoteWebPort { get; init; }
    public string? PasswordResetCommand { get; init; }
}
