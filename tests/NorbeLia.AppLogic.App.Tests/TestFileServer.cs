/*
 * Serves files from memory over HTTP on 127.0.0.1, standing in for the update server in tests.
 * A path it does not have answers 404.
 */
using System.Net;

namespace NorbeLia.AppLogic.App.Tests;

/// <summary>
/// Closing the listener in Dispose makes the pending GetContextAsync throw, and the catch then ends
/// the serve loop.
/// </summary>
internal sealed class TestFileServer : IDisposable
{
    private readonly HttpListener _listener = new();
    /// <summary>
    /// The server keeps the caller's dictionary by reference, so a file added after start is served
    /// by later requests, as the retry test relies on.
    /// </summary>
    private readonly Dictionary<string, byte[]> _files;

    public TestFileServer(Dictionary<string, byte[]> files, int? port = null)
    {
        _files = files;
        Port = port ?? TestStorage.FreePort();
        _listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
        _listener.Start();
        // The loop is started without being awaited, and it handles one request at a time.
        _ = Serve();
    }

    public int Port { get; }
    public Uri Url(string path) => new($"http://127.0.0.1:{Port}/{path}");

    private async Task Serve()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception)
            {
                return;
            }

            using var response = context.Response;
            // The key is the URL path without its leading slash, so Url("update.pkg") serves
            // files["update.pkg"]. AbsolutePath excludes any query string.
            if (_files.TryGetValue(context.Request.Url!.AbsolutePath.TrimStart('/'), out var content))
            {
                response.ContentLength64 = content.Length;
                await response.OutputStream.WriteAsync(content);
            }
            else
                response.StatusCode = 404;
        }
    }

    public void Dispose() => _listener.Close();
}
