/*
 * Builds the remote-access command. With no value it reports the current state, and with on or off
 * it changes the state through the service's API. Its reset-password subcommand clears the stored
 * password directly in the service's storage. The reset runs only as administrator: it takes the
 * maintenance lock file, stops a running service, waits for the service lock, clears the password
 * and then starts the service again even when a step failed. Reporting prints the state, the URLs
 * and, where the platform has one, a firewall command for the first URL's port.
 */
using System.CommandLine;
using System.ComponentModel;
using System.Runtime.ExceptionServices;
using NorbeLia.AppHosting.Desktop.Daemon.Channel;
using NorbeLia.AppHosting.Desktop.Daemon.Platform;
using NorbeLia.AppHosting.Desktop.Exceptions;
using NorbeLia.AppLogic.Api;
using NorbeLia.AppLogic.Api.App;
using NorbeLia.AppLogic.Api.Extensions;
using NorbeLia.AppLogic.Api.Logging;
using NorbeLia.AppLogic.App;
using NorbeLia.AppLogic.App.WebHosting;
using NorbeLia.Core.Common.Exceptions;
using NorbeLia.Net.Toolkit.Extensions;

namespace NorbeLia.AppHosting.Desktop.Daemon.Commands;

// Remote access as the user runs it, nothing about how a service hosts it.
internal static class RemoteAccessCommand
{
    // Marks a maintenance section on the VPN service; only one command may hold it at a time.
    private const string MaintenanceLockFileName = "service-maintenance.lock";

    public static Command Create(IDesktopPlatform platform)
    {
        // With zero or one value allowed, an omitted value comes through as null; the `!` below
        // only silences the nullable check, and Run's default branch handles null.
        var valueArgument = new Argument<string>("on|off") {
            Description = "Turn it on or off. None says which it is.",
            Arity = ArgumentArity.ZeroOrOne
        };
        // Any other word is rejected while parsing, so Run only ever sees "on", "off" or no value.
        valueArgument.AcceptOnlyFromAmong("on", "off");

        var resetPasswordCommand = new Command("reset-password", "Clear the password for remote access on a headless device. Requires administrator privileges.");
        // The reset does not go through DaemonSession: it works on storage and the service
        // directly, so it also works while the service is stopped.
        resetPasswordCommand.SetAction((ParseResult _, CancellationToken cancellationToken) => ResetPassword(platform, cancellationToken));

        var command = new Command("remote-access", "Open the app in a browser on the same network. Headless devices use a password; other devices use pairing.");
        command.Add(valueArgument);
        command.Add(resetPasswordCommand);
        // The parent action calls Run through DaemonSession.Run, using the API that the session
        // supplies.
        command.SetAction((parseResult, cancellationToken) => DaemonSession.Run(platform,
            async (api, token) => await Run(platform, api, parseResult.GetValue(valueArgument)!, token), cancellationToken));

        return command;
    }

