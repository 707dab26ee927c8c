/*
 * Sizes the window's content for the phone-based layout: the wider landscape layout when the work
 * area less the frame has room for it, otherwise the phone size, shrunk to fit (keeping its
 * proportions) with a margin above and below.
 */
using NorbeLia.Net.Toolkit.Graphics;

namespace NorbeLia.AppHosting.Desktop.Abstractions;

public static partial class DesktopWindowFit
{
    /// <summary>
    /// Example: phone 400x800, landscape 1000 from 600 high; a 1920x1040 area with frame 16x39
    /// gives 1000x800, and an 800x600 area with no frame gives the portrait 260x520.
    /// </summary>
    public static VhSize FitPhone(VhRect workArea, VhSize frame, DesktopWindowFitOptions options)
    {
        var width = workArea.Width - frame.Width;
        var height = workArea.Height - frame.Height;

        // landscape when the area is wide and high enough for it
        if (width >= options.LandscapeWidth && height >= options.MinLandscapeHeight)
            return new VhSize(options.LandscapeWidth, Math.Min(options.PhoneSize.Height, height));

        // portrait: the phone size, shrunk to the room left within the margins
        var scale = Math.Min(1, Math.Min(
            (height - 2 * PortraitMargin) / options.PhoneSize.Height,
            width / options.PhoneSize.Width));
        scale = Math.Max(scale, 0);
        return new VhSize(options.PhoneSize.Width * scale, options.PhoneSize.Height * scale);
    }
}
