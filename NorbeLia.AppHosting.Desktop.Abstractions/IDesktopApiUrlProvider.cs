/*
 * Exposes the current API address and signals when it changes.
 */
namespace NorbeLia.AppHosting.Desktop.Abstractions;

public interface IDesktopApiUrlProvider
{
    Uri Current { get; }
    event EventHandler Changed;
}
