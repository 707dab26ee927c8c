/*
 * Describes a standalone message window: whether it reports an administrators-only restriction or
 * a failure, plus the app name, text and asset source.
 */
using NorbeLia.Net.Toolkit.Assets;

namespace NorbeLia.AppHosting.Desktop.Abstractions;

public enum DesktopUiMessageKind
{
    AdministratorsOnly,
    Failure
}

public class DesktopUiMessageParams
{
    public required DesktopUiMessageKind Kind { get; init; }
    public required string AppName { get; init; }
    public required string Text { get; init; }
    public required IAssetProvider UiAssetProvider { get; init; }
}
