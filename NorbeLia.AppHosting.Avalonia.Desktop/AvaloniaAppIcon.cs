/*
 * Reads the app's icon, shipped in this assembly as the Avalonia resource Assets/app-icon.png (a
 * blank placeholder the build can replace). It gives one bitmap per image, and none when the
 * resource is missing; the caller disposes them.
 */
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace NorbeLia.AppHosting.Avalonia.Desktop;

internal static class AvaloniaAppIcon
{
    private static readonly Uri IconUri = new("avares://NorbeLia.AppHosting.Avalonia.Desktop/Assets/app-icon.png");

    public static IReadOnlyList<Bitmap> Read()
    {
        if (!AssetLoader.Exists(IconUri))
            return [];

        using var stream = AssetLoader.Open(IconUri);
        return [new Bitmap(stream)];
    }
}
