/*
 * Represents one connection returned by IDaemonChannelListener.Accept, holding both its transport
 * stream and the peer's identity. It is disposed asynchronously when the call ends.
 */
namespace NorbeLia.AppHosting.Desktop.Daemon.Platform;

/// <summary>
/// A single accepted connection. Stream is the per-call transport.
/// Identify() returns who's on the other end (uid + supplementary gids on Unix via SO_PEERCRED;
/// SID on Windows from the named-pipe client token). Null when the callee isn't a local user.
/// </summary>
public interface IDaemonChannelCaller : IAsyncDisposable
{
    Stream Stream { get; }
    DaemonCallerInfo Identify();
}
