/*
 * A service for one test, in this process: its storage, settings and accounts in a temp folder,
 * the Linux platform with its paths moved there, and an update server on 127.0.0.1. Commands run
 * through the real command tree with their console output captured. Instance starts and stops the
 * in-process service, so the reset of the remote access password can stop and start it.
 */
using Xunit;
using System.CommandLine;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using NorbeLia.AppHosting.Desktop.Daemon.Commands;
using NorbeLia.AppHosting.Desktop.Daemon.Platform;
using NorbeLia.AppHosting.Desktop.Platform;
using NorbeLia.AppHosting.Linux;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NorbeLia.AppHosting.Daemon.Tests;

/// <summary>
/// Commands given this object reach the in-process service for start, stop, restart and the running
/// check, and LinuxDesktopPlatform for everything else.
/// </summary>
public sealed class TestService : IDesktopPlatform, IAppInstanceController, IAsyncDisposable
{
    /// <summary>
    /// The accounts file and CommandTests input share these values; the second account is written
    /// with this secret and backup code.
    /// </summary>
    public const string TotpSecret = "JBFHX9CSUMMI2IFV";
    public const string BackupCode = "12345678";
    private readonly LinuxDesktopPlatform _linux;
    private readonly HttpListener _updateServer = new();
    private CancellationTokenSource? _stopCts;
    private Task<int>? _runTask;

    /// <summary>
    /// Each instance gets its own temp folder; storage, settings, accounts and UI data all sit
    /// below it and are deleted in DisposeAsync.
    /// </summary>
    public string FolderPath { get; } = Directory.CreateTempSubdirectory("nbt-").FullName;
    public string StoragePath => Path.Combine(FolderPath, "storage");
    public string? OfferedVersion { get; set; } = "1.0.0";
    public bool IsUpdateServerUp { get; set; } = true;
    public bool IsAdmin { get; set; } = true;
    public int StartCount { get; private set; }

    public TestService(double idleUpdateWaitSeconds = 60)
    {
        // A port found free is handed to HttpListener, which takes it for the update server.
        var port = FreePort();
        _updateServer.Prefixes.Add($"http://127.0.0.1:{port}/");
        _updateServer.Start();
        // The task is discarded on purpose: it serves requests until the listener is closed.
        _ = ServeUpdates();

        // Passwords are stored as lowercase hex SHA-256 of their UTF-8 bytes. Only the second
        // account has a TOTP secret and a backup code, so only its sign-in needs a second step.
        File.WriteAllText(Path.Combine(FolderPath, "accounts.json"), JsonSerializer.Serialize(new[]
        {
            new { Email = "alice@example.com", UserId = "u1", PasswordHash = Hash("secret1"), TotpSecret = (string?)null, BackupCodes = Array.Empty<string>() },
            new { Email = "bob@example.com", UserId = "u2", PasswordHash = Hash("secret2"), TotpSecret = (string?)TotpSecret, BackupCodes = new[] { BackupCode } }
        }));
        // AppVersion 1.0.0 means the default OfferedVersion is not newer. UpdateInfoUrl points at
        // this instance's listener.
        File.WriteAllText(Path.Combine(FolderPath, "settings.json"), JsonSerializer.Serialize(new
        {
            AppVersion = "1.0.0",
            BuiltInAccessKey = "norbelia://127.0.0.1:443#Test",
            UpdateInfoUrl = $"http://127.0.0.1:{port}/publish.json",
            AccountsFilePath = "accounts.json",
            IdleUpdateWaitSeconds = idleUpdateWaitSeconds
        }));

        // These variables are process-wide and set before LinuxDesktopPlatform is built, so its
        // paths land in this folder; the assembly attribute above turns off parallel tests because
        // of them.
        Environment.SetEnvironmentVariable("NORBELIA_STORAGE", StoragePath);
        Environment.SetEnvironmentVariable("NORBELIA_UI_DATA", Path.Combine(FolderPath, "ui-data"));
        Environment.SetEnvironmentVariable("NORBELIA_SETTINGS", Path.Combine(FolderPath, "settings.json"));
        _linux = new LinuxDesktopPlatform();
    }

