/*
 * Stands in for WatsonWebserver.Core's HttpContextBase, HttpRequestBase and HttpResponseBase
 * (WatsonWebserver is not served here). A context joins a request, a response and the token that
 * ends with the server. The request holds plain data, so one can also be built without a socket.
 */
using System.Collections.Specialized;
using System.Text;

namespace WatsonWebserver.Core;

public abstract class HttpContextBase
{
    public HttpRequestBase Request { get; set; } = null!;
    public HttpResponseBase Response { get; set; } = null!;
    public CancellationToken Token { get; set; }
}

public class SourceDetails(string ipAddress, int port)
{
    public string IpAddress { get; set; } = ipAddress;
    public int Port { get; set; } = port;
}

public class UrlDetails(Uri uri)
{
    public Uri Uri { get; } = uri;
    public string Full => Uri.ToString();
    public string RawWithQuery => Uri.PathAndQuery;
    public string RawWithoutQuery => Uri.AbsolutePath;
    // Filled by a parameter route: {name} in the route gives Parameters["name"].
    public NameValueCollection Parameters { get; } = new(StringComparer.OrdinalIgnoreCase);
}

public abstract class HttpRequestBase
{
    public HttpMethod Method { get; set; }
    public UrlDetails Url { get; set; } = null!;
    public NameValueCollection Headers { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public NameValueCollection Query { get; set; } = new();
    public SourceDetails Source { get; set; } = new("", 0);
    public byte[] DataAsBytes { get; set; } = [];
    public long ContentLength { get; set; }
    public string DataAsString => Encoding.UTF8.GetString(DataAsBytes);

    public string? RetrieveHeaderValue(string key) => Headers.Get(key);
    public bool QuerystringExists(string key) => Query.AllKeys.Contains(key);
    public string? RetrieveQueryValue(string key) => Query.Get(key);
}

public abstract class HttpResponseBase
{
    public int StatusCode { get; set; } = 200;
    public string? ContentType { get; set; }
    public NameValueCollection Headers { get; } = new(StringComparer.OrdinalIgnoreCase);
    public bool ResponseSent { get; protected set; }

    public Task<bool> Send(CancellationToken token = default) => Send([], token);
    public Task<bool> Send(string data, CancellationToken token = default) => Send(Encoding.UTF8.GetBytes(data), token);
    public abstract Task<bool> Send(byte[] data, CancellationToken token = default);
}
