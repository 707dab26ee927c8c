/*
 * A headless service: remote access stays on behind a password, which the page sets through its one
 * API route.
 */
using System.Net;
using NorbeLia.AppLogic.App.WebHosting;

namespace NorbeLia.AppLogic.WebHost.Tests;

public class KeptRemoteAccessTests
{
    [Fact]
    public async Task PasswordRoute_SetsIt_RemoteAccessStaysOn()
    {
        await using var web = await TestWebApp.Create(isRemoteAccessKept: true);
        const string path = "/api/remote-access/password";
        // Without the bearer token the route answers 401. With the token, an empty password gives
        // 400 and a non-empty one gives 204.
        Assert.Equal(HttpStatusCode.Unauthorized, (await web.Send(HttpMethod.Post, path, body: """{"password":"x"}""")).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await web.Send(HttpMethod.Post, path, web.Token, body: """{"password":""}""")).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await web.Send(HttpMethod.Post, path, web.Token, body: """{"password":"x"}""")).StatusCode);
        // A fresh instance over the same storage path sees the password as set, so the route wrote
        // it to storage.
        Assert.True(new RemoteAccessPassword(web.App.Options.StoragePath).IsSet);

        var before = await web.App.Api.App.GetRemoteAccess(CancellationToken.None);
        // With remote access kept, a stop request leaves the always-on flag, the active state and
        // the URLs as they were.
        await web.App.Api.App.StopRemoteAccess(CancellationToken.None);
        var after = await web.App.Api.App.GetRemoteAccess(CancellationToken.None);
        Assert.True(after.IsAlwaysOn);
        Assert.Equal(before.IsActive, after.IsActive);
        Assert.Equal(before.Urls, after.Urls);
    }
}
