/*
 * Builds a fixed-width dialog that cannot be resized, showing wrapped text above one centred
 * button that closes it. The dialog is mirrored for right-to-left languages and painted with the
 * application's BackgroundBrush when that resource exists.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace NorbeLia.AppHosting.Avalonia.Desktop;

/// <summary>
/// A plain window that shows a message with a single close button.
/// </summary>
internal sealed class AvaloniaMessageWindow : Window
{
    public AvaloniaMessageWindow(string title, string text, string closeText, bool isRightToLeft)
    {
        // Being both default and cancel, the button closes the window on Enter as well as on
        // Escape.
        var closeButton = new Button
        {
            Content = closeText,
            HorizontalAlignment = HorizontalAlignment.Center,
            IsDefault = true,
            IsCancel = true
        };
        closeButton.Click += (_, _) => Close();

        Title = title;
        Width = 400;
        // The width stays at 400 while the height grows to fit the wrapped text.
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        CanMaximize = false;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        FlowDirection = isRightToLeft ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        if (ThemeBackground() is { } background)
            Background = background;

        Content = new StackPanel
        {
            Margin = new Thickness(24),
            Spacing = 16,
            Children =
            {
                new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap },
                closeButton
            }
        };
    }

    /// <summary>
    /// Returns null when there is no application, no such resource, or a resource that is not a
    /// brush, leaving the window's own background.
    /// </summary>
    private static IBrush? ThemeBackground()
    {
        var application = Application.Current;
        return application != null && application.TryFindResource("BackgroundBrush", out var background)
            ? background as IBrush
            : null;
    }
}
