/*
 * Checks that a follower read stores the exact state object the App API returned and raises
 * StateRead on the UI thread.
 */
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using NorbeLia.AppHosting.Avalonia.Desktop;
using NorbeLia.AppLogic.Api.App;

namespace NorbeLia.AppHosting.Avalonia.Tests;

public class AppStateFollowerTest
{
    [AvaloniaFact]
    public async Task Read_raises_StateRead_on_the_UI_thread()
    {
        var appApi = new FakeAppApi { State = FakeAppApi.NewState(AppConnectionState.Connected) };
        using var follower = new AvaloniaAppStateFollower(appApi, TimeSpan.FromMinutes(1));
        AppState? read = null;
        follower.StateRead += (_, state) =>
        {
            Assert.True(Dispatcher.UIThread.CheckAccess());
            read = state;
        };

        await follower.Read();
        // Drains jobs queued on the UI dispatcher, so a handler posted there has run before the
        // asserts.
        Dispatcher.UIThread.RunJobs();

        Assert.Same(appApi.State, read);
        Assert.Same(appApi.State, follower.State);
    }
}
