/*
 * Works out where to put the app window in a screen work area, centering content plus frame, with
 * content sized either to a fixed TV size or by the phone-based fit.
 */
using NorbeLia.Net.Toolkit.Graphics;

namespace NorbeLia.AppHosting.Desktop.Abstractions;

public readonly record struct DesktopWindowPlacement(
    double Left,
    double Top,
    VhSize ContentSize);

public class DesktopWindowFitOptions
{
    public required VhSize PhoneSize { get; init; }
    public required double LandscapeWidth { get; init; }
    public required double MinLandscapeHeight { get; init; }
}

public static partial class DesktopWindowFit
{
    private const double PortraitMargin = 40;
    private static readonly VhSize TvSize = new(960, 540);

    /// <summary>
    /// Top is clamped so the window never starts above the work area. Example: work area
    /// 0,0,1920x1040, TV 960x540 and frame 16x39 give Left 472 and Top 230.5.
    /// </summary>
    public static DesktopWindowPlacement Fit(VhRect workArea, VhSize frame, DesktopWindowFitOptions options, bool isTv)
    {
        var size = isTv ? TvSize : FitPhone(workArea, frame, options);
        return new(
            workArea.X + (workArea.Width - size.Width - frame.Width) / 2,
            Math.Max(workArea.Y, workArea.Y + (workArea.Height - size.Height - frame.Height) / 2), size);
    }
}
