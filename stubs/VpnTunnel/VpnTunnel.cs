/*
 * Stand-in for the VPN server and its tunnel, which cannot be had here. Compiled into the app
 * (NorbeLia.AppLogic.App), which connects through it. Connect reports Connecting, then Connected
 * after a short delay; Dispose ends the tunnel with Disconnected. No traffic goes anywhere.
 */
using NorbeLia.Net.Toolkit;
using NorbeLia.Net.Toolkit.Extensions;

namespace NorbeLia.Stubs;

internal enum VpnTunnelState
{
    None,
    Connecting,
    Connected,
    Disconnected
}

internal sealed class VpnTunnel(string serverEndPoint, TimeSpan connectDelay) : IDisposable
{
    private readonly Lock _lock = new();
    private readonly CancellationTokenSource _disposeCts = new();

    public string ServerEndPoint { get; } = serverEndPoint;
    public VpnTunnelState State { get; private set; }

    // Raised under the tunnel's lock, so handlers see the states in order.
    public event EventHandler? StateChanged;

    public async Task Connect(CancellationToken cancellationToken)
    {
        SetState(VpnTunnelState.Connecting, VpnTunnelState.None);
        try
        {
            using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _disposeCts.Token);
            await Task.Delay(connectDelay, linkedCts.Token).Vhc();
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // Ended by Dispose while connecting.
            return;
        }
        catch (OperationCanceledException)
        {
            Dispose();
            throw;
        }

        SetState(VpnTunnelState.Connected, VpnTunnelState.Connecting);
    }

    // Moves to the state only from the expected one.
    private void SetState(VpnTunnelState state, VpnTunnelState from)
    {
        lock (_lock)
        {
            if (State != from)
                return;

            State = state;
            StateChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public void Dispose()
    {
        _disposeCts.TryCancel();
        lock (_lock)
        {
            if (State == VpnTunnelState.Disconnected)
                return;

            State = VpnTunnelState.Disconnected;
            StateChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
