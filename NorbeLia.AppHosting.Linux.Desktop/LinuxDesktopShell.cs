/*
 * The Linux desktop's services for the window: links open with xdg-open, text goes to the
 * clipboard of the window's top level, and there is no taskbar badge to show.
 */
using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input.Platform;
using Avalonia.Threading;
using Microsoft.Extensions.Logging;
using NorbeLia.AppHosting.Desktop.Abstractions;
using NorbeLia.Net.Toolkit.Extensions;
using NorbeLia.Net.Toolkit.Logging;

namespace NorbeLia.AppHosting.Linux.Desktop;

internal sealed class LinuxDesktopShell : IDesktopShell
{
    public async Task<bool> OpenLink(Uri url, CancellationToken cancellationToken)
    {
        try
        {
            using var process = Process.Start(new ProcessStartInfo("xdg-open", url.AbsoluteUri) { UseShellExecute = false })!;
            await process.WaitForExitAsync(cancellationToken).Vhc();
            return process.ExitCode == 0;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            VhLogger.Instance.LogWarning(ex, "Could not open the link.");
            return false;
        }
    }

    public void CopyText(string text)
    {
        Dispatcher.UIThread.Post(() =>
        {
            var window = (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.Windows.FirstOrDefault();
            if (window?.Clipboard is { } clipboard)
                _ = clipboard.SetTextAsync(text);
        });
    }

    // Linux has no common taskbar badge.
    public void ShowConnectionBadge(DesktopConnectionBadge? badge)
    {
    }
}
