/*
 * Writes an English and a French locale file into a fresh temp folder, then checks that
 * DesktopStrings takes words from the culture's language file, falls back to English and then to
 * the key, and raises PropertyChanged only when the culture really changes.
 */
using System.ComponentModel;
using System.Globalization;
using NorbeLia.AppHosting.Desktop.Abstractions;
using NorbeLia.AppLogic.Api.App;
using NorbeLia.Net.Toolkit.Assets;

namespace NorbeLia.AppHosting.Avalonia.Tests;

public sealed class DesktopStringsTest : IDisposable
{
    /// <summary>
    /// xUnit builds one instance per test case, so each theory row gets its own folder, which
    /// Dispose deletes.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("norbelia-strings-").FullName;

    public DesktopStringsTest()
    {
        Directory.CreateDirectory(Path.Combine(_folder, "locales"));
        File.WriteAllText(Path.Combine(_folder, "locales", "en.json"),
            """{ "OPEN": "Open", "CLOSE": "Close", "CONNECTION_STATE_CONNECTED": "Connected" }""");
        // French has only OPEN, so CLOSE and CONNECTION_STATE_CONNECTED must come from en.json.
        File.WriteAllText(Path.Combine(_folder, "locales", "fr.json"), """{ "OPEN": "Ouvrir" }""");
    }

    [Theory]
    [InlineData("fr-CA", "Ouvrir")] // the language's file, English for what it lacks
    [InlineData("de", "Open")]      // no file: English
    public async Task Words_fall_back_to_English(string culture, string open)
    {
        // For fr-CA the expected Ouvrir shows the region is dropped to find fr.json.
        var strings = new DesktopStrings(new FolderAssetProvider(_folder));
        var changes = new List<PropertyChangedEventArgs>();
        strings.PropertyChanged += (_, e) => changes.Add(e);

        await strings.SetCultureAsync(new CultureInfo(culture), CancellationToken.None);
        // The first call raises one change; this second call with the same culture must raise
        // none.
        await strings.SetCultureAsync(new CultureInfo(culture), CancellationToken.None);

        Assert.Equal(open, strings.Open);
        Assert.Equal("Close", strings.Close);
        Assert.Equal("Connected", strings.ConnectionStateText(AppConnectionState.Connected));
        Assert.Equal("DISCONNECT", strings.Disconnect); // in no file: the key
        Assert.Single(changes); // the same language again changes nothing
    }

    public void Dispose()
    {
        Directory.Delete(_folder, recursive: true);
    }
}
