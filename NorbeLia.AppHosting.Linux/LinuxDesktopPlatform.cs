/*
 * norbelia's Linux platform: its paths, the systemd service, the Unix socket channel, root as the
 * administrator, ufw for the firewall hint, the service lock in the storage, and the service's
 * stop (SIGTERM or SIGINT; a second one closes it at once).
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Console;
using Microsoft.Extensions.Options;
using NorbeLia.AppHosting.Desktop.Daemon.Platform;
using NorbeLia.AppHosting.Desktop.Platform;
using NorbeLia.AppLogic.App;
using NorbeLia.Core.Common.Exceptions;
using NorbeLia.Net.Toolkit;
using NorbeLia.Net.Toolkit.Extensions;

namespace NorbeLia.AppHosting.Linux;

public class LinuxDesktopPlatform : IDesktopPlatform
{
    /// <summary>
    /// The lock file and the socket both sit in the storage folder, so each storage folder has its
    /// own pair.
    /// </summary>
    private const string ServiceLockFileName = "service.lock";
    private const string SocketFileName = "norbelia.sock";

    /// <summary>
    /// Paths is built first because the controller and the channel both take its StoragePath. The
    /// factory is made last and reads Paths and Channel back from this platform.
    /// </summary>
    public LinuxDesktopPlatform()
    {
        var paths = new LinuxAppPaths();
        Paths = paths;
        Instance = new SystemdInstanceController(paths.StoragePath);
        Channel = CreateChannel(paths.StoragePath);
        DaemonHostFactory = new LinuxDaemonHostFactory(this);
    }

    public IAppDesktopPaths Paths { get; }
    public IAppInstanceController Instance { get; }
    public IDaemonChannel Channel { get; }
    public ILoopbackPeerCheck PeerCheck { get; } = new LinuxLoopbackPeerCheck();
    public IDesktopSession DesktopSession { get; } = new LinuxDesktopSession();
    public IAppInstanceSetup InstanceSetup { get; } = new SystemdInstanceSetup();
    public IAppDaemonHostFactory DaemonHostFactory { get; }

    /// <summary>
    /// This is true for root, matching AdministratorsOnlyMessage and the uid 0 check on socket
    /// callers.
    /// </summary>
    public bool IsAdministrator() => Environment.IsPrivilegedProcess;

    public string AdministratorsOnlyMessage => "Only root can do this: run it again with sudo.";

    public static IDaemonChannel CreateChannel(string storagePath) =>
        new UnixSocketDaemonChannel(Path.Combine(storagePath, SocketFileName));

    /// <summary>
    /// The options monitor is built by hand with no configure or change sources, so the console
    /// logger runs on ConsoleLoggerOptions defaults.
    /// </summary>
    public ILoggerProvider CreateConsoleLoggerProvider() =>
        new ConsoleLoggerProvider(new OptionsMonitor<ConsoleLoggerOptions>(
            new OptionsFactory<ConsoleLoggerOptions>([], []), [], new OptionsCache<ConsoleLoggerOptions>()));

    /// <summary>
    /// This is the same file, under the service storage, that
    /// SystemdInstanceController.ShowOfflineLog reads.
    /// </summary>
    public ILoggerProvider CreateSystemLogLoggerProvider() =>
        new LogFileLoggerProvider(NorbeLiaApp.LogFilePath(Paths.StoragePath));

    // The window is started again as a new process of this program, with no command.
    public Task StartUiAgain(bool startHidden, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // The new process is the same binary, started directly rather than through a shell.
        // Disposing the returned Process only releases its handle; the child keeps running.
        Process.Start(new ProcessStartInfo(Environment.ProcessPath!, startHidden ? ["--hidden"] : []) { UseShellExecute = false })?.Dispose();
        return Task.CompletedTask;
    }

    public async Task<int> RunKillSwitchOffScript(string scriptPath, CancellationToken cancellationToken)
    {
        // The script runs through /bin/sh, so it needs no execute bit. Cancellation ends the wait
        // with an exception but does not kill the script.
        using var process = Process.Start(new ProcessStartInfo("/bin/sh", [scriptPath]))!;
        await process.WaitForExitAsync(cancellationToken).Vhc();
        return process.ExitCode;
    }

    public string GetFirewallCommand(int port) => $"sudo ufw allow {port}/tcp";

    public async Task<int> HostDaemon(DaemonRun run, CancellationToken cancellationToken)
    {
        // stopCts is linked to the caller's token, so an outside cancellation also asks for a
        // normal stop. quickCloseCts has no outside source: only a signal can cancel it.
        using var stopCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        using var quickCloseCts = new CancellationTokenSource();
        // The registrations are disposed when run returns, which gives the signals back their
        // default handling.
        using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, OnSignal);
        using var sigint = PosixSignalRegistration.Create(PosixSignal.SIGINT, OnSignal);
        return await run(stopCts.Token, quickCloseCts.Token).Vhc();

        // The first signal stops the service; a second one closes it without waiting.
        void OnSignal(PosixSignalContext context)
        {
            // Setting Cancel stops the runtime from ending the process, so the stop can run.
            // Example: a first SIGTERM cancels stopCts, and a SIGINT after it finds stopCts
            // cancelled and cancels quickCloseCts. Because stopCts is linked, a signal that comes
            // after an outside cancellation goes straight to the quick close.
            context.Cancel = true;
            if (stopCts.IsCancellationRequested)
                quickCloseCts.TryCancel();
            else
                stopCts.TryCancel();
        }
    }

    public string GetServiceStoragePath() => Paths.StoragePath;

    public IDisposable TakeServiceLock() => TakeLock(Paths.StoragePath);

    public static IDisposable TakeLock(string storagePath)
    {
        // The folder may not exist on a first run, and the lock file cannot be created without it.
        Directory.CreateDirectory(storagePath);
        try
        {
            return new InstanceLockFile(Path.Combine(storagePath, ServiceLockFileName));
        }
        catch (IOException ex) when (InstanceLockFile.IsHeld(ex))
        {
            // Only an IOException that InstanceLockFile.IsHeld recognises becomes
            // AnotherInstanceIsRunningException; any other IOException passes through unchanged.
            throw new AnotherInstanceIsRunningException($"Another NorbeLia service runs on {storagePath}.", ex);
        }
    }
}
