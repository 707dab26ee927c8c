/*
 * The service's side of the channel. Each caller's hello is read with a bound on its size and
 * time, the caller is identified and gets one answer: refused when its version is another, else
 * accepted. The same connection then carries API calls, each run on the service's in-process API
 * and answered with its result or its error, until the caller closes it or the service stops.
 */
using System.Reflection;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using NorbeLia.AppHosting.Desktop.Channel;
using NorbeLia.AppHosting.Desktop.Daemon.Platform;
using NorbeLia.AppLogic.Api;
using NorbeLia.AppLogic.Api.Extensions;
using NorbeLia.Net.Toolkit.Extensions;
using NorbeLia.Net.Toolkit.Logging;

namespace NorbeLia.AppHosting.Desktop.Daemon.Channel;

internal class DaemonChannelServer(IDaemonChannelListener listener, NorbeLiaApi api)
{
    public const int MaxHelloLength = 1024;
    private static readonly TimeSpan HelloTimeout = TimeSpan.FromSeconds(10);

    // Accepts callers until the token ends; each is served on its own.
    public async Task Run(CancellationToken cancellationToken)
    {
        while (true)
        {
            IDaemonChannelCaller caller;
            try
            {
                caller = await listener.Accept(cancellationToken).Vhc();
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                return;
            }

            _ = Serve(caller, cancellationToken);
        }
    }

    private async Task Serve(IDaemonChannelCaller caller, CancellationToken cancellationToken)
    {
        await using var _ = caller;
        try
        {
            DaemonChannelHello? hello;
            using (var helloCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                helloCts.CancelAfter(HelloTimeout);
                hello = await DaemonChannelLines.ReadBounded<DaemonChannelHello>(caller.Stream, MaxHelloLength, helloCts.Token).Vhc();
            }

            if (hello == null)
                return;

            var callerInfo = caller.Identify();
            var refusal = hello.Version == DaemonChannelAnswer.CurrentVersion
                ? null
                : $"This command is of another version than the service it reached (channel {hello.Version}, the service's {DaemonChannelAnswer.CurrentVersion}). Use the command that came with the service.";
            await DaemonChannelLines.Write(caller.Stream, new DaemonChannelAnswer { RefusalMessage = refusal }, cancellationToken).Vhc();
            if (refusal != null)
            {
                VhLogger.Instance.LogWarning("Refused {Caller}: channel version {Version}.", callerInfo.Name, hello.Version);
                return;
            }

            using var reader = new StreamReader(caller.Stream, Encoding.UTF8, false, -1, true);
            while (await DaemonChannelLines.Read<DaemonApiCall>(reader, cancellationToken).Vhc() is { } call)
                await DaemonChannelLines.Write(caller.Stream, await Call(call, cancellationToken).Vhc(), cancellationToken).Vhc();
        }
        catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
        {
            // A caller that breaks the rules or goes away ends only its own connection.
            VhLogger.Instance.LogWarning("A caller of the channel was dropped: {Message}", ex.Message);
        }
        catch (Exception)
        {
            // The service is stopping.
        }
    }

    private async Task<DaemonApiResult> Call(DaemonApiCall call, CancellationToken cancellationToken)
    {
        try
        {
            var partProperty = typeof(NorbeLiaApi).GetProperty(call.Part)
                               ?? throw new InvalidOperationException($"The service has no API part {call.Part}.");
            var method = partProperty.PropertyType.GetMethod(call.Method)
                         ?? throw new InvalidOperationException($"The service has no API method {call.Part}.{call.Method}.");

            // The arguments fill every parameter but the token, in order.
            var parameters = method.GetParameters();
            var arguments = new object?[parameters.Length];
            var next = 0;
            for (var i = 0; i < parameters.Length; i++)
                arguments[i] = parameters[i].ParameterType == typeof(CancellationToken)
                    ? cancellationToken
                    : call.Arguments[next++].Deserialize(parameters[i].ParameterType);

            var task = (Task)method.Invoke(partProperty.GetValue(api), arguments)!;
            await task.Vhc();
            if (!method.ReturnType.IsGenericType)
                return new DaemonApiResult();

            var valueType = method.ReturnType.GetGenericArguments()[0];
            var value = method.ReturnType.GetProperty(nameof(Task<object>.Result))!.GetValue(task);
            return new DaemonApiResult { Value = JsonSerializer.SerializeToElement(value, valueType) };
        }
        catch (Exception ex)
        {
            return new DaemonApiResult { Error = (ex is TargetInvocationException { InnerException: { } inner } ? inner : ex).ToApiError() };
        }
    }
}
