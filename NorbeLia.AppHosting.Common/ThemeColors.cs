/*
 * Loads a theme's manifest.json from an asset provider and turns its three colour strings into
 * nullable VhColor values for the native window chrome. LoadAsync is the forgiving entry point:
 * with no provider, or on any failure other than cancellation, it returns a ThemeColors whose
 * colours are all null. ReadAsync does the actual work and throws on failure. TryReadManifest
 * deserializes through the source-generated ThemeJsonContext, and ParseColor handles each colour
 * string on its own.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using NorbeLia.Net.Toolkit.Assets;
using NorbeLia.Net.Toolkit.Graphics;
using NorbeLia.Net.Toolkit.Logging;

namespace NorbeLia.AppHosting.Common;

public class ThemeColors
{
    public VhColor? WindowBackgroundColor { get; init; }
    public VhColor? NavigationBarColor { get; init; }
    public VhColor? ProgressBarColor { get; init; }

    public static async Task<ThemeColors> LoadAsync(IAssetProvider? assets, string theme,
        CancellationToken cancellationToken)
    {
        // With no provider there is nothing to read, so the result matches the failure fallback:
        // all three colours are null.
        if (assets is null)
            return new ThemeColors();

        try {
            return await ReadAsync(assets, theme, cancellationToken).ConfigureAwait(false);
        }
        // Cancellation always reaches the caller; it is never turned into default colours.
        catch (OperationCanceledException) {
            throw;
        }
        catch (Exception ex) {
            VhLogger.Instance.LogError(ex, "Could not read the theme's colours from the UI's store.");
            return new ThemeColors();
        }
    }

    // Reads the colours without the fallback above; failures are thrown to the caller.
    internal static async Task<ThemeColors> ReadAsync(IAssetProvider assets, string theme,
        CancellationToken cancellationToken)
    {
        // The theme name is inserted unchanged, so theme "dark" leads to the path
        // "themes/dark/manifest.json".
        var folder = $"themes/{theme}";
        // A null result here means only that the file is absent; a file that is present but
        // malformed throws from inside TryReadManifest instead.
        var manifest = await TryReadManifest(assets, folder, cancellationToken).ConfigureAwait(false)
                       ?? throw new InvalidOperationException(
                           $"The UI's store has no '{theme}' theme: there is no '{folder}/manifest.json' in it.");

        var colors = manifest.Colors;
        if (colors is null)
        {
            VhLogger.Instance.LogWarning("The theme's manifest names no colours; the native chrome keeps its defaults.");
            return new ThemeColors();
        }

        // Each colour is parsed separately, so one unparseable value leaves only that property
        // null while the others still apply.
        return new ThemeColors {
            WindowBackgroundColor = ParseColor(colors.WindowBackground),
            NavigationBarColor = ParseColor(colors.NavigationBar),
            ProgressBarColor = ParseColor(colors.ProgressBar)
        };
    }

    // Each call parses the manifest that is present in the store.
    private static async Task<ThemeManifest?> TryReadManifest(IAssetProvider assets, string folder,
        CancellationToken cancellationToken)
    {
        // C# allows await using on a null stream and simply skips disposal, so the null check that
        // follows is enough.
        await using var stream = await assets.TryOpenReadAsync($"{folder}/manifest.json", cancellationToken)
                                     .ConfigureAwait(false);
        if (stream is null)
            return null;

        var parsed = await JsonSerializer.DeserializeAsync(stream, ThemeJsonContext.Default.ThemeManifest,
                         cancellationToken)
                     .ConfigureAwait(false);
        // A manifest whose whole content is the JSON literal null deserializes to null rather than
        // throwing, so it is rejected here.
        return parsed ?? throw new InvalidOperationException(
            $"The theme's manifest '{folder}/manifest.json' is empty.");
    }

    private static VhColor? ParseColor(string? hex)
    {
        // A failed parse gives null rather than a substitute colour.
        return VhColor.TryParse(hex, out var color) ? color : null;
    }
}

// Source-generated metadata: no reflection-based JSON.
[JsonSourceGenerationOptions(PropertyNameCaseInsensitive = true)]
[JsonSerializable(typeof(ThemeManifest))]
internal sealed partial class ThemeJsonContext : JsonSerializerContext;

// Only the part of the manifest that the native-chrome colours use.
internal sealed class ThemeManifest
{
    public int SchemaVersion { get; set; }
    public ManifestColors? Colors { get; set; }

    public sealed class ManifestColors
    {
        public string? WindowBackground { get; set; }
        public string? NavigationBar { get; set; }
        public string? ProgressBar { get; set; }
    }
}