    // As the administrator: a running service is stopped, the stored password is cleared under the
    // service lock, and the service is started again.
    private static async Task<int> ResetPassword(IDesktopPlatform platform, CancellationToken cancellationToken)
    {
        try {
            // This check comes before any lock or stop, so a non-administrator changes nothing and
            // gets exit code 1.
            if (!platform.IsAdministrator()) {
                await CliPrinter.Error(platform.AdministratorsOnlyMessage);
                return 1;
            }

            cancellationToken.ThrowIfCancellationRequested();
            var storagePath = platform.GetServiceStoragePath();

            // Held until the end, so no other command changes the service meanwhile. Without a storage
            // path or its data directory, no password was ever set.
            using var maintenanceLock = storagePath == null ? null : TakeMaintenanceLock(storagePath);
            // A null lock means no data directory exists. A lock held by another command throws
            // instead and ends in the generic catch with exit code 1.
            if (storagePath == null || maintenanceLock == null) {
                await CliPrinter.Line("No remote access password is set.", cancellationToken);
                return 0;
            }

            // The flag holds whether the service was running; it chooses between "set one now" and
            // "set one when the service starts".
            var wasRunning = await ClearPassword(platform, storagePath, cancellationToken);
            // Printed with CancellationToken.None so that, once the password is cleared, a late
            // cancellation cannot suppress the message that reports it.
            await CliPrinter.Line(
                $"The remote access password was cleared. Until a new one is set, anyone on this network can open the {(wasRunning
                    ? "app's page: open it now and set one."
                    : "app's page once the service starts: set one then.")}", CancellationToken.None);
            return 0;
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) {
            // Exit code 130 is the usual code for an interrupt (128 + SIGINT). It is used only
            // when this token fired; any other cancellation falls through to the generic catch.
            return 130;
        }
        catch (Exception ex) {
            await CliPrinter.Error(ex.Message);
            return 1;
        }
    }

    // Held, its release - dispose - ends the section.
    private static FileStream? TakeMaintenanceLock(string storagePath)
    {
        // OpenOrCreate leaves the file in place after use. Share None makes any second opener fail
        // with a sharing IOException for as long as this stream is open.
        var options = new FileStreamOptions {
            Mode = FileMode.OpenOrCreate,
            Access = FileAccess.Write,
            Share = FileShare.None
        };
        // The owner-only mode matters only when the file is created; on Windows UnixCreateMode is
        // left unset.
        if (!OperatingSystem.IsWindows())
            options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
        try {
            return new FileStream(Path.Combine(storagePath, MaintenanceLockFileName), options);
        }
        catch (DirectoryNotFoundException) {
            // No data directory was ever opened: nothing runs here that could hold the reset up.
            return null;
        }
        catch (IOException ex) when (InstanceLockFile.IsHeld(ex)) {
            // Only a held lock is reworded here; any other IOException propagates unchanged.
            throw new InvalidOperationException(
                "Another command is changing the VPN service, such as turning a router's gateway on or off. Try again when it ends.", ex);
        }
    }

    /// <returns>Whether the service was running when the reset began.</returns>
    private static async Task<bool> ClearPassword(IDesktopPlatform platform, string storagePath, CancellationToken cancellationToken)
    {
        var instance = platform.Instance;
        var wasRunning = await instance.IsRunning(cancellationToken);
        cancellationToken.ThrowIfCancellationRequested();

        // A running service holds the password, so it is stopped first and the password is cleared under
        // the service lock. Where the stop or the clear fails, the service that was running is started
        // again before the error surfaces.
        var isStopped = false;
        // Failures are captured rather than thrown so that the restart runs first;
        // ExceptionDispatchInfo keeps the original stack trace for the rethrow at the end.
        var isCleared = false;
        ExceptionDispatchInfo? failure = null;
        try {
            // One minute bounds both the stop and the wait for the service lock.
            using var stopTimeout = new CancellationTokenSource(TimeSpan.FromMinutes(1));
            // When the service was not running, nothing is stopped and TakeServiceLock fails at
            // once, rather than retrying, if anything holds the lock.
            if (wasRunning) {
                await StopService(instance, stopTimeout.Token);
                isStopped = true;
            }

            // The lock is released when this block ends, which is before the restart, so the
            // started service can take it.
            using (await TakeServiceLock(platform, wasRunning, stopTimeout.Token)) {
                // This is the last point where cancellation is honoured; once the clear begins, it
                // runs to the end.
                cancellationToken.ThrowIfCancellationRequested();
                RemoteAccessPassword.ClearFromStorage(storagePath);
                isCleared = true;
            }
        }
        catch (Exception ex) {
            // Timeouts, lock errors, a failed stop and cancellation are all captured the same way.
            failure = ExceptionDispatchInfo.Capture(ex);
        }

        if (wasRunning) {
            // Started again whether or not the stop or the clear failed; where the stop did not finish,
            // only when the service is no longer running.
            try {
                // If the stop did not finish (for example, it timed out), a service that still
                // answers as running is left alone. One whose probe fails or times out is treated
                // as stopped and started.
                if (isStopped || !await IsRunningSettled(instance))
                    await StartService(instance);
            }
            catch (Exception startFailure) {
                // A failed start replaces the earlier failure: its message covers both, and the
                // inner exception is the earlier failure when there was one.
                var failureNote = failure != null ? $" ({failure.SourceException.Message})" : "";
                throw new InvalidOperationException(
                        $"{(isCleared ? "The password was cleared, but" : $"The password was not cleared{failureNote}, and")} the VPN service did not start again: {startFailure.Message} {instance.NotRunningHint}",
                        failure?.SourceException ?? startFailure);
            }
        }

        // Reached only when no restart was needed or the restart succeeded; the original failure,
        // if any, is then rethrown.
        failure?.Throw();
        return wasRunning;
    }

    // Whether it is still running: a probe that fails or does not answer in time reads as not running.
    private static async Task<bool> IsRunningSettled(IAppInstanceController instance)
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        try {
            return await instance.IsRunning(timeout.Token);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || timeout.IsCancellationRequested) {
            return false;
        }
    }

    private static async Task StopService(IAppInstanceController instance, CancellationToken cancellationToken)
    {
        try {
            // Any nonzero result from Stop is treated as a failure.
            if (await instance.Stop(cancellationToken) != 0)
                throw new InvalidOperationException("Could not stop the VPN service.");

            // Polls every 250 ms. The one-minute token is shared with the lock wait, so a slow
            // stop leaves less time for the lock.
            while (await instance.IsRunning(cancellationToken))
                await Task.Delay(TimeSpan.FromMilliseconds(250), cancellationToken);
        }
        catch (OperationCanceledException ex) when (cancellationToken.IsCancellationRequested) {
            // The only token here is the stop timeout, so its expiry becomes a TimeoutException
            // naming the stop.
            throw new TimeoutException("The VPN service did not stop in time.", ex);
        }
    }

    private static async Task StartService(IAppInstanceController instance)
    {
        // This token is separate from the command's cancellation token, so cancelling the command
        // cannot cut the restart short; it ends only after four minutes.
        using var startTimeout = new CancellationTokenSource(TimeSpan.FromMinutes(4));
        try {
            await instance.Start(false, startTimeout.Token);
            while (!await instance.IsRunning(startTimeout.Token))
                await Task.Delay(TimeSpan.FromMilliseconds(250), startTimeout.Token);
        }
        catch (OperationCanceledException ex) when (startTimeout.IsCancellationRequested) {
            throw new TimeoutException("It did not start in time.", ex);
        }
    }

    // The lock the service's processes take exclusively. After a stop, its process may still hold it
    // for a while, so the lock is retried until the token ends. Without a stop, whoever holds it is
    // a daemon started by hand, which is not ours to stop.
    private static async Task<IDisposable> TakeServiceLock(IDesktopPlatform platform, bool stopRequested,
        CancellationToken cancellationToken)
    {
        while (true) {
            try {
                // On success the caller owns the returned handle and must dispose it to release
                // the lock.
                return platform.TakeServiceLock();
            }
            catch (AnotherInstanceIsRunningException) when (stopRequested) {
                // While a stop was requested, the lock is retried every 250 ms until the shared
                // token expires.
                try {
                    await Task.Delay(TimeSpan.FromMilliseconds(250), cancellationToken);
                }
                catch (OperationCanceledException ex) when (cancellationToken.IsCancellationRequested) {
                    throw new TimeoutException("The VPN service's process did not end in time.", ex);
                }
            }
            catch (AnotherInstanceIsRunningException ex) {
                throw new InvalidOperationException(
                    "The app runs outside its service, as a daemon started by hand: stop it, then try again.", ex);
            }
        }
    }

    private static async Task<int> Run(IDesktopPlatform platform, NorbeLiaApi api, string value,
        CancellationToken cancellationToken)
    {
        RemoteAccessState state;
        // A null value reaches the default branch, which only reads the state.
        switch (value) {
            case "on":
                // StartRemoteAccess returns the new state, so no separate read is needed.
                state = await api.App.StartRemoteAccess(cancellationToken);
                break;

            case "off":
                await api.App.StopRemoteAccess(cancellationToken);
                // StopRemoteAccess returns nothing, so the state is read again to see whether the
                // stop held.
                state = await api.App.GetRemoteAccess(cancellationToken);

                // Where remote access is always on, turning it off does not hold: say so and fail.
                if (state.IsAlwaysOn) {
                    await CliPrinter.Error("Remote access stays on here: it is on for as long as the service runs.");
                    return 1;
                }
                break;

            default:
                state = await api.App.GetRemoteAccess(cancellationToken);
                break;
        }

        await CliPrinter.Line($"Remote access: {(state.IsActive ? "on" : "off")}", cancellationToken);
        // URLs are printed only when access is on and at least one URL exists.
        if (state.IsActive && state.Urls.Count > 0) {
            await CliPrinter.Line(
                $"Open this in a browser on the same network: {string.Join(" or ", state.Urls.Select(x => x.ToString()))}",
                cancellationToken);
            // The firewall hint uses only the first URL's port; when the platform returns null, no
            // hint is printed.
            if (platform.GetFirewallCommand(state.Urls[0].Port) is { } firewallCommand)
                await CliPrinter.Line(
                    $"If a device cannot open it, let it through the firewall, as an administrator: {firewallCommand}",
                    cancellationToken);
        }

        return 0;
    }
}
