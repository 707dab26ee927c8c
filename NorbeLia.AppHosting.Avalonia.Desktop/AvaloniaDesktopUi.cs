/*
 * Starts the Avalonia app through the static AvaloniaDesktopHost and forwards requests to it. Run
 * and RunMessage return early when the token is already cancelled. Otherwise they tie cancellation
 * to AvaloniaDesktopHost.Shutdown for as long as they run. BringToFront, ImportAccessKey and
 * QuickLaunch call the host directly and return completed tasks without observing their tokens.
 */
using Avalonia.Controls;
using System.Threading;
using System.Threading.Tasks;
using NorbeLia.AppHosting.Avalonia;
using NorbeLia.AppHosting.Desktop.Abstractions;

namespace NorbeLia.AppHosting.Avalonia.Desktop;

public class AvaloniaDesktopUi<TUi> : IDesktopUi
    where TUi : NorbeLiaAvaloniaAppBase, IAvaloniaUi, new()
{
    public void Run(DesktopUiParams uiParams, CancellationToken cancellationToken)
    {
        if (cancellationToken.IsCancellationRequested) return;

        // Cancelling the token while the app runs shuts it down, and disposing the registration on
        // return stops a later cancel from calling Shutdown again.
        using var cancellationRegistration = cancellationToken.Register(AvaloniaDesktopHost.Shutdown);

        // import the access key, if any
        if (uiParams.AccessKey != null)
            AvaloniaDesktopHost.ImportAccessKey(uiParams.AccessKey);

        // The quick launch request and the access key import are made before the app is started
        // with the remaining parameters.
        if (uiParams.IsQuickLaunch)
            AvaloniaDesktopHost.QuickLaunch();

        AvaloniaDesktopHost.Run<TUi>(
            [],
            api: uiParams.Api,
            uiAssetProvider: uiParams.UiAssetProvider,
            useTray: uiParams.UseTray,
            keepRunningWhileConnected: uiParams.KeepRunningWhileConnected,
            shell: uiParams.Shell,
            startHidden: uiParams.StartHidden,
            cancellationToken: cancellationToken);
    }

    public void RunMessage(DesktopUiMessageParams messageParams, CancellationToken cancellationToken)
    {
        if (cancellationToken.IsCancellationRequested) return;

        using var cancellationRegistration = cancellationToken.Register(AvaloniaDesktopHost.Shutdown);
        AvaloniaDesktopHost.RunMessage<TUi>(messageParams, cancellationToken);
    }

    /// <summary>
    /// Completes synchronously, and the token is never observed.
    /// </summary>
    public Task BringToFront(CancellationToken cancellationToken)
    {
        AvaloniaDesktopHost.ShowMainWindow();
        return Task.CompletedTask;
    }

    public Task ImportAccessKey(string accessKey, CancellationToken cancellationToken)
    {
        AvaloniaDesktopHost.ImportAccessKey(accessKey);
        return Task.CompletedTask;
    }

    public Task QuickLaunch(CancellationToken cancellationToken)
    {
        AvaloniaDesktopHost.QuickLaunch();
        return Task.CompletedTask;
    }
}
