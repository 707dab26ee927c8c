/*
 * These tests check the app through its API with TestStorage: settings that survive a restart, a
 * premium code on a VPN profile, the order of connection states, always-on connecting at start,
 * and ServiceLogFollower reading the app's log. The restart tests stop one app and start another
 * on the same storage, so the second reads what the first saved.
 */
using NorbeLia.AppLogic.Api.App;
using NorbeLia.AppLogic.Api.Logging;
using NorbeLia.AppLogic.Api.Settings;
using NorbeLia.AppLogic.Api.VpnProfiles;
using NorbeLia.Net.Toolkit.Utils;

namespace NorbeLia.AppLogic.App.Tests;

public class AppTests
{
    private static CancellationToken Ct => TestContext.Current.CancellationToken;

    [Fact]
    public async Task Settings_are_kept_after_a_restart()
    {
        await using var storage = new TestStorage();
        var app = await storage.Start();
        var settings = (await app.Api.App.GetInfo(Ct)).UserSettings;
        settings.KillSwitch = KillSwitchMode.Lockdown;
        settings.CultureCode = "fr";
        // The settings object from GetInfo is changed in place and sent back whole.
        await app.Api.App.SetUserSettings(settings, Ct);
        await storage.Stop(app);

        app = await storage.Start();
        var info = await app.Api.App.GetInfo(Ct);
        Assert.Equal(("NorbeLia", "1.0.0"), (info.Descriptor.AppName, info.Descriptor.Version));
        Assert.Equal(KillSwitchMode.Lockdown, info.UserSettings.KillSwitch);
        // The culture code saved before the restart shows up in the state's CurrentUiCultureInfo.
        Assert.Equal("fr", (await app.Api.App.GetState(Ct)).CurrentUiCultureInfo.Code);
    }

    [Fact]
    public async Task Premium_code_is_set_shown_cleared_and_a_blank_one_refused()
    {
        await using var storage = new TestStorage();
        // With no built-in key, the imported key gives the only profile, and it becomes the
        // current one.
        var app = await storage.Start(builtInAccessKey: null);
        var profiles = app.Api.VpnProfiles;
        var profile = await profiles.ImportAccessKey(TestStorage.AccessKey, Ct);
        Assert.Equal("Home", profile.Name);
        Assert.Equal(profile.VpnProfileId, (await app.Api.App.GetInfo(Ct)).UserSettings.CurrentVpnProfileId);

        // The Patch holds the new value: "ABC" sets the code, " " is refused with
        // ArgumentException, and a null value clears it.
        await profiles.Update(profile.VpnProfileId, new VpnProfileUpdateParams { AccessCode = new Patch<string?>("ABC") }, Ct);
        Assert.Equal("ABC", await profiles.GetAccessCode(profile.VpnProfileId, Ct));
        await Assert.ThrowsAsync<ArgumentException>(() => profiles.Update(profile.VpnProfileId,
            new VpnProfileUpdateParams { AccessCode = new Patch<string?>(" ") }, Ct));
        await profiles.Update(profile.VpnProfileId, new VpnProfileUpdateParams { AccessCode = new Patch<string?>(null) }, Ct);
        Assert.Null(await profiles.GetAccessCode(profile.VpnProfileId, Ct));
    }

    [Fact]
    public async Task Connect_and_disconnect_go_through_the_states()
    {
        await using var storage = new TestStorage();
        var app = await storage.Start();
        var states = new List<AppConnectionState>();
        // Records the app's state on each change, so the list holds states in the order they were
        // seen.
        app.ConnectionStateChanged += (_, _) => states.Add(app.ConnectionState);
        var state = await app.Api.App.GetState(Ct);
        Assert.True(state is { CanConnect: true, IsIdle: true, VpnProfile.Name: "Home" });

        await app.Api.App.Connect(cancellationToken: Ct);
        state = await app.Api.App.GetState(Ct);
        Assert.True(state is { ConnectionState: AppConnectionState.Connected, CanConnect: false, CanDisconnect: true });
        // IsConnectBegunSince(n) tells whether a connect began after count n: it is true for 0,
        // and false for the current ConnectCount because none has begun since.
        Assert.True(app.IsConnectBegunSince(0));
        Assert.False(app.IsConnectBegunSince(app.ConnectCount));

        await app.Api.App.Disconnect(Ct);
        // After Disconnected the state falls back to None.
        Assert.Equal([AppConnectionState.Connecting, AppConnectionState.Connected, AppConnectionState.Disconnected,
            AppConnectionState.None], states);
        Assert.True((await app.Api.App.GetState(Ct)).CanConnect);
    }

    [Fact]
    public async Task Always_on_connects_at_start()
    {
        await using var storage = new TestStorage();
        var app = await storage.Start();
        var settings = (await app.Api.App.GetInfo(Ct)).UserSettings;
        settings.AlwaysOn = true;
        await app.Api.App.SetUserSettings(settings, Ct);
        await storage.Stop(app);

        app = await storage.Start();
        // WaitFor polls the check until it is true, since always-on connects only after start.
        await TestStorage.WaitFor(() => Task.FromResult(app.ConnectionState == AppConnectionState.Connected));
    }

    [Fact]
    public async Task Log_follower_gives_the_last_lines_then_what_was_added()
    {
        await using var storage = new TestStorage();
        var app = await storage.Start();
        await app.Api.App.Connect(cancellationToken: Ct);
        var follower = new ServiceLogFollower();
        // First with 1 returns only the last line of the log. Each Next returns just the lines
        // added since, and "" when nothing was added.
        var first = follower.First(await app.Api.App.Log(Ct), 1);
        Assert.EndsWith("Information: Connected.\n", first);
        Assert.Single(first.TrimEnd('\n').Split('\n'));

        await app.Api.App.Disconnect(Ct);
        Assert.EndsWith("Information: Disconnected.\n", follower.Next(await app.Api.App.Log(Ct)));
        Assert.Equal("", follower.Next(await app.Api.App.Log(Ct)));
    }
}
