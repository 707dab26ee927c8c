/*
 * Where the desktop UI keeps its own data.
 */
namespace NorbeLia.AppHosting.Desktop.Platform;

public interface IDesktopUiPaths
{
    string UiDataPath { get; }
}
