namespace NorbeLia.AppHosting.Desktop.Daemon.Platform;

/// <summary>
/// Callback the per-OS <c>host</c> subcommand invokes once the hosting infrastructure is up,
/// receiving the platform's cancellation tokens.
/// </summary>
/// <returns>Process exit code.</returns>
public delegate Task<int> DaemonRun(CancellationToken stopToken, CancellationToken quickCloseToken);
