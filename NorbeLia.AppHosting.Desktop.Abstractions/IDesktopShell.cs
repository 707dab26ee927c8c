/*
 * Host services for opening links, copying text and showing the connection badge.
 */
namespace NorbeLia.AppHosting.Desktop.Abstractions;

public interface IDesktopShell
{
    Task<bool> OpenLink(Uri url, CancellationToken cancellationToken);
    void CopyText(string text);
    void ShowConnectionBadge(DesktopConnectionBadge? badge);
}
