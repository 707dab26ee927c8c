/*
 * Reads the tray and dialog text from the UI's locales/<culture>.json in an asset store, with
 * English behind it: a word the culture's file lacks, or a culture with no file, comes from
 * locales/en.json. Each file is one object of KEY: "word". Changing to another language raises
 * PropertyChanged for every property.
 */
using System.ComponentModel;
using System.Globalization;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using NorbeLia.AppLogic.Api.App;
using NorbeLia.Net.Toolkit.Assets;
using NorbeLia.Net.Toolkit.Extensions;
using NorbeLia.Net.Toolkit.Logging;

namespace NorbeLia.AppHosting.Desktop.Abstractions;

public class DesktopStrings(IAssetProvider assets) : IDesktopStrings
{
    private const string English = "en";
    private IReadOnlyDictionary<string, string> _words = new Dictionary<string, string>();
    private IReadOnlyDictionary<string, string> _english = new Dictionary<string, string>();
    private string? _cultureName;

    public event PropertyChangedEventHandler? PropertyChanged;

    public string Open => Get("OPEN");
    public string Connect => Get("CONNECT");
    public string Disconnect => Get("DISCONNECT");
    public string ExitAndDisconnect => Get("EXIT_AND_DISCONNECT");
    public string KillSwitchBlockingMessage => Get("KILL_SWITCH_BLOCKING");
    public string AdministratorsOnly => Get("ADMINISTRATORS_ONLY");
    public string Close => Get("CLOSE");
    public bool IsRightToLeft { get; private set; }

    public string ConnectionStateText(AppConnectionState connectionState)
    {
        // for example "CONNECTION_STATE_CONNECTED"
        return Get($"CONNECTION_STATE_{connectionState.ToString().ToUpperInvariant()}");
    }

    public async Task SetCultureAsync(CultureInfo culture, CancellationToken cancellationToken)
    {
        if (culture.Name == _cultureName)
            return;

        if (_cultureName == null)
            _english = await Read(English, cancellationToken).Vhc();

        // "fr-CA" falls back to "fr" before English
        var words = await Read(culture.Name, cancellationToken).Vhc();
        if (words.Count == 0 && culture.Name != culture.TwoLetterISOLanguageName)
            words = await Read(culture.TwoLetterISOLanguageName, cancellationToken).Vhc();

        _words = words;
        _cultureName = culture.Name;
        IsRightToLeft = culture.TextInfo.IsRightToLeft;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null));
    }

    // The culture's word, else the English one, else the key itself.
    private string Get(string key)
    {
        return _words.TryGetValue(key, out var word) || _english.TryGetValue(key, out word) ? word : key;
    }

    // A missing or unreadable file gives no words, so English shows instead.
    private async Task<IReadOnlyDictionary<string, string>> Read(string cultureName, CancellationToken cancellationToken)
    {
        var words = new Dictionary<string, string>();
        if (string.IsNullOrEmpty(cultureName))
            return words;

        try
        {
            await using var stream = await assets.TryOpenReadAsync($"locales/{cultureName}.json", cancellationToken).Vhc();
            if (stream == null)
                return words;

            using var document = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken).Vhc();
            foreach (var property in document.RootElement.EnumerateObject())
                if (property.Value.ValueKind == JsonValueKind.String)
                    words[property.Name] = property.Value.GetString()!;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            VhLogger.Instance.LogError(ex, "Could not read the UI's words for {Culture}.", cultureName);
        }

        return words;
    }
}
