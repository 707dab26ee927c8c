/*
 * These tests check that a second start hands its request to the window that already holds the UI
 * data folder, and that a lock and socket left by a dead window do not block the next one. The
 * running window is a LinuxDesktopInstance taken with TryTake and served by a RecordingUi, which
 * records the calls in order. The second start goes either through the command root with
 * LinuxDesktopWindow attached, or straight through HandOver.
 */
using System.CommandLine;
using NorbeLia.AppHosting.Desktop.Abstractions;
using NorbeLia.AppHosting.Desktop.Daemon.Commands;
using NorbeLia.AppHosting.Linux.Desktop;
using NorbeLia.Net.Toolkit.Logging;
using Xunit;

namespace NorbeLia.AppHosting.Daemon.Tests;

public class WindowHandOverTests
{
    private static CancellationToken Ct => TestContext.Current.CancellationToken;

    // The running window's UI: records what a hand-over asks of it.
    private sealed class RecordingUi : IDesktopUi
    {
        public List<string> Calls { get; } = [];
        public TaskCompletionSource QuickLaunched { get; } = new();
        public void Run(DesktopUiParams uiParams, CancellationToken cancellationToken) => throw new NotSupportedException();
        public void RunMessage(DesktopUiMessageParams messageParams, CancellationToken cancellationToken) => throw new NotSupportedException();
        public Task BringToFront(CancellationToken cancellationToken) { Calls.Add("front"); return Task.CompletedTask; }
        public Task ImportAccessKey(string accessKey, CancellationToken cancellationToken) { Calls.Add(accessKey); return Task.CompletedTask; }
        /// <summary>
        /// Quick launch is the last expected call. The test waits on this before checking the list.
        /// </summary>
        public Task QuickLaunch(CancellationToken cancellationToken) { Calls.Add("quick launch"); QuickLaunched.SetResult(); return Task.CompletedTask; }
    }

    [Fact]
    public async Task SecondStartHandsItsRequestToTheRunningWindow()
    {
        await using var service = new TestService();
        using var window = LinuxDesktopInstance.TryTake(service.Paths.UiDataPath)!;
        var ui = new RecordingUi();
        window.Serve(ui);

        var root = DaemonCommands.CreateRoot(service);
        LinuxDesktopWindow.Attach(root, service);
        // VhLogger.Instance is process-wide. It is saved and put back in finally, so any logger
        // the command run installs does not reach later tests.
        var logger = VhLogger.Instance;
        try
        {
            const string accessKey = "norbelia://127.0.0.1:4443#Second";
            Assert.Equal(0, await root.Parse(["--access-key", accessKey, "--quick-launch"]).InvokeAsync(cancellationToken: Ct));
            await ui.QuickLaunched.Task.WaitAsync(Ct);
            // The running window comes to the front first, then takes the access key, then
            // quick-launches.
            Assert.Equal(["front", accessKey, "quick launch"], ui.Calls);
        }
        finally
        {
            VhLogger.Instance = logger;
        }
    }

    [Fact]
    public async Task LockAndSocketLeftByAWindowThatDiedDoNotStopTheNext()
    {
        var path = Directory.CreateTempSubdirectory("nbw-").FullName;
        try
        {
            // Empty files stand where a window that died would have left its lock and socket.
            File.WriteAllText(Path.Combine(path, "window.lock"), "");
            File.WriteAllText(Path.Combine(path, "window.sock"), "");

            using (var window = LinuxDesktopInstance.TryTake(path)!)
            {
                // While the first window holds the folder, a second TryTake returns null.
                Assert.Null(LinuxDesktopInstance.TryTake(path));
                var ui = new RecordingUi();
                window.Serve(ui);
                await LinuxDesktopInstance.HandOver(path, new LinuxDesktopHandOver { IsQuickLaunch = true }, Ct);
                await ui.QuickLaunched.Task.WaitAsync(Ct);
            }

            // After the first window is disposed, the folder can be taken again.
            using var next = LinuxDesktopInstance.TryTake(path);
            Assert.NotNull(next);
        }
        finally
        {
            Directory.Delete(path, true);
        }
    }
}
