/*
 * Each command through the real command tree against a service this test starts, and the rules
 * the commands rest on: the hello's version and bound, the service lock, the log's fallback.
 */
using Xunit;
using System.Net.Sockets;
using System.Text;
using NorbeLia.AppHosting.Desktop.Daemon.Channel;
using NorbeLia.AppLogic.App;

namespace NorbeLia.AppHosting.Daemon.Tests;

public class CommandTests
{
    private static CancellationToken Ct => TestContext.Current.CancellationToken;

    /// <summary>
    /// The wait in seconds ends up in settings.json as IdleUpdateWaitSeconds. Callers dispose the
    /// service with await using, which stops it and deletes its folder.
    /// </summary>
    private static async Task<TestService> Started(double idleUpdateWaitSeconds = 60)
    {
        var service = new TestService(idleUpdateWaitSeconds);
        await service.Start(false, Ct);
        return service;
    }

    [Fact]
    public async Task AlwaysOn()
    {
        await using var service = await Started();
        // The query with no argument prints what was just set, so the value is read back from the
        // running service.
        Assert.Equal((0, "Always on: on\n", ""), await service.Run("always-on", "on"));
        Assert.Equal((0, "Always on: on\n", ""), await service.Run("always-on"));
        Assert.Equal((0, "Always on: off\n", ""), await service.Run("always-on", "off"));
    }

    [Fact]
    public async Task KillSwitch()
    {
        await using var service = await Started();
        Assert.Equal((0, "Kill switch: until-disconnect\n", ""), await service.Run("kill-switch", "until-disconnect"));
        Assert.Equal((0, "Kill switch: until-disconnect\n", ""), await service.Run("kill-switch"));
    }

    [Fact]
    public async Task PremiumCode()
    {
        await using var service = await Started();
        // A code with spaces around it is saved, but one of only spaces is refused with exit code
        // 1 and the message on stderr.
        Assert.Equal((0, "Premium code saved. Connect with: norbelia connect\n", ""), await service.Run("premium-code", " ABC "));
        Assert.Equal((0, "Premium code: set\n", ""), await service.Run("premium-code"));
        Assert.Equal((0, "Premium code removed.\n", ""), await service.Run("premium-code", "remove"));
        Assert.Equal((0, "Premium code: none\n", ""), await service.Run("premium-code"));
        Assert.Equal((1, "", "That is not a valid premium code.\n"), await service.Run("premium-code", "  "));
    }

