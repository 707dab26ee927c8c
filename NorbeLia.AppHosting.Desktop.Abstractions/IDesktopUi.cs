/*
 * Entry points the host calls: run the main window or a standalone message, bring the window
 * forward, import an access key, or start a quick launch.
 */
namespace NorbeLia.AppHosting.Desktop.Abstractions;

public interface IDesktopUi
{
    void Run(DesktopUiParams uiParams, CancellationToken cancellationToken);

    void RunMessage(DesktopUiMessageParams messageParams, CancellationToken cancellationToken);

    Task BringToFront(CancellationToken cancellationToken);

    Task ImportAccessKey(string accessKey, CancellationToken cancellationToken);

    Task QuickLaunch(CancellationToken cancellationToken);
}
