/*
 * The headless Avalonia app the window tests run in, and a fake App part of the API that answers
 * GetState with whatever the test sets.
 */
using Avalonia;
using Avalonia.Headless;
using NorbeLia.AppHosting.Avalonia;
using NorbeLia.AppHosting.Avalonia.Tests;
using NorbeLia.AppLogic.Api.App;
using NorbeLia.AppLogic.Api.Settings;
using NorbeLia.AppLogic.Api.Updaters;

[assembly: AvaloniaTestApplication(typeof(TestApp))]

namespace NorbeLia.AppHosting.Avalonia.Tests;

public class TestApp : NorbeLiaAvaloniaAppBase
{
    /// <summary>
    /// With UseHeadlessDrawing off, drawing goes through the Skia setup that UseSkia configures
    /// instead of the headless platform's own drawing.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<TestApp>()
        .UseSkia()
        .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
}

/// <summary>
/// Connect only counts calls and Disconnect does nothing, while the other members throw
/// NotSupportedException, so a test that reaches them fails.
/// </summary>
internal class FakeAppApi : IAppApi
{
    /// <summary>
    /// Starts idle, with nothing allowed and no profile.
    /// </summary>
    public AppState State { get; set; } = NewState(AppConnectionState.None);
    public int ConnectCount { get; private set; }

    /// <summary>
    /// IsIdle is derived, true only for None, so NewState(Disconnected) is not idle; no profile
    /// name means a null profile, and the UI culture is always en.
    /// </summary>
    public static AppState NewState(AppConnectionState connectionState, bool canConnect = false,
        bool canDisconnect = false, bool isKillSwitchBlocking = false, string? profileName = null) => new()
    {
        ConnectionState = connectionState,
        CanConnect = canConnect,
        CanDisconnect = canDisconnect,
        IsIdle = connectionState == AppConnectionState.None,
        IsKillSwitchBlocking = isKillSwitchBlocking,
        VpnProfile = profileName == null ? null : new() { VpnProfileId = Guid.Empty, Name = profileName },
        CurrentUiCultureInfo = new UiCultureInfo { Code = "en" }
    };

    /// <summary>
    /// Returns the very object in State each time, which lets tests compare with Assert.Same.
    /// </summary>
    public Task<AppState> GetState(CancellationToken cancellationToken) => Task.FromResult(State);

    public Task Connect(Guid? vpnProfileId = null, CancellationToken cancellationToken = default)
    {
        // Lets a test tell that a menu click reached the API.
        ConnectCount++;
        return Task.CompletedTask;
    }

    public Task<AppInfo> GetInfo(CancellationToken cancellationToken) => throw new NotSupportedException();
    public Task SetUserSettings(UserSettings userSettings, CancellationToken cancellationToken) => throw new NotSupportedException();
    /// <summary>
    /// Completes without effect, unlike the other unused members, because the tray's Disconnect
    /// item may call it.
    /// </summary>
    public Task Disconnect(CancellationToken cancellationToken) => Task.CompletedTask;
    public Task<VersionCheckResult> VersionCheck(CancellationToken cancellationToken) => throw new NotSupportedException();
    public Task StartUpdate(CancellationToken cancellationToken) => throw new NotSupportedException();
    public Task CompleteUpdate(CancellationToken cancellationToken) => throw new NotSupportedException();
    public Task<RemoteAccessState> StartRemoteAccess(CancellationToken cancellationToken) => throw new NotSupportedException();
    public Task StopRemoteAccess(CancellationToken cancellationToken) => throw new NotSupportedException();
    public Task<RemoteAccessState> GetRemoteAccess(CancellationToken cancellationToken) => throw new NotSupportedException();
    public Task<string> Log(CancellationToken cancellationToken) => throw new NotSupportedException();
}