    [Fact]
    public async Task RemoteAccess()
    {
        await using var service = await Started();
        var (exitCode, output, _) = await service.Run("remote-access", "on");
        Assert.Equal(0, exitCode);
        Assert.StartsWith("Remote access: on\nOpen this in a browser on the same network: http://", output);
        // The port in the URL and in the ufw command changes from run to run, so only the shape of
        // the output is checked.
        Assert.Matches(@"as an administrator: sudo ufw allow \d+/tcp\n$", output);
        Assert.StartsWith("Remote access: on\n", (await service.Run("remote-access")).Out);
        Assert.Equal((0, "Remote access: off\n", ""), await service.Run("remote-access", "off"));
        Assert.Equal((0, "Remote access: off\n", ""), await service.Run("remote-access"));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task ResetPassword(bool isAdministrator)
    {
        await using var service = await Started();
        service.IsAdmin = isAdministrator;
        // An empty password file is written first so the test can see whether the reset removes
        // it.
        var passwordPath = Path.Combine(service.StoragePath, "remote-access-password.json");
        await File.WriteAllTextAsync(passwordPath, "{}", Ct);

        var (exitCode, output, error) = await service.Run("remote-access", "reset-password");

        if (isAdministrator)
        {
            Assert.Equal((0, ""), (exitCode, error));
            Assert.StartsWith("The remote access password was cleared.", output);
            // StartCount counts calls to TestService.Start: one from Started and one when the
            // reset stops and starts the service through the instance controller.
            Assert.Equal(2, service.StartCount); // stopped and started again
        }
        else
        {
            Assert.Equal((1, "", "Only root can do this: run it again with sudo.\n"), (exitCode, output, error));
            Assert.Equal(1, service.StartCount);
        }

        // The file is removed only for an administrator, and in both cases the service is running
        // at the end.
        Assert.Equal(!isAdministrator, File.Exists(passwordPath));
        Assert.True(await service.IsRunning(Ct));
    }

    [Theory]
    [InlineData("secret1\n", "alice@example.com", 0, "Signed in as alice@example.com.\n", "")]
    [InlineData("secret2\n" + TestService.BackupCode + "\n", "bob@example.com", 0, "Your new backup code, shown only now: ", "")]
    [InlineData("wrong\n", "alice@example.com", 1, "", "The email or the password is wrong.\n")]
    public async Task SignInAndOut(string input, string email, int expectedExitCode, string expectedOutput, string expectedError)
    {
        await using var service = await Started();
        // The input stands for stdin: the password line, then a backup code line for the account
        // that has two-factor. The sign-out that follows succeeds even after a failed sign-in.
        var (exitCode, output, error) = await service.Run(input, Ct, "sign-in", email);
        Assert.Equal((expectedExitCode, expectedError), (exitCode, error));
        Assert.StartsWith(expectedOutput, output);
        Assert.Equal((0, "Signed out.\n", ""), await service.Run("sign-out"));
    }

    [Theory]
    [InlineData("1.0.0", true, 0, "1.0.0 is the latest version.\n", "")]
    [InlineData("1.1.0", true, 0, "Installing 1.1.0: the VPN disconnects, and the service starts again on it. 'status' says when it is back.\n", "")]
    [InlineData("1.1.0", false, 1, "", "Could not check for an update; see the service's log.\n")]
    public async Task Update(string offeredVersion, bool isServerUp, int expectedExitCode, string expectedOutput, string expectedError)
    {
        await using var service = await Started();
        (service.OfferedVersion, service.IsUpdateServerUp) = (offeredVersion, isServerUp);
        // ServeUpdates reads both properties on each request, so changing them after the service
        // has started still affects this command.
        var (exitCode, output, error) = await service.Run("update");
        Assert.Equal((expectedExitCode, expectedError), (exitCode, error));
        // Progress lines, as many as the download's polls saw, come first.
        Assert.EndsWith(expectedOutput, output);
    }

    [Fact]
    public async Task UpdateInstallsItselfWhenIdleAfterUse()
    {
        // A 0.2 second idle wait lets a downloaded update install soon after the app stops being
        // used.
        await using var service = new TestService(idleUpdateWaitSeconds: 0.2) { OfferedVersion = "1.1.0" };
        await service.Start(false, Ct);
        // The served package is a script that touches "$0.ran", so this file appearing beside the
        // downloaded package proves the installer ran.
        var installedPath = Path.Combine(service.StoragePath, "updates", "download", "norbelia.pkg.ran");
        await using var connection = await DaemonChannelConnector.Open(service, Ct);
        // Polls until the download has finished. If it never does, the test's cancellation token
        // ends the wait.
        while ((await connection.Api.App.GetState(Ct)).UpdaterStatus?.UpdateState?.Stage != AppLogic.Api.Updaters.AppUpdateStage.Downloaded)
            await Task.Delay(50, Ct);

        Assert.Equal((0, "Connection: Connected\n", ""), await service.Run("connect"));
        Assert.False(File.Exists(installedPath)); // in use
        await connection.Api.App.Disconnect(Ct);
        // After the disconnect the idle wait runs out and the installer runs. The loop polls for
        // its marker file.
        while (!File.Exists(installedPath))
            await Task.Delay(50, Ct);
    }

    [Fact]
    public async Task LogAndFollow()
    {
        await using var service = await Started();
        var (exitCode, output, _) = await service.Run("log", "-n", "1");
        // "-n 1" gives exactly one newline-terminated line.
        Assert.Equal((0, 1), (exitCode, output.Count(x => x == '\n')));

        using var followCts = CancellationTokenSource.CreateLinkedTokenSource(Ct);
        // This is not awaited: the follow keeps running while a separate channel connects. The 1.5
        // second delay gives it time to print "Connected." before cancellation, and it still exits
        // with 0.
        var follow = service.Run("", followCts.Token, "log", "--follow", "-n", "0");
        await using (var connection = await DaemonChannelConnector.Open(service, Ct))
            await connection.Api.App.Connect(null, Ct);
        await Task.Delay(1500, Ct);
        followCts.Cancel();
        (exitCode, output, _) = await follow;
        Assert.Equal(0, exitCode);
        Assert.Contains("Connected.", output);
    }

    [Fact]
    public async Task LogFallsBackToTheFile()
    {
        await using var service = await Started();
        // With the service stopped, log prints NotRunningHint on stderr but still exits with 0 and
        // reads the log file, which holds the service's "stopped." line.
        await service.Stop(Ct);
        var (exitCode, output, error) = await service.Run("log", "-n", "1");
        Assert.Equal((0, service.NotRunningHint + "\n"), (exitCode, error));
        Assert.Contains("stopped.", output);
    }

    [Fact]
    public async Task Status()
    {
        await using var service = new TestService();
        // Goes up five folders from the test binaries to the stubs folder and puts it first on
        // PATH, so "systemctl" is looked up there. NORBELIA_SYSTEMCTL_DIR is set to the test's
        // folder.
        var stubPath = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/systemctl"));
        var path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", stubPath + ":" + path);
        Environment.SetEnvironmentVariable("NORBELIA_SYSTEMCTL_DIR", service.FolderPath);
        try
        {
            // The stand-in's answer for a unit that does not run.
            Assert.Equal(3, (await service.Run("status")).ExitCode);
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", path);
        }
    }

    [Fact]
    public async Task ServiceDown()
    {
        await using var service = new TestService();
        // The service was never started, so connect fails with exit code 1 and the hint.
        Assert.Equal((1, "", service.NotRunningHint + "\n"), await service.Run("connect"));
    }

    [Fact]
    public async Task HostRunsUntilStopped()
    {
        await using var service = new TestService();
        var devStorage = Path.Combine(service.FolderPath, "dev");
        using var stopCts = CancellationTokenSource.CreateLinkedTokenSource(Ct);
        // The host command on its own storage folder runs until its token is cancelled. It creates
        // norbelia.sock while it serves, exits with 0 and removes the socket when cancelled.
        var host = service.Run("", stopCts.Token, "host", "--storage", devStorage);
        while (!File.Exists(Path.Combine(devStorage, "norbelia.sock")))
            await Task.Delay(20, Ct);

        stopCts.Cancel();
        Assert.Equal(0, (await host).ExitCode);
        Assert.False(File.Exists(Path.Combine(devStorage, "norbelia.sock")));
    }

    [Fact]
    public async Task HostRefusedWhileTheServiceLockIsHeld()
    {
        await using var service = await Started();
        // Started already holds the service lock on StoragePath, so a second host refuses to start
        // and names that path.
        var (exitCode, _, error) = await service.Run("host");
        Assert.Equal((1, $"Another NorbeLia service runs on {service.StoragePath}.\n"), (exitCode, error));
    }

    [Theory]
    [InlineData("{\"Version\":\"0\"}\n", true)]
    [InlineData(null, false)] // past the bound
    public async Task Hello(string? hello, bool isAnswered)
    {
        await using var service = await Started();
        using var socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
        await socket.ConnectAsync(new UnixDomainSocketEndPoint(Path.Combine(service.StoragePath, "norbelia.sock")), Ct);
        // Sends either a hello line with version "0", which gets a refusal back, or MaxHelloLength
        // + 1 bytes of 'x' with no newline, which goes past the bound and gets no answer.
        await socket.SendAsync(Encoding.UTF8.GetBytes(hello ?? new string('x', DaemonChannelServer.MaxHelloLength + 1)), Ct);

        // Refused or dropped, the service closes the connection after its answer, if any.
        var answer = new StringBuilder();
        var buffer = new byte[4096];
        int read;
        try
        {
            // Reads until the service closes its end, shown by a read of 0 bytes, or resets the
            // connection.
            while ((read = await socket.ReceiveAsync(buffer, Ct)) > 0)
                answer.Append(Encoding.UTF8.GetString(buffer, 0, read));
        }
        catch (SocketException ex) when (ex.SocketErrorCode == SocketError.ConnectionReset)
        {
            // Closed with the rest of the line unread.
        }

        if (isAnswered)
            Assert.StartsWith("{\"RefusalMessage\":\"This command is of another version", answer.ToString());
        else
            Assert.Equal("", answer.ToString());
    }
}
