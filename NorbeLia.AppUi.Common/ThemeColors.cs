/*
 * Loads a theme's chrome colours from `manifest.json` under `themes/{theme}` through an asset
 * provider. LoadAsync is the forgiving entry point: it wraps ReadAsync and turns every failure
 * except cancellation into a logged error and an empty ThemeColors. ReadAsync requires the
 * manifest to exist and to be non-null JSON, then passes each colour string to ParseColor on its
 * own.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using NorbeLia.Net.Toolkit.Assets;
using NorbeLia.Net.Toolkit.Graphics;
using NorbeLia.Net.Toolkit.Logging;

namespace NorbeLia.AppUi.Common;

/// <summary>
///     The chrome colors a theme's manifest names: the native window background, the
///     navigation-bar tint and the native progress-bar colour. A <c>null</c> field means the
///     manifest names none, so the platform's own default stands.
/// </summary>
public class ThemeColors
{
    /// <summary>
    /// Case-insensitive matching lets keys such as `windowBackground` bind to the PascalCase
    /// manifest properties.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() {
        PropertyNameCaseInsensitive = true
    };

    public VhColor? WindowBackgroundColor { get; init; }
    public VhColor? NavigationBarColor { get; init; }
    public VhColor? ProgressBarColor { get; init; }

    /// <summary>
    ///     Reads the theme's colours from the assets below <c>themes/{theme}</c>. Best-effort:
    ///     any failure is logged and yields an empty set, so a theme with a damaged manifest costs
    ///     its chrome its colours and nothing else.
    /// </summary>
    public static async Task<ThemeColors> LoadAsync(IAssetProvider? assets, string theme,
        CancellationToken cancellationToken)
    {
        // A null provider returns an empty set at once, with nothing logged.
        if (assets == null)
            return new ThemeColors();

        try {
            return await ReadAsync(assets, theme, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException) {
            throw;
        }
        catch (Exception ex) {
            VhLogger.Instance.LogError(ex, "Could not read the theme's colours from the UI's store.");
            return new ThemeColors();
        }
    }

    public static async Task<ThemeColors> ReadAsync(IAssetProvider assets, string theme,
        CancellationToken cancellationToken)
    {
        var folder = $"themes/{theme}";
        // A missing manifest file comes back as null and becomes an exception here; callers of
        // ReadAsync itself see that exception.
        var manifest = await TryReadManifest(assets, folder, cancellationToken).ConfigureAwait(false)
                       ?? throw new InvalidOperationException(
                           $"The UI's store has no '{theme}' theme: there is no '{folder}/manifest.json' in it.");

        var colors = manifest.Colors;
        // A manifest without a `colors` object is a warning, not an error.
        if (colors == null) {
            VhLogger.Instance.LogWarning(
                "The theme's manifest names no colours; the native chrome keeps its defaults.");
            return new ThemeColors();
        }

        // Each colour is parsed on its own, so one invalid value becomes null while the other two
        // still apply.
        return new ThemeColors {
            WindowBackgroundColor = ParseColor(colors.WindowBackground),
            NavigationBarColor = ParseColor(colors.NavigationBar),
            ProgressBarColor = ParseColor(colors.ProgressBar)
        };
    }

    private static async Task<ThemeManifest?> TryReadManifest(IAssetProvider assets, string folder,
        CancellationToken cancellationToken)
    {
        // The stream is disposed after deserialization, including when it throws.
        await using var stream = await assets.TryOpenReadAsync($"{folder}/manifest.json", cancellationToken)
                                     .ConfigureAwait(false);
        if (stream == null)
            return null;

        var manifest = await JsonSerializer.DeserializeAsync<ThemeManifest>(
                stream, JsonOptions, cancellationToken)
            .ConfigureAwait(false);

        // A file holding the JSON literal `null` ends up here, kept apart from the missing-file
        // case that returns null above.
        return manifest
               ?? throw new InvalidOperationException(
                   $"The theme's manifest '{folder}/manifest.json' is empty.");
    }

    private static VhColor? ParseColor(string? hex)
    {
        // Any string VhColor.TryParse rejects gives null, so that colour keeps the platform
        // default.
        return VhColor.TryParse(hex, out var color) ? color : null;
    }
}

// ReSharper disable once UnusedAutoPropertyAccessor.Local - the properties are assigned by
// deserialization, which the compiler cannot see.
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
