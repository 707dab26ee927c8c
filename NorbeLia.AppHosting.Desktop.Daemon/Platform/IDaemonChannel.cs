/*
 * One object serves both ends of the local channel. The daemon awaits Listen and then accepts
 * callers from the listener, while a client awaits Connect for a raw stream.
 */
namespace NorbeLia.AppHosting.Desktop.Daemon.Platform;

/// <summary>
/// Server-side abstraction over a local IPC channel between the daemon and client(s).
/// Hides how the channel is created (UDS file, TCP loopback, named pipe, App Group container)
/// from the daemon's accept loop.
/// </summary>
public interface IDaemonChannel
{
    Task<IDaemonChannelListener> Listen(CancellationToken cancellationToken);

    // client-side counterpart: open a connection to the daemon's listener
    Task<Stream> Connect(CancellationToken cancellationToken);
}
