/*
 * ThemeColors.LoadAsync over a folder-backed asset store in a temp folder: a good manifest gives
 * three colours; no provider, no such theme or a bad manifest give empty colours. Also VhColor's
 * parsing rules as ThemeColors meets them in a manifest.
 */
using NorbeLia.AppHosting.Common;
using NorbeLia.Net.Toolkit.Assets;
using NorbeLia.Net.Toolkit.Graphics;
using Xunit;

namespace NorbeLia.AppHosting.Common.Tests;

/// <summary>
/// Each test gets its own temp folder. The field initialiser creates it and Dispose deletes it with
/// everything inside, so a manifest written by one test never reaches the next.
/// </summary>
public sealed class ThemeColorsTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("theme-colors-").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    /// <summary>
    /// Writes the text to themes/&lt;theme&gt;/manifest.json under the folder and returns a
    /// provider rooted at that folder. A second call for the same theme overwrites the first
    /// manifest.
    /// </summary>
    private FolderAssetProvider Store(string theme, string manifest)
    {
        Directory.CreateDirectory(Path.Combine(_folder, "themes", theme));
        File.WriteAllText(Path.Combine(_folder, "themes", theme, "manifest.json"), manifest);
        return new FolderAssetProvider(_folder);
    }

    /// <summary>
    /// Only windowBackground varies, while navigationBar and progressBar stay valid, so a test can
    /// see one bad colour leave the others set. The doubled braces make {{background}} the only
    /// hole in the raw string.
    /// </summary>
    private static string Manifest(string background) =>
        $$"""{ "schemaVersion": 1, "colors": { "windowBackground": "{{background}}", "navigationBar": "#102030", "progressBar": "#abc" } }""";

    [Fact]
    public async Task Good_manifest_gives_three_colours()
    {
        var colors = await ThemeColors.LoadAsync(Store("dark", Manifest("#11223344")), "dark",
            TestContext.Current.CancellationToken);

        Assert.Equal(new VhColor(0x11, 0x22, 0x33, 0x44), colors.WindowBackgroundColor);
        Assert.Equal(new VhColor(0x10, 0x20, 0x30), colors.NavigationBarColor);
        // A three-digit colour doubles each digit: "#abc" gives AA, BB, CC.
        Assert.Equal(new VhColor(0xAA, 0xBB, 0xCC), colors.ProgressBarColor);
    }

    [Theory]
    [InlineData("no provider")]
    [InlineData("missing theme")]
    [InlineData("bad manifest")]
    [InlineData("null manifest")]
    public async Task Failure_gives_empty_colours(string failure)
    {
        // "missing theme" writes only a light theme while dark is asked for. The last arm writes
        // the JSON literal null, which parses but holds no object.
        var assets = failure switch {
            "no provider" => null,
            "missing theme" => Store("light", Manifest("#000")),
            "bad manifest" => Store("dark", "{ not json"),
            _ => Store("dark", "null")
        };

        var colors = await ThemeColors.LoadAsync(assets, "dark", TestContext.Current.CancellationToken);

        Assert.Null(colors.WindowBackgroundColor);
        Assert.Null(colors.NavigationBarColor);
        Assert.Null(colors.ProgressBarColor);
    }

    // One colour that does not parse leaves only that colour empty.
    [Theory]
    [InlineData("#fff", "FFFFFFFF")]
    [InlineData("#0a0B0c", "0A0B0CFF")]
    [InlineData("#01020304", "01020304")]
    [InlineData("fff", null)]
    [InlineData("#ffff", null)]
    [InlineData("#ggg", null)]
    public async Task Colour_parsing(string text, string? expected)
    {
        var colors = await ThemeColors.LoadAsync(Store("dark", Manifest(text)), "dark",
            TestContext.Current.CancellationToken);

        // Prints the colour as RRGGBBAA. For example "#0a0B0c" gives 0A0B0C with alpha FF, so
        // mixed-case hex reads the same and six digits mean fully opaque.
        Assert.Equal(expected, colors.WindowBackgroundColor is { } v ? $"{v.R:X2}{v.G:X2}{v.B:X2}{v.A:X2}" : null);
        Assert.NotNull(colors.NavigationBarColor);
    }
}
