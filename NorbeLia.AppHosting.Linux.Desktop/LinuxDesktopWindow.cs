/*
 * The desktop window as the root command's own action: `norbelia [--hidden] [--access-key KEY]
 * [--quick-launch]`. It connects to the service over the control channel and runs the Avalonia
 * window on it, with the UI's asset store from ui/ beside the binary. With no service to connect
 * to, it shows the failure in a message window instead and exits 1. Where a window runs already,
 * the start hands its request to that window and exits 0.
 */
using System.CommandLine;
using Microsoft.Extensions.Logging;
using NorbeLia.AppHosting.Avalonia.Desktop;
using NorbeLia.AppHosting.Desktop.Abstractions;
using NorbeLia.AppHosting.Desktop.Daemon.Channel;
using NorbeLia.AppHosting.Desktop.Daemon.Platform;
using NorbeLia.Net.Toolkit.Assets;
using NorbeLia.Net.Toolkit.Logging;

namespace NorbeLia.AppHosting.Linux.Desktop;

public static class LinuxDesktopWindow
{
    private const string AppName = "NorbeLia";

    public static void Attach(RootCommand root, IDesktopPlatform platform)
    {
        var hiddenOption = new Option<bool>("--hidden") { Description = "Start with the window hidden, in the tray." };
        var accessKeyOption = new Option<string?>("--access-key") { Description = "Add the profile of this access key.", HelpName = "KEY" };
        var quickLaunchOption = new Option<bool>("--quick-launch") { Description = "Connect at once." };
        root.Options.Add(hiddenOption);
        root.Options.Add(accessKeyOption);
        root.Options.Add(quickLaunchOption);

        // Run blocks on purpose: the window's loop stays on the thread the program started on.
        root.SetAction((parseResult, cancellationToken) => Task.FromResult(Run(platform,
            parseResult.GetValue(hiddenOption), parseResult.GetValue(accessKeyOption),
            parseResult.GetValue(quickLaunchOption), cancellationToken)));
    }

    private static int Run(IDesktopPlatform platform, bool startHidden, string? accessKey, bool isQuickLaunch,
        CancellationToken cancellationToken)
    {
        // the window logs to the console
        using var loggerFactory = LoggerFactory.Create(x => x.AddProvider(platform.CreateConsoleLoggerProvider()));
        VhLogger.Instance = loggerFactory.CreateLogger("NorbeLia");

        // A window that runs already gets this start's request instead.
        using var instance = LinuxDesktopInstance.TryTake(platform.Paths.UiDataPath);
        if (instance == null)
        {
            LinuxDesktopInstance.HandOver(platform.Paths.UiDataPath,
                new LinuxDesktopHandOver { AccessKey = accessKey, IsQuickLaunch = isQuickLaunch }, cancellationToken).GetAwaiter().GetResult();
            VhLogger.Instance.LogInformation("{AppName}'s window runs already; this start was handed to it.", AppName);
            return 0;
        }

        var uiAssets = new FolderAssetProvider(Path.Combine(AppContext.BaseDirectory, "ui"));
        var ui = new AvaloniaDesktopUi<LinuxDesktopApp>();

        DaemonChannelConnection connection;
        Uri webUrl;
        try
        {
            connection = DaemonChannelConnector.Open(platform, cancellationToken).GetAwaiter().GetResult();
            var info = connection.Api.App.GetInfo(cancellationToken).GetAwaiter().GetResult();
            webUrl = info.WebUrl ?? new Uri("about:blank");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            ui.RunMessage(new DesktopUiMessageParams
            {
                Kind = DesktopUiMessageKind.Failure,
                AppName = AppName,
                Text = ex.Message,
                UiAssetProvider = uiAssets
            }, cancellationToken);
            return 1;
        }

        instance.Serve(ui);
        try
        {
            ui.Run(new DesktopUiParams
            {
                Api = connection.Api,
                UiAssetProvider = uiAssets,
                ApiUrlProvider = new LinuxDesktopApiUrlProvider(webUrl),
                UiDataPath = platform.Paths.UiDataPath,
                StartHidden = startHidden,
                UseTray = true,
                // hidden with no tray, nothing would bring the window back
                KeepRunningWhileConnected = false,
                Shell = new LinuxDesktopShell(),
                AccessKey = accessKey,
                IsQuickLaunch = isQuickLaunch
            }, cancellationToken);
        }
        finally
        {
            connection.DisposeAsync().AsTask().GetAwaiter().GetResult();
        }

        return 0;
    }
}
