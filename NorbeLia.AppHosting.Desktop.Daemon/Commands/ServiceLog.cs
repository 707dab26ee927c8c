/*
 * Prints the service's log. Over the channel it prints the requested number of last lines and,
 * when following, keeps printing new output until cancelled. If the channel cannot be opened or
 * fails, the error is printed and the platform's file-based log reader takes over with the same
 * options.
 */
using NorbeLia.AppHosting.Desktop.Daemon.Channel;
using NorbeLia.AppHosting.Desktop.Daemon.Platform;
using NorbeLia.AppHosting.Desktop.Exceptions;
using NorbeLia.AppLogic.Api.Extensions;
using NorbeLia.AppLogic.Api.Logging;
using NorbeLia.Net.Toolkit.Extensions;

namespace NorbeLia.AppHosting.Desktop.Daemon.Commands;

// The service's log: from the service over its channel where one answers, from the platform's file
// where none does.
internal static partial class ServiceLog
{
    private static readonly TimeSpan FollowInterval = TimeSpan.FromSeconds(1);

    public static async Task<int> Run(IDesktopPlatform platform, bool follow, int lines,
        CancellationToken cancellationToken)
    {
        try {
            await using var connection = await DaemonChannelConnector.Open(platform, cancellationToken);
            var follower = new ServiceLogFollower();

            // The full log and the line count go to the follower, and its result is written once.
            Write(follower.First(await connection.Api.App.Log(cancellationToken), lines));
            if (follow)
                await Follow(connection, follower, cancellationToken);

            return 0;
        }
        catch (OperationCanceledException) {
            return follow ? 0 : 130; // A follow ends where it was ended; a one-off has nothing to finish.
        }
        catch (DaemonRefusedException ex) {
            await CliPrinter.Error(ex.Message);
            return 1;
        }
        catch (Exception ex) {
            // Any other failure, including one after part of the log was already printed, hands
            // over to the log file.
            await CliPrinter.Error(ex.Message);
            return await platform.Instance.ShowOfflineLog(follow, lines, cancellationToken);
        }
    }

    // Byte order marks inside the text are dropped before it is written.
    private static void Write(string text)
    {
        Console.Write(text.Replace("\uFEFF", ""));
    }
}
