/*
 * A request context built without a socket, so a caller can come from another device's address
 * while the tests only ever talk to 127.0.0.1. The response keeps what was sent.
 */
using System.Text;
using System.Web;
using WatsonWebserver.Core;
using HttpMethod = WatsonWebserver.Core.HttpMethod;

namespace NorbeLia.AppLogic.WebHost.Tests;

/// <summary>
/// Extends the web server's context so tests can call WebHostAccess directly with any method, path,
/// cookie and form body.
/// </summary>
internal sealed class RequestContext : HttpContextBase
{
    /// <summary>
    /// The same Host is used for the URL and the Host header, and tests build pairing links for it,
    /// so each request is addressed to the server itself.
    /// </summary>
    public const string Host = "192.0.2.1";

    public RequestContext(HttpMethod method, string pathAndQuery, string? cookie = null, string? form = null)
    {
        var uri = new Uri($"http://{Host}:8080{pathAndQuery}");
        var data = Encoding.UTF8.GetBytes(form ?? "");
        // The source is a different address from Host, so access treats the caller as another
        // device, and that source is what ConnectedDevices lists.
        Request = new TestRequest
        {
            Method = method,
            Url = new UrlDetails(uri),
            Query = HttpUtility.ParseQueryString(uri.Query),
            Source = new SourceDetails("192.0.2.10", 50000),
            DataAsBytes = data,
            ContentLength = data.Length
        };
        Request.Headers["Host"] = $"{Host}:8080";
        if (cookie != null) Request.Headers["Cookie"] = cookie;
        Response = new TestResponse();
    }

    public string Body => ((TestResponse)Response).Body;

    private sealed class TestRequest : HttpRequestBase;

    private sealed class TestResponse : HttpResponseBase
    {
        public string Body { get; private set; } = "";

        /// <summary>
        /// Keeps the sent bytes as a UTF-8 string and marks the response as sent, without writing
        /// anywhere.
        /// </summary>
        public override Task<bool> Send(byte[] data, CancellationToken token = default)
        {
            ResponseSent = true;
            Body = Encoding.UTF8.GetString(data);
            return Task.FromResult(true);
        }
    }
}
