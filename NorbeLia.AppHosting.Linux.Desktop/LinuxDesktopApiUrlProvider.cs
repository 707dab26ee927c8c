/*
 * The app's page URL as the service gave it when the window started; it does not change while the
 * window runs, so Changed is never raised.
 */
using NorbeLia.AppHosting.Desktop.Abstractions;

namespace NorbeLia.AppHosting.Linux.Desktop;

internal sealed class LinuxDesktopApiUrlProvider(Uri current) : IDesktopApiUrlProvider
{
    public Uri Current { get; } = current;

    public event EventHandler Changed { add { } remove { } }
}
