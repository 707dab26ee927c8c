/*
 * The Windows shell's TaskbarList COM class (CLSID_TaskbarList), created by AvaloniaTaskbarOverlay
 * and used through its ITaskbarList3 interface. Only declared: the runtime's COM support makes it.
 */
using System.Runtime.InteropServices;

namespace NorbeLia.AppHosting.Avalonia.Desktop;

internal sealed partial class AvaloniaTaskbarOverlay
{
    [ComImport]
    [Guid("56FDF344-FD6D-11d0-958A-006097C9A090")]
    [ClassInterface(ClassInterfaceType.None)]
    private class TaskbarList;
}
