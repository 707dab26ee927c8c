/*
 * Refits the main window on the first frame measurement, on content changes and on screen changes.
 * Each pass gives DesktopWindowFit the screen's working area in device-independent units and the
 * frame thickness, then applies the returned content size and top-left corner. Apply registers its
 * handlers and never removes them, so calling it twice would register them twice.
 */
using Avalonia;
using Avalonia.Controls;
using NorbeLia.AppHosting.Avalonia;
using NorbeLia.AppHosting.Desktop.Abstractions;
using NorbeLia.Net.Toolkit.Graphics;

namespace NorbeLia.AppHosting.Avalonia.Desktop;

/// <summary>
/// Sets the window's client size and position for the screen it is on.
/// <see cref="DesktopWindowFit"/> computes the placement; this only feeds it the
/// frame and the working area and applies the outcome.
/// </summary>
internal static class AvaloniaWindowFit
{
    public static void Apply(Window window, NorbeLiaAvaloniaAppBase ui)
    {
        // The first pass runs before the frame is measured, so it assumes a zero frame; the refit
        // on first measurement corrects this.
        Fit(window, ui, isRefit: false, isPlaced: false);

        // Refit once the frame is first measured, and whenever the content changes.
        window.PropertyChanged += (_, e) =>
        {
            // Only the first measurement, from null to a value, triggers a refit; later frame size
            // changes do not.
            if ((e.Property == TopLevel.FrameSizeProperty && e.OldValue == null && e.NewValue != null)
                || ReferenceEquals(e.Property, ContentControl.ContentProperty))
            {
                Fit(window, ui, isRefit: true, isPlaced: e.Property != TopLevel.FrameSizeProperty);
            }
        };

        // Refit when the screens change, unless the window is minimized.
        window.Screens.Changed += (_, _) =>
        {
            if (window.WindowState != WindowState.Minimized)
                Fit(window, ui, isRefit: true, isPlaced: false);
        };
    }

    private static void Fit(Window window, NorbeLiaAvaloniaAppBase ui, bool isRefit, bool isPlaced)
    {
        var screen = window.Screens.ScreenFromWindow(window) ?? window.Screens.Primary;
        if (screen == null)
            return; // no screens at all: keep what the window asked for

        // Converts the working area from device pixels to device-independent units; for example, a
        // 2880-pixel-wide area at scaling 2 becomes 1440 wide.
        var workingArea = screen.WorkingArea.ToRect(screen.Scaling);
        var frame = FrameOf(window);
        var placement = DesktopWindowFit.Fit(
            new VhRect(workingArea.X, workingArea.Y, workingArea.Width, workingArea.Height),
            frame, ui.WindowFit, ui.IsTvUi);

        var size = placement.ContentSize;
        // On a placed refit, an unchanged size skips both resizing and moving, so the window keeps
        // its current position.
        if (isPlaced && size == new VhSize(window.Width, window.Height))
            return;

        window.Width = size.Width;
        window.Height = size.Height;

        // lay out at the new size before placing the window
        if (isRefit)
            window.UpdateLayout();

        // the position is in the device pixels of the window's screen
        window.Position = PixelPoint.FromPoint(new Point(placement.Left, placement.Top), screen.Scaling);
    }

    /// <summary>
    /// The frame thickness is the outer size minus the client size; for example, 1040 by 830 around
    /// 1024 by 768 gives 16 by 62. It is zero before the frame is measured.
    /// </summary>
    private static VhSize FrameOf(Window window)
    {
        var frameSize = window.FrameSize;
        if (frameSize == null)
            return default;

        return new VhSize(
            frameSize.Value.Width - window.ClientSize.Width,
            frameSize.Value.Height - window.ClientSize.Height);
    }
}
