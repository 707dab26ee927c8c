/*
 * How the local page's URL carries the app's token: in the fragment, which the browser never
 * sends, so the page's script reads it and sends it back as a bearer header.
 */
namespace NorbeLia.AppLogic.App.WebHosting;

public static class LocalApiToken
{
    public const string Name = "token";

    // Example: "ab12" gives "#token=ab12".
    public static string Fragment(string token) => $"#{Name}={Uri.EscapeDataString(token)}";
}
