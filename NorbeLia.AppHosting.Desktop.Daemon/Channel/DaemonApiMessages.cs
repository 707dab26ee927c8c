/*
 * The lines that carry the API after the hello: a call names the API part, the method and its
 * arguments (all but the cancellation token), and its result carries the returned value or the
 * error.
 */
using System.Text.Json;
using NorbeLia.AppLogic.Api.Extensions;

namespace NorbeLia.AppHosting.Desktop.Daemon.Channel;

internal class DaemonApiCall
{
    public required string Part { get; init; }
    public required string Method { get; init; }
    public JsonElement[] Arguments { get; init; } = [];
}

internal class DaemonApiResult
{
    // Null for a method that returns nothing.
    public JsonElement? Value { get; init; }
    public ApiError? Error { get; init; }
}
