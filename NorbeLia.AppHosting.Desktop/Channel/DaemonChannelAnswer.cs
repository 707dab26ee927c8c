/*
 * The service's one answer to a caller's hello on the control channel: accepted, or refused with
 * the reason the caller shows.
 */
namespace NorbeLia.AppHosting.Desktop.Channel;

public class DaemonChannelAnswer
{
    // The channel's protocol version; a hello with any other is refused.
    public const string CurrentVersion = "1";

    // Null when the caller is accepted.
    public string? RefusalMessage { get; init; }
}
