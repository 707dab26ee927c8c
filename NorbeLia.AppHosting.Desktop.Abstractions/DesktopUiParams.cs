/*
 * Carries the startup settings for the main desktop UI: the API client, asset and URL sources, the
 * data path, visibility and tray choices, and the shell used for links, clipboard and badges.
 */
using NorbeLia.AppLogic.Api;
using NorbeLia.Net.Toolkit.Assets;

namespace NorbeLia.AppHosting.Desktop.Abstractions;

public enum DesktopConnectionBadge
{
    Disconnected,
    Connecting,
    Connected,
    Blocked
}

public class DesktopUiParams
{
    public required NorbeLiaApi Api { get; init; }
    public required IAssetProvider UiAssetProvider { get; init; }
    public required IDesktopApiUrlProvider ApiUrlProvider { get; init; }
    public required string UiDataPath { get; init; }
    public required bool StartHidden { get; init; }
    public required bool UseTray { get; init; }
    public required bool KeepRunningWhileConnected { get; init; }
    public required IDesktopShell Shell { get; init; }
    /// <summary>
    /// Optional, so null means no access key is passed in at startup.
    /// </summary>
    public string? AccessKey { get; init; }
    public bool IsQuickLaunch { get; init; }
}
