/*
 * Vhc() is ConfigureAwait(false) for every awaitable the code base awaits, so library code never
 * resumes on a captured context.
 */
using System.Runtime.CompilerServices;

namespace NorbeLia.Net.Toolkit.Extensions;

public static class VhTaskExtensions
{
    public static ConfiguredTaskAwaitable Vhc(this Task task) => task.ConfigureAwait(false);

    public static ConfiguredTaskAwaitable<T> Vhc<T>(this Task<T> task) => task.ConfigureAwait(false);

    public static ConfiguredValueTaskAwaitable Vhc(this ValueTask task) => task.ConfigureAwait(false);

    public static ConfiguredValueTaskAwaitable<T> Vhc<T>(this ValueTask<T> task) => task.ConfigureAwait(false);
}
