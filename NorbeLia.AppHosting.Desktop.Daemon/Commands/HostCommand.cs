/*
 * Builds the host command, which runs the service itself until the platform stops it: the one the
 * service manager starts, or, with --storage, one on its own storage for development. A service
 * lock held by another gives its message and exit code 1.
 */
using System.CommandLine;
using Microsoft.Extensions.Logging;
using NorbeLia.AppHosting.Desktop.Daemon.Platform;
using NorbeLia.Core.Common.Exceptions;
using NorbeLia.Net.Toolkit.Extensions;
using NorbeLia.Net.Toolkit.Logging;

namespace NorbeLia.AppHosting.Desktop.Daemon.Commands;

internal static class HostCommand
{
    public static Command Create(IDesktopPlatform platform)
    {
        var storageOption = new Option<string?>("--storage") { Description = "Run on this storage folder instead of the service's, for development." };

        var command = new Command("host", "Run the service. The service manager starts it; run it by hand only where there is none.");
        command.Add(storageOption);
        command.SetAction((parseResult, cancellationToken) => Run(platform, parseResult.GetValue(storageOption), cancellationToken));
        return command;
    }

    private static async Task<int> Run(IDesktopPlatform platform, string? storagePath, CancellationToken cancellationToken)
    {
        // The service logs to the console; the app adds its log file.
        using var loggerFactory = LoggerFactory.Create(x => x.AddProvider(platform.CreateConsoleLoggerProvider()));
        VhLogger.Instance = loggerFactory.CreateLogger("NorbeLia");

        var host = storagePath == null
            ? platform.DaemonHostFactory.CreateService()
            : platform.DaemonHostFactory.CreateDev(Path.GetFullPath(storagePath));
        try
        {
            return await platform.HostDaemon(host.Run, cancellationToken).Vhc();
        }
        catch (AnotherInstanceIsRunningException ex)
        {
            await CliPrinter.Error(ex.Message).Vhc();
            return 1;
        }
    }
}
