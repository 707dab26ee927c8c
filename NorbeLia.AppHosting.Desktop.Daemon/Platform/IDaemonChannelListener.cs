/*
 * Obtained from IDaemonChannel.Listen, then awaited repeatedly through Accept, which returns one
 * IDaemonChannelCaller per incoming connection.
 */
namespace NorbeLia.AppHosting.Desktop.Daemon.Platform;

/// <summary>Per-OS transport that receives incoming connections from clients.</summary>
public interface IDaemonChannelListener : IAsyncDisposable
{
    Task<IDaemonChannelCaller> Accept(CancellationToken cancellationToken);
}
