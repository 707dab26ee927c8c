/*
 * One window per user. The window's start holds a lock in the UI's data folder and listens on a
 * Unix socket beside it (a socket file left by a window that died is replaced). A later start finds
 * the lock held and hands its request to that window as one JSON line instead of opening another;
 * the window brings itself to front, then imports the access key and quick-launches when asked.
 */
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using NorbeLia.AppHosting.Desktop.Abstractions;
using NorbeLia.AppLogic.App;
using NorbeLia.Net.Toolkit.Extensions;
using NorbeLia.Net.Toolkit.Logging;

namespace NorbeLia.AppHosting.Linux.Desktop;

public sealed class LinuxDesktopInstance : IDisposable
{
    private readonly InstanceLockFile _lockFile;
    private readonly Socket _listener;

    private LinuxDesktopInstance(InstanceLockFile lockFile, Socket listener)
    {
        _lockFile = lockFile;
        _listener = listener;
    }

    private static string SocketPath(string uiDataPath) => Path.Combine(uiDataPath, "window.sock");

    // Null when another window holds the lock.
    public static LinuxDesktopInstance? TryTake(string uiDataPath)
    {
        Directory.CreateDirectory(uiDataPath);
        InstanceLockFile lockFile;
        try
        {
            lockFile = new InstanceLockFile(Path.Combine(uiDataPath, "window.lock"));
        }
        catch (IOException ex) when (InstanceLockFile.IsHeld(ex))
        {
            return null;
        }

        var socketPath = SocketPath(uiDataPath);
        var listener = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
        try
        {
            File.Delete(socketPath);
            listener.Bind(new UnixDomainSocketEndPoint(socketPath));
            listener.Listen();
        }
        catch
        {
            listener.Dispose();
            lockFile.Dispose();
            throw;
        }

        return new LinuxDesktopInstance(lockFile, listener);
    }

    public static async Task HandOver(string uiDataPath, LinuxDesktopHandOver handOver, CancellationToken cancellationToken)
    {
        using var socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
        await socket.ConnectAsync(new UnixDomainSocketEndPoint(SocketPath(uiDataPath)), cancellationToken).Vhc();
        await socket.SendAsync(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(handOver) + "\n"), cancellationToken).Vhc();
    }

    // Answers hand-overs in the background until disposed.
    public void Serve(IDesktopUi ui) => _ = Accept(ui);

    private async Task Accept(IDesktopUi ui)
    {
        while (true)
        {
            Socket socket;
            try
            {
                socket = await _listener.AcceptAsync().Vhc();
            }
            catch (Exception ex) when (ex is ObjectDisposedException or SocketException)
            {
                return;
            }

            try
            {
                using var reader = new StreamReader(new NetworkStream(socket, true));
                var handOver = JsonSerializer.Deserialize<LinuxDesktopHandOver>(await reader.ReadLineAsync().Vhc() ?? "null")
                               ?? throw new InvalidDataException("The hand-over is empty.");
                await ui.BringToFront(CancellationToken.None).Vhc();
                if (handOver.AccessKey != null)
                    await ui.ImportAccessKey(handOver.AccessKey, CancellationToken.None).Vhc();
                if (handOver.IsQuickLaunch)
                    await ui.QuickLaunch(CancellationToken.None).Vhc();
            }
            catch (Exception ex)
            {
                VhLogger.Instance.LogWarning("Could not take a second start's request: {Message}", ex.Message);
            }
        }
    }

    // Disposing the bound socket also removes its file.
    public void Dispose()
    {
        _listener.Dispose();
        _lockFile.Dispose();
    }
}

public class LinuxDesktopHandOver
{
    public string? AccessKey { get; init; }
    public bool IsQuickLaunch { get; init; }
}
