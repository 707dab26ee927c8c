/*
 * Stands in for WatsonWebserver.Webserver (WatsonWebserver is not served here): listens on one
 * address and port and hands each request, in parallel, to the route tables. It reads HTTP/1.1
 * itself over a TcpListener rather than through System.Net.HttpListener, because HttpListener
 * matches the Host header on its own and answers 404 before any hook runs, which would leave the
 * web host's own Host check (403) and `localhost` on the loopback listener unreachable. One request
 * per connection: each reply closes it. A handler that sends nothing gets an empty reply, one that
 * throws gets a 500 if nothing was sent yet.
 */
using System.Collections.Specialized;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Web;
using WatsonWebserver.Core;
using HttpMethod = WatsonWebserver.Core.HttpMethod;

namespace WatsonWebserver;

public class Webserver(WebserverSettings settings, Func<HttpContextBase, Task> defaultRoute) : IDisposable
{
    private const int MaxHeaderBytes = 64 * 1024;
    private const int MaxBodyBytes = 16 * 1024 * 1024;
    // A caller that has not sent its whole request by then is dropped.
    private static readonly TimeSpan ReadTimeout = TimeSpan.FromSeconds(30);
    private TcpListener? _listener;
    private CancellationTokenSource? _cts;

    public WebserverSettings Settings { get; } = settings;
    public RoutingManager Routes { get; } = new(defaultRoute);

    public void Start(CancellationToken token = default)
    {
        _listener = new TcpListener(IPAddress.Parse(Settings.Hostname), Settings.Port);
        _listener.Start();
        _cts = CancellationTokenSource.CreateLinkedTokenSource(token);
        _ = Accept(_listener, _cts.Token);
    }

    private async Task Accept(TcpListener listener, CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            TcpClient client;
            try
            {
                client = await listener.AcceptTcpClientAsync(token).ConfigureAwait(false);
            }
            catch (Exception) when (token.IsCancellationRequested)
            {
                return;
            }
            catch (SocketException)
            {
                continue;
            }

            _ = Task.Run(() => Handle(client, token), CancellationToken.None);
        }
    }

    private async Task Handle(TcpClient client, CancellationToken token)
    {
        using var _ = client;
        try
        {
            var stream = client.GetStream();
            using var readTimeout = CancellationTokenSource.CreateLinkedTokenSource(token);
            readTimeout.CancelAfter(ReadTimeout);
            var request = await ReadRequest(stream, (IPEndPoint)client.Client.LocalEndPoint!,
                (IPEndPoint)client.Client.RemoteEndPoint!, readTimeout.Token).ConfigureAwait(false);
            var ctx = new HttpContext(request, new HttpResponse(stream, request?.Method == HttpMethod.HEAD), token);
            if (request is null)
            {
                ctx.Response.StatusCode = 400;
                await ctx.Response.Send(token).ConfigureAwait(false);
                return;
            }

            try
            {
                await Routes.Handle(ctx).ConfigureAwait(false);
            }
            catch (Exception) when (!ctx.Response.ResponseSent)
            {
                ctx.Response.StatusCode = 500;
            }

            if (!ctx.Response.ResponseSent)
                await ctx.Response.Send(token).ConfigureAwait(false);
        }
        catch (Exception)
        {
            // The caller went away, sent too much or too slowly, or the server stopped.
        }
    }

    // Null for a request that cannot be read as HTTP.
    private static async Task<HttpRequest?> ReadRequest(NetworkStream stream, IPEndPoint local, IPEndPoint remote,
        CancellationToken token)
    {
        // The head ends at the first empty line; anything read past it is the start of the body.
        var buffer = new byte[MaxHeaderBytes];
        var length = 0;
        int headEnd;
        while ((headEnd = buffer.AsSpan(0, length).IndexOf("\r\n\r\n"u8)) < 0)
        {
            if (length == buffer.Length) return null;
            var read = await stream.ReadAsync(buffer.AsMemory(length), token).ConfigureAwait(false);
            if (read == 0) return null;
            length += read;
        }

        var lines = Encoding.ASCII.GetString(buffer, 0, headEnd).Split("\r\n");
        var requestLine = lines[0].Split(' ');
        if (requestLine.Length != 3 || !requestLine[1].StartsWith('/') ||
            !Enum.TryParse<HttpMethod>(requestLine[0], false, out var method))
            return null;

        var headers = new NameValueCollection(StringComparer.OrdinalIgnoreCase);
        foreach (var line in lines.Skip(1))
        {
            var colon = line.IndexOf(':');
            if (colon <= 0) return null;
            headers.Add(line[..colon].Trim(), line[(colon + 1)..].Trim());
        }

        var contentLength = long.TryParse(headers.Get("Content-Length"), out var value) ? value : 0;
        if (contentLength is < 0 or > MaxBodyBytes) return null;
        var body = new byte[contentLength];
        var buffered = Math.Min(length - headEnd - 4, body.Length);
        buffer.AsSpan(headEnd + 4, buffered).CopyTo(body);
        await stream.ReadExactlyAsync(body.AsMemory(buffered), token).ConfigureAwait(false);

        // The URL names the address the request came in on; the Host header stays a header.
        var uri = new Uri($"http://{local}{requestLine[1]}");
        return new HttpRequest
        {
            Method = method,
            Url = new UrlDetails(uri),
            Headers = headers,
            Query = HttpUtility.ParseQueryString(uri.Query),
            Source = new SourceDetails(remote.Address.ToString(), remote.Port),
            DataAsBytes = body,
            ContentLength = contentLength
        };
    }

    public void Stop()
    {
        _cts?.Cancel();
        _listener?.Stop();
    }

    public void Dispose()
    {
        Stop();
        _listener?.Dispose();
        _cts?.Dispose();
    }

    private class HttpContext : HttpContextBase
    {
        public HttpContext(HttpRequest? request, HttpResponse response, CancellationToken token)
        {
            Request = request!;
            Response = response;
            Token = token;
        }
    }

    private class HttpRequest : HttpRequestBase;

    private class HttpResponse(Stream stream, bool isHead) : HttpResponseBase
    {
        public override async Task<bool> Send(byte[] data, CancellationToken token = default)
        {
            if (ResponseSent)
                return false;

            ResponseSent = true;
            var head = new StringBuilder($"HTTP/1.1 {StatusCode} {(HttpStatusCode)StatusCode}\r\n");
            if (ContentType is not null)
                head.Append($"Content-Type: {ContentType}\r\n");
            foreach (var key in Headers.AllKeys.OfType<string>())
            foreach (var value in Headers.GetValues(key) ?? [])
                head.Append($"{key}: {value}\r\n");
            head.Append($"Content-Length: {data.Length}\r\nConnection: close\r\n\r\n");

            await stream.WriteAsync(Encoding.ASCII.GetBytes(head.ToString()), token).ConfigureAwait(false);
            if (!isHead)
                await stream.WriteAsync(data, token).ConfigureAwait(false);
            await stream.FlushAsync(token).ConfigureAwait(false);
            return true;
        }
    }
}
