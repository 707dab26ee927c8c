/*
 * One accepted attachment to the service. Its Api forwards each call as a line over the channel
 * and waits for the result line; calls take turns, since results come back in order.
 */
using System.Reflection;
using System.Text.Json;
using NorbeLia.AppLogic.Api;
using NorbeLia.AppLogic.Api.Accounts;
using NorbeLia.AppLogic.Api.App;
using NorbeLia.AppLogic.Api.Extensions;
using NorbeLia.AppLogic.Api.Starlink;
using NorbeLia.AppLogic.Api.VpnProfiles;
using NorbeLia.Net.Toolkit.Extensions;

namespace NorbeLia.AppHosting.Desktop.Daemon.Channel;

/// <summary>
/// Owns the stream and reader handed over by DaemonChannelConnector after an accepted hello; every
/// proxy in Api sends its calls through the single Call method here.
/// </summary>
public sealed class DaemonChannelConnection : IAsyncDisposable
{
    private readonly Stream _stream;
    private readonly StreamReader _reader;
    /// <summary>
    /// Allows one call on the wire at a time: a second call running at once could read the first
    /// call's result line.
    /// </summary>
    private readonly SemaphoreSlim _turn = new(1, 1);

    public NorbeLiaApi Api { get; }

    internal DaemonChannelConnection(Stream stream, StreamReader reader)
    {
        _stream = stream;
        _reader = reader;
        Api = new NorbeLiaApi
        {
            App = DaemonApiProxy.Create<IAppApi>(this, nameof(NorbeLiaApi.App)),
            VpnProfiles = DaemonApiProxy.Create<IVpnProfilesApi>(this, nameof(NorbeLiaApi.VpnProfiles)),
            Account = DaemonApiProxy.Create<IAccountApi>(this, nameof(NorbeLiaApi.Account)),
            Starlink = DaemonApiProxy.Create<IStarlinkApi>(this, nameof(NorbeLiaApi.Starlink))
        };
    }

    internal async Task<JsonElement?> Call(DaemonApiCall call, CancellationToken cancellationToken)
    {
        // A cancellation while waiting here throws before the try, so the turn was never taken and
        // nothing is released or closed.
        await _turn.WaitAsync(cancellationToken).Vhc();
        try
        {
            await DaemonChannelLines.Write(_stream, call, cancellationToken).Vhc();
            // A null read means the service closed the channel, which becomes an IOException; an
            // error result is rethrown as an exception on the caller's side.
            var result = await DaemonChannelLines.Read<DaemonApiResult>(_reader, cancellationToken).Vhc()
                         ?? throw new IOException("The service closed the channel.");
            if (result.Error != null)
                throw result.Error.ToException();

            // Null for a method that returns nothing, which CallTyped turns into default.
            return result.Value;
        }
        catch (OperationCanceledException)
        {
            // A result may still come for the call given up on, so no later call may read it.
            await _stream.DisposeAsync().Vhc();
            // Once the stream is disposed, every later call on this connection fails instead of
            // reading a stale result.
            throw;
        }
        finally
        {
            _turn.Release();
        }
    }

    public async ValueTask DisposeAsync()
    {
        // The connector made the reader with leaveOpen set, so the stream must be disposed on its
        // own as well.
        _reader.Dispose();
        await _stream.DisposeAsync().Vhc();
    }
}

// Stands for one API part on the caller's side: each call becomes a DaemonApiCall.
internal class DaemonApiProxy : DispatchProxy
{
    private static readonly MethodInfo CallTypedMethod =
        typeof(DaemonApiProxy).GetMethod(nameof(CallTyped), BindingFlags.NonPublic | BindingFlags.Instance)!;

    /// <summary>
    /// DispatchProxy makes the instance itself, so Create fills these in right after making it.
    /// </summary>
    private DaemonChannelConnection _connection = null!;
    private string _part = null!;

    internal static T Create<T>(DaemonChannelConnection connection, string part) where T : class
    {
        var proxy = DispatchProxy.Create<T, DaemonApiProxy>();
        var apiProxy = (DaemonApiProxy)(object)proxy;
        apiProxy._connection = connection;
        apiProxy._part = part;
        return proxy;
    }

    /// <summary>
    /// For example, App.Connect(profileId, token) becomes Part "App", Method "Connect" and one
    /// serialized argument; the token stays local and is passed on to Call.
    /// </summary>
    protected override object? Invoke(MethodInfo? targetMethod, object?[]? args)
    {
        var parameters = targetMethod!.GetParameters();
        args ??= [];
        // Found by type, not position; a method without a token parameter gets the default token,
        // which never cancels.
        var cancellationToken = args.OfType<CancellationToken>().FirstOrDefault();
        var call = new DaemonApiCall
        {
            Part = _part,
            Method = targetMethod.Name,
            Arguments = parameters
                .Select((parameter, index) => (parameter.ParameterType, Value: args[index]))
                .Where(x => x.ParameterType != typeof(CancellationToken))
                .Select(x => JsonSerializer.SerializeToElement(x.Value, x.ParameterType))
                .ToArray()
        };

        // Every API method returns Task or Task<T>.
        return targetMethod.ReturnType == typeof(Task)
            ? _connection.Call(call, cancellationToken)
            : CallTypedMethod.MakeGenericMethod(targetMethod.ReturnType.GetGenericArguments()[0])
                .Invoke(this, [call, cancellationToken]);
    }

    /// <summary>
    /// Closed over the T of Task&lt;T&gt; through CallTypedMethod, so the proxy can return the
    /// exact task type the interface declares.
    /// </summary>
    private async Task<T> CallTyped<T>(DaemonApiCall call, CancellationToken cancellationToken)
    {
        var value = await _connection.Call(call, cancellationToken).Vhc();
        return value is null ? default! : value.Value.Deserialize<T>()!;
    }
}