    private static string Hash(string password) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(password)));

    private static int FreePort()
    {
        // Binding to port 0 lets the system pick a free port; disposing the listener frees it
        // again.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    private async Task ServeUpdates()
    {
        // Once DisposeAsync closes the listener, GetContextAsync throws and the loop returns.
        while (_updateServer.IsListening)
        {
            HttpListenerContext context;
            try { context = await _updateServer.GetContextAsync(); }
            catch (Exception) { return; }

            // /publish.json gets the version JSON with a relative PackageUrl; any other path gets
            // the installer script.
            var body = context.Request.Url!.AbsolutePath == "/publish.json"
                ? JsonSerializer.Serialize(new { Version = OfferedVersion, PackageUrl = "norbelia.pkg" })
                : "#!/bin/sh\ntouch \"$0.ran\"\n"; // an installer that leaves a file beside itself
            // While the server is marked down, every path answers 503 with no body.
            if (!IsUpdateServerUp)
                context.Response.StatusCode = 503;
            else
                await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(body));
            context.Response.Close();
        }
    }

    // Runs one command line through the real command tree; stdin is given as text.
    public async Task<(int ExitCode, string Out, string Error)> Run(string input, CancellationToken cancellationToken, params string[] args)
    {
        // Console streams are process-wide. They are saved here and put back in finally, so a
        // failing command does not leave them redirected.
        var (oldOut, oldError, oldIn) = (Console.Out, Console.Error, Console.In);
        var (output, error) = (new StringWriter(), new StringWriter());
        try
        {
            Console.SetOut(output);
            Console.SetError(error);
            Console.SetIn(new StringReader(input));
            var parseResult = DaemonCommands.CreateRoot(this).Parse(args);
            // A null ProcessTerminationTimeout turns off System.CommandLine's handling of
            // termination signals for this command run.
            var exitCode = await parseResult.InvokeAsync(new InvocationConfiguration { ProcessTerminationTimeout = null }, cancellationToken);
            return (exitCode, output.ToString(), error.ToString());
        }
        finally
        {
            Console.SetOut(oldOut);
            Console.SetError(oldError);
            Console.SetIn(oldIn);
        }
    }

    public Task<(int ExitCode, string Out, string Error)> Run(params string[] args) =>
        Run("", TestContext.Current.CancellationToken, args);

    // IAppInstanceController: the in-process service.
    public string NotRunningHint => _linux.Instance.NotRunningHint;

    /// <summary>
    /// The service counts as running only while its run task is unfinished and its socket file
    /// exists.
    /// </summary>
    public Task<bool> IsRunning(CancellationToken cancellationToken) =>
        Task.FromResult(_runTask is { IsCompleted: false } && File.Exists(Path.Combine(StoragePath, "norbelia.sock")));

    public async Task Start(bool mayRegister, CancellationToken cancellationToken)
    {
        // Each start gets a new token source, so a start after Stop is not cancelled at once.
        _stopCts = new CancellationTokenSource();
        _runTask = DaemonHostFactory.CreateService().Run(_stopCts.Token, CancellationToken.None);
        StartCount++;
        while (!await IsRunning(cancellationToken))
        {
            // If the run ends before the socket appears, awaiting it rethrows the exception of a
            // failed start.
            if (_runTask.IsCompleted)
                await _runTask;
            await Task.Delay(20, cancellationToken);
        }
    }

    public async Task<int> Stop(CancellationToken cancellationToken)
    {
        // Before any Start both fields are null, and Stop just returns 0.
        _stopCts?.Cancel();
        if (_runTask != null)
            await _runTask.WaitAsync(cancellationToken);
        return 0;
    }

    public async Task<int> Restart(CancellationToken cancellationToken)
    {
        await Stop(cancellationToken);
        await Start(false, cancellationToken);
        return 0;
    }

    public Task<int> ShowStatus(CancellationToken cancellationToken) => _linux.Instance.ShowStatus(cancellationToken);

    public Task<int> ShowOfflineLog(bool follow, int lines, CancellationToken cancellationToken) =>
        _linux.Instance.ShowOfflineLog(follow, lines, cancellationToken);

    // IDesktopPlatform: the Linux platform's, but for the instance and who is an administrator.
    public IAppDesktopPaths Paths => _linux.Paths;
    /// <summary>
    /// Returning this sends the commands' instance calls to the in-process service rather than the
    /// Linux one.
    /// </summary>
    public IAppInstanceController Instance => this;
    public IDaemonChannel Channel => _linux.Channel;
    public ILoopbackPeerCheck PeerCheck => _linux.PeerCheck;
    public IDesktopSession DesktopSession => _linux.DesktopSession;
    public IAppInstanceSetup InstanceSetup => _linux.InstanceSetup;
    public IAppDaemonHostFactory DaemonHostFactory => _linux.DaemonHostFactory;
    /// <summary>
    /// Reads IsAdmin, which tests set to try both outcomes.
    /// </summary>
    public bool IsAdministrator() => IsAdmin;
    public string AdministratorsOnlyMessage => _linux.AdministratorsOnlyMessage;
    public ILoggerProvider CreateConsoleLoggerProvider() => _linux.CreateConsoleLoggerProvider();
    public ILoggerProvider CreateSystemLogLoggerProvider() => _linux.CreateSystemLogLoggerProvider();
    /// <summary>
    /// Does nothing and completes at once.
    /// </summary>
    public Task StartUiAgain(bool startHidden, CancellationToken cancellationToken) => Task.CompletedTask;
    public Task<int> RunKillSwitchOffScript(string scriptPath, CancellationToken cancellationToken) => _linux.RunKillSwitchOffScript(scriptPath, cancellationToken);
    public string GetFirewallCommand(int port) => _linux.GetFirewallCommand(port);
    public Task<int> HostDaemon(DaemonRun run, CancellationToken cancellationToken) => _linux.HostDaemon(run, cancellationToken);
    public string GetServiceStoragePath() => _linux.GetServiceStoragePath();
    public IDisposable TakeServiceLock() => _linux.TakeServiceLock();

    public async ValueTask DisposeAsync()
    {
        // Stops the service first so it is finished before the folder is deleted. Closing the
        // listener then ends ServeUpdates.
        await Stop(CancellationToken.None);
        _updateServer.Close();
        Directory.Delete(FolderPath, true);
    }
}
