/*
 * What the web host is built from: the app's API, the web root and the UI's asset store, the theme
 * and logo the pages show, the ports, and for a headless service the remote-access password.
 */
using NorbeLia.AppLogic.Api;
using NorbeLia.Net.Toolkit.Assets;

namespace NorbeLia.AppLogic.App.WebHosting;

public class WebHostCreateParams
{
    public required NorbeLiaApi Api { get; init; }
    public required string AppName { get; init; }
    public required IAssetProvider WebRoot { get; init; }
    public IAssetProvider? UiAssetProvider { get; init; }
    public string UiTheme { get; init; } = "dark";
    public string LogoAssetPath { get; init; } = "img/logo.png";
    // False opens every listener to anyone; the app always asks for a token.
    public bool IsTokenRequired { get; init; } = true;
    // Set where remote access stays on behind a password; null pairs remote callers by code.
    public RemoteAccessPassword? Password { get; init; }
    // Shown on the sign-in page under "forgot password"; null shows none.
    public string? PasswordResetCommand { get; init; }
    // 0 takes any free port.
    public int LocalPort { get; init; }
    public int RemotePort { get; init; }
}
