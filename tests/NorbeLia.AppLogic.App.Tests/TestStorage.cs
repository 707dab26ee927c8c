/*
 * A storage folder for one test, with the apps started on it; disposing stops the apps and
 * deletes the folder. Tests run one at a time, since the app sets the process-wide logger.
 */
using System.Net;
using System.Net.Sockets;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NorbeLia.AppLogic.App.Tests;

internal sealed class TestStorage : IAsyncDisposable
{
    public const string AccessKey = "norbelia://127.0.0.1:4443#Home";
    private readonly List<NorbeLiaApp> _apps = [];

    public string Path { get; } = Directory.CreateTempSubdirectory("norbelia-app-test-").FullName;

    public async Task<NorbeLiaApp> Start(string? builtInAccessKey = AccessKey, Uri? updateInfoUrl = null,
        string? accountsFilePath = null)
    {
        var app = await NorbeLiaApp.Create(new NorbeLiaAppOptions
        {
            StoragePath = Path,
            AppVersion = "1.0.0",
            BuiltInAccessKey = builtInAccessKey,
            UpdateInfoUrl = updateInfoUrl,
            AccountsFilePath = accountsFilePath
        }, TestContext.Current.CancellationToken);
        _apps.Add(app);
        return app;
    }

    public async Task Stop(NorbeLiaApp app)
    {
        _apps.Remove(app);
        await app.DisposeAsync();
    }

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    // Polls until the condition holds, for at most five seconds.
    public static async Task WaitFor(Func<Task<bool>> condition)
    {
        for (var i = 0; i < 100 && !await condition(); i++)
            await Task.Delay(50);
        Assert.True(await condition());
    }

    public async ValueTask DisposeAsync()
    {
        foreach (var app in _apps)
            await app.DisposeAsync();
        Directory.Delete(Path, true);
    }
}
