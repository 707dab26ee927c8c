/*
 * Starts, stops and reports the service through systemctl and its norbelia unit. Where there is
 * no systemctl, no registered service runs. The offline log is the service's log file, read
 * directly and followed once a second when asked.
 */
using System.ComponentModel;
using System.Diagnostics;
using NorbeLia.AppHosting.Desktop.Daemon.Platform;
using NorbeLia.AppLogic.Api.Logging;
using NorbeLia.AppLogic.App;
using NorbeLia.Net.Toolkit.Extensions;

namespace NorbeLia.AppHosting.Linux;

/// <summary>
/// storagePath is used only to find the log file; every systemctl call names just the unit.
/// </summary>
public class SystemdInstanceController(string storagePath) : IAppInstanceController
{
    private const string UnitName = "norbelia";
    private static readonly TimeSpan FollowInterval = TimeSpan.FromSeconds(1);

    public string NotRunningHint => $"The NorbeLia service is not running. Start it with: sudo systemctl start {UnitName}";

    public async Task<bool> IsRunning(CancellationToken cancellationToken)
    {
        try
        {
            // The call is quiet, so is-active prints nothing, and exit code 0 means the unit is
            // active. Process.Start throws Win32Exception when systemctl cannot be found, so a
            // system without it reports not running.
            return await Systemctl(cancellationToken, true, "is-active", "--quiet", UnitName).Vhc() == 0;
        }
        catch (Win32Exception)
        {
            return false;
        }
    }

    public async Task Start(bool mayRegister, CancellationToken cancellationToken)
    {
        // A failed start throws, whereas Stop, Restart and ShowStatus hand systemctl's exit code
        // back to the caller.
        if (await Systemctl(cancellationToken, false, "start", UnitName).Vhc() != 0)
            throw new InvalidOperationException($"systemctl could not start {UnitName}.");
    }

    public Task<int> Stop(CancellationToken cancellationToken) => Systemctl(cancellationToken, false, "stop", UnitName);

    public Task<int> Restart(CancellationToken cancellationToken) => Systemctl(cancellationToken, false, "restart", UnitName);

    public Task<int> ShowStatus(CancellationToken cancellationToken) =>
        Systemctl(cancellationToken, false, "status", "--no-pager", UnitName);

    /// <summary>
    /// Returns 1 when the log file does not exist yet and 0 otherwise, including after a follow
    /// that was cancelled.
    /// </summary>
    public async Task<int> ShowOfflineLog(bool follow, int lines, CancellationToken cancellationToken)
    {
        var filePath = NorbeLiaApp.LogFilePath(storagePath);
        if (!File.Exists(filePath))
        {
            await Console.Error.WriteLineAsync($"There is no log at {filePath} yet.").Vhc();
            return 1;
        }

        var follower = new ServiceLogFollower();
        // The whole log is read again on every pass and handed to the same follower. Its output is
        // written to the console exactly as returned.
        Console.Write(follower.First(await NorbeLiaApp.ReadLog(storagePath, cancellationToken).Vhc(), lines));
        try
        {
            // Without follow the loop never runs. With follow only cancellation ends it, and that
            // OperationCanceledException is swallowed, so an interrupt still exits with 0.
            while (follow)
            {
                await Task.Delay(FollowInterval, cancellationToken).Vhc();
                Console.Write(follower.Next(await NorbeLiaApp.ReadLog(storagePath, cancellationToken).Vhc()));
            }
        }
        catch (OperationCanceledException)
        {
        }

        return 0;
    }

    // Output goes to this console, unless quiet.
    internal static async Task<int> Systemctl(CancellationToken cancellationToken, bool quiet, params string[] arguments)
    {
        // When quiet, both streams are redirected and drained in the background, so a full pipe
        // cannot stall systemctl before it exits. Otherwise they are inherited, and systemctl
        // writes straight to this console.
        var startInfo = new ProcessStartInfo("systemctl", arguments) { RedirectStandardOutput = quiet, RedirectStandardError = quiet };
        using var process = Process.Start(startInfo)!;
        if (quiet)
        {
            _ = process.StandardOutput.ReadToEndAsync(cancellationToken);
            _ = process.StandardError.ReadToEndAsync(cancellationToken);
        }

        // Cancellation ends the wait with an exception; systemctl itself is not killed.
        await process.WaitForExitAsync(cancellationToken).Vhc();
        return process.ExitCode;
    }
}
