/*
 * Runs the "update" command through DaemonSession.Run. Run reads the installed version, a version
 * check and the updater status, then does one of three things: reports that nothing is newer,
 * points at the installation page, or downloads and completes the update. Download starts the
 * download if needed and polls the app state each second until the stage settles. The exit code is
 * 1 when the check fails, the install cannot update itself, or the download fails, and 0
 * otherwise.
 */
using System;
using System.CommandLine;
using System.Threading;
using System.Threading.Tasks;
using NorbeLia.AppHosting.Desktop.Daemon.Platform;
using NorbeLia.AppLogic.Api;
using NorbeLia.AppLogic.Api.Updaters;
using NorbeLia.Net.Toolkit.Extensions;

namespace NorbeLia.AppHosting.Desktop.Daemon.Commands;

internal static class UpdateCommand
{
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(1);

    public static Command Create(IDesktopPlatform platform)
    {
        var command = new Command("update", "Install the newer version now, downloading it first. The VPN disconnects while it installs.");

        command.SetAction((_, cancellationToken) =>
            DaemonSession.Run(platform, Run, cancellationToken));

        return command;
    }

    // Polls `AppState` rather than observing it. Then either downloads, where downloading is possible at all,
    // or points at the page, where it is not.
    private static async Task<int> Run(NorbeLiaApi api, CancellationToken cancellationToken)
    {
        // The version appears only in the "latest version" message, and the `!` asserts that the
        // service fills it.
        var appVersion = (await api.App.GetInfo(cancellationToken).Vhc()).Descriptor.Version!;

        // `Unknown` is "could not check", not "nothing new"; they want different advice and an exit code that says which.
        var checkResult = await api.App.VersionCheck(cancellationToken).Vhc();
        if (checkResult == VersionCheckResult.Unknown)
        {
            await Console.Error.WriteLineAsync("Could not check for an update; see the service's log.".AsMemory(), cancellationToken).Vhc();
            return 1;
        }

        var appUpdaterStatus = (await api.App.GetState(cancellationToken).Vhc()).UpdaterStatus;
        // A null updater status counts as "nothing newer", so the installed version is reported as
        // latest. Any check result other than RemoteOlder and Unknown goes on to the updater
        // state.
        if (checkResult == VersionCheckResult.RemoteOlder || appUpdaterStatus == null)
        {
            await CliPrinter.Line($"{appVersion} is the latest version.", cancellationToken).Vhc();
            return 0;
        }

        // `UpdateState` is null on the platforms that cannot self-install. There is then nothing on this side to do but
        // point at the page, where the reader installs it by hand.
        var update = appUpdaterStatus.UpdateState;
        if (update is null)
        {
            await Console.Error.WriteLineAsync(
                $"This install does not update itself. Get {appUpdaterStatus.PublishInfo?.Version} at: {appUpdaterStatus.PublishInfo?.InstallationPageUrl}".AsMemory(),
                cancellationToken).Vhc();
            return 1;
        }

        var version = update.Version;

        // `ReadyToRestart` is the one stage there is nothing left to do for. Anything earlier is downloaded first.
        if (update.Stage != AppUpdateStage.ReadyToRestart)
        {
            // Download returns null on success or an error message, so this check is the only
            // failure path before installing.
            var downloadError = await Download(api, update, cancellationToken).Vhc();
            if (downloadError != null)
            {
                await Console.Error.WriteLineAsync($"Updating to {version} failed: {downloadError}".AsMemory(), cancellationToken).Vhc();
                return 1;
            }

            // This runs only after a successful download. When the stage was already
            // ReadyToRestart it is skipped, and only the message below is printed.
            await api.App.CompleteUpdate(cancellationToken).Vhc();
        }

        await CliPrinter.Line(
            $"Installing {version}: the VPN disconnects, and the service starts again on it. 'status' says when it is back.",
            cancellationToken).Vhc();
        return 0;
    }

    // Prints each 10% as it is reached instead of every progress tick.
    private static async Task<string?> Download(NorbeLiaApi api, AppUpdateState update, CancellationToken cancellationToken)
    {
        // An update that is already downloaded needs no StartUpdate and no polling.
        if (update.Stage == AppUpdateStage.Downloaded)
            return null;

        // A download already under way is joined by polling rather than requested again.
        if (update.Stage != AppUpdateStage.Downloading)
            await api.App.StartUpdate(cancellationToken).Vhc();

        // Starting at -1 makes the first Downloading tick print, even at 0%.
        long printedTenth = -1;
        while (true)
        {
            var state = await api.App.GetState(cancellationToken).Vhc();
            // The state is read fresh on each poll, and a null update state here means the offer
            // was withdrawn.
            var download = state.UpdaterStatus?.UpdateState;
            switch (download?.Stage)
            {
                case AppUpdateStage.Downloaded:
                    return null;
                case AppUpdateStage.Failed:
                    return download.ErrorMessage;
                case AppUpdateStage.Downloading:
                    // Tenths use integer division: 350 of 1000 bytes gives 3500 / 1000 = 3,
                    // printed as 30%. An unknown or zero total gives 0, so only "0%" appears until
                    // the stage changes.
                    var tenth = download.TotalBytes is > 0 ? download.DownloadedBytes * 10 / download.TotalBytes.Value : 0;
                    if (tenth > printedTenth)
                    {
                        printedTenth = tenth;
                        await CliPrinter.Line($"Downloading {download.Version}: {tenth * 10}%", cancellationToken).Vhc();
                    }

                    break;
                case null:
                    return "the newer version is no longer offered.";
                default:
                    break;
            }

            // Cancelling the delay ends the loop by throwing, not by returning an error string.
            await Task.Delay(PollInterval, cancellationToken).Vhc();
        }
    }
}
