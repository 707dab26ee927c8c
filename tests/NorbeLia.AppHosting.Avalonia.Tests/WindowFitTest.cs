using NorbeLia.AppHosting.Desktop.Abstractions;
using NorbeLia.Net.Toolkit.Graphics;

namespace NorbeLia.AppHosting.Avalonia.Tests;

public class WindowFitTest
{
    private static readonly DesktopWindowFitOptions Options = new()
    {
        PhoneSize = new VhSize(400, 800),
        LandscapeWidth = 1000,
        MinLandscapeHeight = 600
    };

    [Theory]
    [InlineData(1920, 1040, 16, 39, 1000, 800)] // landscape: the area has room for it
    [InlineData(900, 1000, 0, 0, 400, 800)]     // phone: too narrow for landscape, the phone fits
    [InlineData(800, 600, 0, 0, 260, 520)]      // phone, shrunk to fit within the margins
    [InlineData(1200, 580, 0, 0, 250, 500)]     // wide but too low for landscape
    public void FitPhone(double width, double height, double frameWidth, double frameHeight,
        double expectedWidth, double expectedHeight)
    {
        var size = DesktopWindowFit.FitPhone(new VhRect(0, 0, width, height), new VhSize(frameWidth, frameHeight), Options);

        Assert.Equal(new VhSize(expectedWidth, expectedHeight), size);
    }

    [Theory]
    [InlineData(true, 472, 230.5, 960, 540)]   // TV: fixed size, centred
    [InlineData(false, 452, 100.5, 1000, 800)] // phone options: the landscape size, centred
    public void Fit_centres_the_content_and_frame(bool isTv, double left, double top, double width, double height)
    {
        var placement = DesktopWindowFit.Fit(new VhRect(0, 0, 1920, 1040), new VhSize(16, 39), Options, isTv);

        Assert.Equal(new DesktopWindowPlacement(left, top, new VhSize(width, height)), placement);
    }

    [Fact]
    public void Fit_never_starts_above_the_work_area()
    {
        var placement = DesktopWindowFit.Fit(new VhRect(0, 100, 1920, 500), new VhSize(16, 39), Options, isTv: true);

        Assert.Equal(100, placement.Top);
    }
}
