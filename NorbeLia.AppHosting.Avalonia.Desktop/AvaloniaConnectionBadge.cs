/*
 * Draws the connection's badge: a coloured dot for the state (green connected, amber connecting,
 * grey disconnected, red blocked by the kill switch). Create lays it over the lower right of the
 * app's icon, or gives the dot alone when there is no icon; DrawAlone gives the dot as PNG bytes
 * for the Windows taskbar overlay.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using NorbeLia.AppHosting.Desktop.Abstractions;
using NorbeLia.AppLogic.Api.App;

namespace NorbeLia.AppHosting.Avalonia.Desktop;

internal static class AvaloniaConnectionBadge
{
    private const int AloneSize = 32;

    // A blocking kill switch wins over the connection's own state.
    public static DesktopConnectionBadge ForState(AppState state)
    {
        if (state.IsKillSwitchBlocking)
            return DesktopConnectionBadge.Blocked;

        return state.ConnectionState switch
        {
            AppConnectionState.Connected => DesktopConnectionBadge.Connected,
            AppConnectionState.Connecting => DesktopConnectionBadge.Connecting,
            _ => DesktopConnectionBadge.Disconnected
        };
    }

    // Drawn on the largest of the icon's images; the images stay the caller's.
    public static WindowIcon Create(IReadOnlyList<Bitmap> appIcon, DesktopConnectionBadge badge)
    {
        var icon = appIcon.OrderByDescending(x => x.PixelSize.Width).FirstOrDefault();
        var size = icon?.PixelSize ?? new PixelSize(AloneSize, AloneSize);
        using var target = new RenderTargetBitmap(size);
        using (var context = target.CreateDrawingContext())
        {
            var bounds = new Rect(0, 0, size.Width, size.Height);
            if (icon != null)
            {
                context.DrawImage(icon, bounds);
                // the badge takes the lower right half of the icon
                bounds = new Rect(size.Width / 2.0, size.Height / 2.0, size.Width / 2.0, size.Height / 2.0);
            }

            DrawDot(context, bounds, badge);
        }

        using var stream = new MemoryStream();
        target.Save(stream, PngBitmapEncoderOptions.Default);
        stream.Position = 0;
        return new WindowIcon(stream);
    }

    public static byte[] DrawAlone(DesktopConnectionBadge badge, int size)
    {
        using var target = new RenderTargetBitmap(new PixelSize(size, size));
        using (var context = target.CreateDrawingContext())
            DrawDot(context, new Rect(0, 0, size, size), badge);

        using var stream = new MemoryStream();
        target.Save(stream, PngBitmapEncoderOptions.Default);
        return stream.ToArray();
    }

    private static void DrawDot(DrawingContext context, Rect bounds, DesktopConnectionBadge badge)
    {
        var color = badge switch
        {
            DesktopConnectionBadge.Connected => Color.FromRgb(0x2e, 0xb8, 0x4b),
            DesktopConnectionBadge.Connecting => Color.FromRgb(0xf0, 0xa8, 0x20),
            DesktopConnectionBadge.Blocked => Color.FromRgb(0xd8, 0x30, 0x30),
            _ => Color.FromRgb(0x90, 0x90, 0x90)
        };

        // a thin white ring keeps the dot apart from the icon under it
        var radius = Math.Min(bounds.Width, bounds.Height) / 2;
        context.DrawEllipse(new SolidColorBrush(color), new Pen(Brushes.White, radius / 6), bounds.Center,
            radius * 0.85, radius * 0.85);
    }
}
