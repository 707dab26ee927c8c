/*
 * The control channel on Linux: a Unix domain socket in the service's storage. The service binds
 * it (a socket file left by a service that died is replaced; the service lock keeps out a second
 * service) and lets every local user connect; a caller is identified by the peer credentials the
 * kernel gives (SO_PEERCRED), and root is the administrator.
 */
using System.Net.Sockets;
using NorbeLia.AppHosting.Desktop.Daemon.Platform;
using NorbeLia.Net.Toolkit.Extensions;

namespace NorbeLia.AppHosting.Linux;

public class UnixSocketDaemonChannel(string socketPath) : IDaemonChannel
{
    public Task<IDaemonChannelListener> Listen(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        Directory.CreateDirectory(Path.GetDirectoryName(socketPath)!);
        File.Delete(socketPath);
        var socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
        try
        {
            socket.Bind(new UnixDomainSocketEndPoint(socketPath));
            socket.Listen();
            File.SetUnixFileMode(socketPath, (UnixFileMode)0b110_110_110);
        }
        catch
        {
            socket.Dispose();
            throw;
        }

        return Task.FromResult<IDaemonChannelListener>(new Listener(socket));
    }

    public async Task<Stream> Connect(CancellationToken cancellationToken)
    {
        var socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
        try
        {
            await socket.ConnectAsync(new UnixDomainSocketEndPoint(socketPath), cancellationToken).Vhc();
            return new NetworkStream(socket, true);
        }
        catch
        {
            socket.Dispose();
            throw;
        }
    }

    private sealed class Listener(Socket socket) : IDaemonChannelListener
    {
        public async Task<IDaemonChannelCaller> Accept(CancellationToken cancellationToken)
        {
            return new Caller(await socket.AcceptAsync(cancellationToken).Vhc());
        }

        // Disposing the bound socket also removes its file.
        public ValueTask DisposeAsync()
        {
            socket.Dispose();
            return ValueTask.CompletedTask;
        }
    }

    private sealed class Caller(Socket socket) : IDaemonChannelCaller
    {
        private const int SolSocket = 1;
        private const int SoPeerCred = 17;

        public Stream Stream { get; } = new NetworkStream(socket, true);

        // struct ucred { pid_t pid; uid_t uid; gid_t gid; }
        public DaemonCallerInfo Identify()
        {
            Span<byte> credentials = stackalloc byte[12];
            socket.GetRawSocketOption(SolSocket, SoPeerCred, credentials);
            var uid = BitConverter.ToUInt32(credentials[4..8]);
            return new DaemonCallerInfo(UserName(uid), uid == 0);
        }

        // The name /etc/passwd gives the uid, else the uid itself.
        private static string UserName(uint uid)
        {
            var entry = File.ReadLines("/etc/passwd").Select(x => x.Split(':'))
                .FirstOrDefault(x => x.Length > 2 && x[2] == uid.ToString());
            return entry?[0] ?? $"uid {uid}";
        }

        public ValueTask DisposeAsync() => Stream.DisposeAsync();
    }
}
