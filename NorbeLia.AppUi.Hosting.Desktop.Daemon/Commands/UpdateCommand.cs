/*
 * Implements the `update` command by binding Run to a service session through Create. Run reads
 * the running version and runs a version check. It then reads the updater status to choose one of
 * three outcomes: report that the version is the latest, point to an installer page, or drive the
 * update. Download starts or joins the download and polls the service's state once a second until
 * the package is Ready or installs, fails or is no longer offered, printing progress in tenths.
 * CompleteUpdate runs only after Download returns no error, and an update already Installing goes
 * straight to the install message.
 */
using NorbeLia.Net.Toolkit.Extensions;

namespace NorbeLia.AppUi.Hosting.Desktop.Daemon.Commands;

/// <summary>`update`: install the newer version a running service offers.</summary>
/// <remarks>
/// Checks for a newer version, downloads it when the service has not got the package yet, then
/// completes the update. Where the service does not update itself, the command says where to get
/// the installer instead.
/// </remarks>
internal static class UpdateCommand
{
    /// <summary>How often the download is polled for progress.</summary>
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(1);

    public static System.CommandLine.Command Create(Platform.IDesktopPlatform platform)
    {
        var command = new System.CommandLine.Command("update",
            "Install the newer version now, downloading it first. The VPN disconnects while it installs.");
        // The parse result is ignored; Run is handed to DaemonSession.Run together with the
        // platform and the token.
        command.SetAction((_, cancellationToken) => DaemonSession.Run(platform, Run, cancellationToken));
        return command;
    }

    private static async Task<int> Run(AppLib.Api.NorbeLiaApi api, CancellationToken cancellationToken)
    {
        // The current version is read before the check so the "latest" message can name it.
        var appVersion = (await api.App.GetInfo(cancellationToken).Vhc()).Descriptor.Version;
        var checkResult = await api.App.VersionCheck(cancellationToken).Vhc();
        // A failed check ends with exit code 1 before any state is read.
        if (checkResult == AppLib.Api.Updaters.VersionCheckResult.Failed) {
            await Console.Error.WriteLineAsync("Could not check for an update; see the service's log.".AsMemory(), cancellationToken).Vhc();
            return 1;
        }

        // A null updater status is treated like AlreadyLatest, and the command succeeds.
        var updaterStatus = (await api.App.GetState(cancellationToken).Vhc()).UpdaterStatus;
        if (checkResult == AppLib.Api.Updaters.VersionCheckResult.AlreadyLatest || updaterStatus is null) {
            await CliPrinter.Line($"{appVersion} is the latest version.", cancellationToken).Vhc();
            return 0;
        }

        // A status without an UpdateState leads to the installer message, where a null PublishInfo
        // leaves the version and page blank in the interpolated text.
        var update = updaterStatus.UpdateState;
        if (update is null) {
            await Console.Error.WriteLineAsync($"This install does not update itself. Get {updaterStatus.PublishInfo?.Version} at: {updaterStatus.PublishInfo?.InstallationPageUrl}".AsMemory(),
                cancellationToken).Vhc();
            return 1;
        }

        // The version is captured from this first state so the messages name it even though
        // Download reads the state again.
        var version = update.Version;
        // Only a stage other than Installing goes through Download and CompleteUpdate; for
        // Installing, only the install message is printed.
        if (update.Stage != AppLib.Api.Updaters.AppUpdateStage.Installing) {
            var error = await Download(api, update, cancellationToken).Vhc();
            if (error is not null) {
                await Console.Error.WriteLineAsync($"Updating to {version} failed: {error}".AsMemory(), cancellationToken).Vhc();
                return 1;
            }

            // This is reached whenever Download returned null, including when the package was
            // already Ready.
            await api.App.CompleteUpdate(cancellationToken).Vhc();
        }

        await CliPrinter.Line(
            $"Installing {version}: the VPN disconnects, and the service starts again on it. " +
            "'status' says when it is back.",
            cancellationToken).Vhc();
        return 0;
    }

    /// <summary>Downloads the offered package, printing progress; the error message on failure.</summary>
    private static async Task<string?> Download(AppLib.Api.NorbeLiaApi api, AppLib.Api.Updaters.AppUpdateState update, CancellationToken cancellationToken)
    {
        // Already downloaded: nothing left to download.
        if (update.Stage == AppLib.Api.Updaters.AppUpdateStage.Ready)
            return null;

        // A download in progress is joined rather than restarted; every other stage, Error
        // included, starts the update.
        if (update.Stage != AppLib.Api.Updaters.AppUpdateStage.Downloading)
            await api.App.StartUpdate(cancellationToken).Vhc();

        // Starting at -1 makes the first Downloading poll print, even at 0%.
        long printedTenth = -1;
        while (true) {
            var state = await api.App.GetState(cancellationToken).Vhc();
            var download = state.UpdaterStatus?.UpdateState;
            // Stages not matched here fall out of the switch and are simply polled again after the
            // delay.
            switch (download?.Stage) {
                case null:
                    return "the newer version is no longer offered.";
                case AppLib.Api.Updaters.AppUpdateStage.Ready:
                case AppLib.Api.Updaters.AppUpdateStage.Installing:
                    return null;
                case AppLib.Api.Updaters.AppUpdateStage.Error:
                    return download.ErrorMessage;
                case AppLib.Api.Updaters.AppUpdateStage.Downloading: {
                    // Per 10%, not per byte count change.
                    var tenth = (download.TotalBytes is > 0 ? download.DownloadedBytes * 10 / download.TotalBytes.Value : 0);
                    // With an unknown or zero TotalBytes the tenth stays 0, so nothing past 0%
                    // prints until the size is known; e.g. 734 of 2000 bytes gives 7340 / 2000 =
                    // 3, printed as 30%.
                    if (tenth > printedTenth) {
                        printedTenth = tenth;
                        await CliPrinter.Line($"Downloading {download.Version}: {tenth * 10}%",
                            cancellationToken).Vhc();
                    }

                    break;
                }
            }

            // The delay observes the token, so cancelling ends the loop with an exception rather
            // than a result.
            await Task.Delay(PollInterval, cancellationToken).Vhc();
        }
    }
}
