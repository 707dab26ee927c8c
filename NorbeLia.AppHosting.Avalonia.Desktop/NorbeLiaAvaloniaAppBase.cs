/*
 * The Avalonia application every NorbeLia UI class derives from: the Fluent theme in dark, how the
 * window is fitted to the screen (WindowFit, IsTvUi), and the BackgroundBrush resource that
 * AvaloniaMessageWindow looks up, set from the theme's colours in the UI's store.
 */
using Avalonia;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;
using NorbeLia.AppHosting.Common;
using NorbeLia.AppHosting.Desktop.Abstractions;
using NorbeLia.Net.Toolkit.Assets;
using NorbeLia.Net.Toolkit.Graphics;

namespace NorbeLia.AppHosting.Avalonia;

public abstract class NorbeLiaAvaloniaAppBase : Application
{
    public virtual DesktopWindowFitOptions WindowFit { get; } = new()
    {
        PhoneSize = new VhSize(400, 760),
        LandscapeWidth = 1000,
        MinLandscapeHeight = 600
    };

    public virtual bool IsTvUi => false;

    // the folder of the theme under themes/ in the UI's store
    public virtual string Theme => "dark";

    public override void Initialize()
    {
        RequestedThemeVariant = ThemeVariant.Dark;
        Styles.Add(new FluentTheme());
    }

    // Without a background colour in the theme the resource is left unset, so windows keep their own.
    public async Task LoadThemeAsync(IAssetProvider? uiAssetProvider, CancellationToken cancellationToken)
    {
        // no Vhc: the resource is set back on the UI thread
        var colors = await ThemeColors.LoadAsync(uiAssetProvider, Theme, cancellationToken);
        if (colors.WindowBackgroundColor is { } color)
            Resources["BackgroundBrush"] = new SolidColorBrush(Color.FromArgb(color.A, color.R, color.G, color.B));
    }
}
