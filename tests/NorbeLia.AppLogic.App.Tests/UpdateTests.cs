/*
 * Drives the app's updater end to end against a TestFileServer that serves a publish.json naming
 * the package and installation page by relative URLs. Each test starts an app on its own
 * TestStorage, which reports version 1.0.0, pointed at that publish.json. Downloads run in the
 * background, so tests poll with WaitForDownload until the stage is Downloaded or Failed. Failure
 * cases then make the file available and call RetryMissedUpdate.
 */
using System.Text;
using NorbeLia.AppLogic.Api.Updaters;

namespace NorbeLia.AppLogic.App.Tests;

public class UpdateTests
{
    // An installer that leaves a file beside itself, long enough for the download to take a few reads.
    private static readonly byte[] Package = Encoding.UTF8.GetBytes(
        "#!/bin/sh\ntouch \"$0.ran\"\n#" + new string('-', 300_000) + "\n");
    private static CancellationToken Ct => TestContext.Current.CancellationToken;

    /// <summary>
    /// publish.json is always served, and update.pkg is added only when hasPackage is true, so
    /// leaving it out gives a 404 on download. The $$ raw string uses doubled braces for
    /// interpolation and leaves the JSON's single braces literal.
    /// </summary>
    private static Dictionary<string, byte[]> Files(string version, bool hasPackage = true, byte[]? package = null)
    {
        var files = new Dictionary<string, byte[]>
        {
            ["publish.json"] = Encoding.UTF8.GetBytes(
                $$"""{"Version": "{{version}}", "PackageUrl": "update.pkg", "InstallationPageUrl": "index.html"}""")
        };
        if (hasPackage)
            files["update.pkg"] = package ?? Package;
        return files;
    }

    /// <summary>
    /// Returns the last state read, which may be Failed. The null-forgiving return holds because
    /// WaitFor evaluates the condition once more inside its assertion, which sets state to a
    /// finished, non-null value.
    /// </summary>
    private static async Task<AppUpdateState> WaitForDownload(NorbeLiaApp app)
    {
        AppUpdateState? state = null;
        await TestStorage.WaitFor(async () =>
        {
            state = (await app.Api.App.GetState(Ct)).UpdaterStatus?.UpdateState;
            return state?.Stage is AppUpdateStage.Downloaded or AppUpdateStage.Failed;
        });
        return state!;
    }

    [Fact]
    public async Task Newer_version_is_downloaded_and_installed()
    {
        using var server = new TestFileServer(Files("1.1.0"));
        await using var storage = new TestStorage();
        var app = await storage.Start(updateInfoUrl: server.Url("publish.json"));

        Assert.Equal(VersionCheckResult.RemoteNewer, await app.Api.App.VersionCheck(Ct));
        await app.Api.App.StartUpdate(Ct);
        var state = await WaitForDownload(app);
        // Both byte counts equal the package length, so progress reached the full size that the
        // server sent as ContentLength64.
        Assert.Equal((AppUpdateStage.Downloaded, Package.Length, Package.Length),
            (state.Stage, state.DownloadedBytes, state.TotalBytes));
        // The relative InstallationPageUrl from publish.json comes back resolved against the
        // publish.json URL.
        Assert.Equal(server.Url("index.html"), (await app.Api.App.GetState(Ct)).UpdaterStatus!.PublishInfo!.InstallationPageUrl);

        // Not while a connect has begun since the idle wait started.
        await app.Updater.InstallDownloadedUpdate(() => false, Ct);
        // The package is a shell script that touches a file named after itself with .ran appended,
        // and the last line waits for that file in the download folder.
        await app.Api.App.CompleteUpdate(Ct);
        Assert.Equal(AppUpdateStage.ReadyToRestart, (await app.Api.App.GetState(Ct)).UpdaterStatus!.UpdateState!.Stage);
        await TestStorage.WaitFor(() => Task.FromResult(File.Exists(Path.Combine(storage.Path, "updates", "download", "update.pkg.ran"))));
    }

    [Fact]
    public async Task Package_that_cannot_be_started_fails_the_install()
    {
        // A thousand zero bytes have no script header, so the OS refuses to execute them with the
        // error asserted below.
        using var server = new TestFileServer(Files("1.1.0", package: new byte[1000]));
        await using var storage = new TestStorage();
        var app = await storage.Start(updateInfoUrl: server.Url("publish.json"));

        Assert.Equal(AppUpdateStage.Downloaded, (await WaitForDownload(app)).Stage);
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => app.Api.App.CompleteUpdate(Ct));
        Assert.Equal("Could not start the installer of 1.1.0: Exec format error", ex.Message);
        // A failed start leaves the stage at Downloaded rather than Failed.
        Assert.Equal(AppUpdateStage.Downloaded, (await app.Api.App.GetState(Ct)).UpdaterStatus!.UpdateState!.Stage);
    }

    /// <summary>
    /// Against the app's 1.0.0, "1.0" must count as the same version and 0.9.5 as older. Neither
    /// starts an update, so UpdaterStatus stays null.
    /// </summary>
    [Theory]
    [InlineData("1.0", VersionCheckResult.Same)]
    [InlineData("0.9.5", VersionCheckResult.RemoteOlder)]
    public async Task Version_not_newer_offers_nothing(string version, VersionCheckResult expected)
    {
        using var server = new TestFileServer(Files(version));
        await using var storage = new TestStorage();
        var app = await storage.Start(updateInfoUrl: server.Url("publish.json"));

        Assert.Equal(expected, await app.Api.App.VersionCheck(Ct));
        Assert.Null((await app.Api.App.GetState(Ct)).UpdaterStatus);
    }

    [Fact]
    public async Task Failed_download_is_reported_then_retried()
    {
        var files = Files("1.1.0", hasPackage: false);
        using var server = new TestFileServer(files);
        await using var storage = new TestStorage();
        var app = await storage.Start(updateInfoUrl: server.Url("publish.json"));

        // The start's check already downloads in the background.
        var state = await WaitForDownload(app);
        Assert.Equal(AppUpdateStage.Failed, state.Stage);
        Assert.Contains("404", state.ErrorMessage);

        // Adding the package to the dictionary the server already holds makes the next request
        // succeed without restarting the server.
        files["update.pkg"] = Package;
        await app.Updater.RetryMissedUpdate(Ct);
        Assert.Equal(AppUpdateStage.Downloaded, (await WaitForDownload(app)).Stage);
    }

    [Fact]
    public async Task Unreachable_update_server_is_unknown_then_retried()
    {
        // Nothing listens on this port yet, so the check cannot connect and reports Unknown.
        var port = TestStorage.FreePort();
        await using var storage = new TestStorage();
        var app = await storage.Start(updateInfoUrl: new Uri($"http://127.0.0.1:{port}/publish.json"));

        Assert.Equal(VersionCheckResult.Unknown, await app.Api.App.VersionCheck(Ct));
        Assert.Null((await app.Api.App.GetState(Ct)).UpdaterStatus);

        // The server then binds the same port the app was configured with, so the retry reaches
        // it.
        using var server = new TestFileServer(Files("1.1.0"), port);
        await app.Updater.RetryMissedUpdate(Ct);
        Assert.Equal(AppUpdateStage.Downloaded, (await WaitForDownload(app)).Stage);
    }
}
