/*
 * Follows the service's log over the channel: once a second the log is read again and only what
 * was added is written, until cancelled.
 */
using NorbeLia.AppHosting.Desktop.Daemon.Channel;
using NorbeLia.AppLogic.Api.Logging;
using NorbeLia.Net.Toolkit.Extensions;

namespace NorbeLia.AppHosting.Desktop.Daemon.Commands;

internal static partial class ServiceLog
{
    private static async Task Follow(DaemonChannelConnection connection, ServiceLogFollower follower,
        CancellationToken cancellationToken)
    {
        while (true)
        {
            await Task.Delay(FollowInterval, cancellationToken).Vhc();
            Write(follower.Next(await connection.Api.App.Log(cancellationToken).Vhc()));
        }
    }
}
