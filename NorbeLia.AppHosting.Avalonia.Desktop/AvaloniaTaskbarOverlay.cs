/*
 * Sets a Windows taskbar overlay icon for one Avalonia window through the ITaskbarList3 COM
 * interface. The constructor takes the window's native handle, initialises the taskbar list and
 * hooks the window procedure. When a TaskbarButtonCreated message arrives, the last icon and
 * description are applied again. SetIcon turns PNG bytes into an icon handle that this instance
 * owns until it is replaced or disposed. Failures to apply are logged rather than thrown.
 */
using Avalonia.Controls;
using Microsoft.Extensions.Logging;
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using NorbeLia.Net.Toolkit.Logging;

namespace NorbeLia.AppHosting.Avalonia.Desktop;

/// <summary>
/// Puts an icon over the window's button on the Windows taskbar.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed partial class AvaloniaTaskbarOverlay : IDisposable
{
    private const int SmCxSmIcon = 49;
    /// <summary>
    /// The action value for ChangeWindowMessageFilterEx that lets the message through.
    /// </summary>
    private const uint MsgFltAllow = 1;

    // the icon resource version CreateIconFromResourceEx expects
    private const uint IconResourceVersion = 0x00030000;

    /// <summary>
    /// Registered by name, so every process asking for this string gets the same message id; it is
    /// read once per process.
    /// </summary>
    private static readonly uint ButtonCreatedMessage = RegisterWindowMessageW("TaskbarButtonCreated");

    private readonly Window _window;
    private readonly IntPtr _hWnd;
    private readonly ITaskbarList3 _taskbar;
    /// <summary>
    /// Held so Dispose can remove the same delegate instance that was added.
    /// </summary>
    private readonly Win32Properties.CustomWndProcHookCallback _wndProcHook;
    /// <summary>
    /// The icon handle this instance owns; zero when none is set.
    /// </summary>
    private IntPtr _icon;
    /// <summary>
    /// Kept with _icon so Apply can repeat both after the taskbar button is created again.
    /// </summary>
    private string? _description;

    // the system's small icon size
    public int IconSize { get; } = GetSystemMetrics(SmCxSmIcon);

    public AvaloniaTaskbarOverlay(Window window)
    {
        _window = window;
        // Throws when the window has no platform handle; AvaloniaTaskbarBadge.TryCreateOverlay
        // catches this and leaves the button without a badge.
        _hWnd = (window.TryGetPlatformHandle() ?? throw new InvalidOperationException("The window has no handle.")).Handle;
        _taskbar = (ITaskbarList3)new TaskbarList();
        // HrInit has to be called before any other ITaskbarList3 method.
        _taskbar.HrInit();

        // The overlay has to be set again whenever the taskbar button is created,
        // so let TaskbarButtonCreated through the message filter and listen for it.
        ChangeWindowMessageFilterEx(_hWnd, ButtonCreatedMessage, MsgFltAllow, IntPtr.Zero);
        _wndProcHook = WndProcHook;
        Win32Properties.AddWndProcHookCallback(window, _wndProcHook);
    }

    public void SetIcon(byte[] png, string description)
    {
        // Reads the PNG as icon resource data at IconSize square. A zero handle means the bytes
        // were rejected, so the Win32 error is thrown and the current icon stays in place.
        var icon = CreateIconFromResourceEx(
            png, (uint)png.Length, true, IconResourceVersion, IconSize, IconSize, 0);
        if (icon == IntPtr.Zero)
            throw new Win32Exception(Marshal.GetLastWin32Error());

        var previous = _icon;
        _icon = icon;
        _description = description;

        // Apply runs before the old handle is destroyed, so the taskbar is never handed a
        // destroyed icon while switching.
        Apply();
        if (previous != IntPtr.Zero)
            DestroyIcon(previous);
    }

    private void Apply()
    {
        // Fails while the taskbar button does not exist yet; it is applied again
        // once the button is created.
        var result = _taskbar.SetOverlayIcon(_hWnd, _icon, _description);
        if (result < 0)
            VhLogger.Instance.LogDebug("The taskbar took no overlay icon yet. HRESULT: 0x{Result:X8}", result);
    }

    /// <summary>
    /// Returns zero and leaves handled untouched, so the window goes on processing every message
    /// itself.
    /// </summary>
    private IntPtr WndProcHook(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg == ButtonCreatedMessage)
            Apply();

        return IntPtr.Zero;
    }

    /// <summary>
    /// Removes the hook first, so a late TaskbarButtonCreated cannot reapply a destroyed handle.
    /// The overlay already on the taskbar is not cleared here.
    /// </summary>
    public void Dispose()
    {
        Win32Properties.RemoveWndProcHookCallback(_window, _wndProcHook);
        if (_icon != IntPtr.Zero)
            DestroyIcon(_icon);
        _icon = IntPtr.Zero;
    }

    [DllImport("user32", CharSet = CharSet.Unicode)]
    private static extern uint RegisterWindowMessageW(string message);

    [DllImport("user32")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool ChangeWindowMessageFilterEx(IntPtr hWnd, uint message, uint action, IntPtr changeFilter);

    [DllImport("user32")]
    private static extern int GetSystemMetrics(int index);

    [DllImport("user32", SetLastError = true)]
    private static extern IntPtr CreateIconFromResourceEx(
        byte[] resourceBits, uint resourceSize, [MarshalAs(UnmanagedType.Bool)] bool isIcon,
        uint version, int width, int height, uint flags);

    [DllImport("user32")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool DestroyIcon(IntPtr icon);

    /// <summary>
    /// Declares every method in vtable order up to SetOverlayIcon. The order, not the names,
    /// decides which native method is called, so the unused entries must stay.
    /// </summary>
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("ea1afb91-9e28-4b86-90e9-9e9f8a5eefaf")]
    private interface ITaskbarList3
    {
        void HrInit();
        void AddTab(IntPtr hWnd);
        void DeleteTab(IntPtr hWnd);
        void ActivateTab(IntPtr hWnd);
        void SetActiveAlt(IntPtr hWnd);
        void MarkFullscreenWindow(IntPtr hWnd, [MarshalAs(UnmanagedType.Bool)] bool fullscreen);
        void SetProgressValue(IntPtr hWnd, ulong completed, ulong total);
        void SetProgressState(IntPtr hWnd, int flags);
        void RegisterTab(IntPtr hWndTab, IntPtr hWndMdi);
        void UnregisterTab(IntPtr hWndTab);
        void SetTabOrder(IntPtr hWndTab, IntPtr hWndInsertBefore);
        void SetTabActive(IntPtr hWndTab, IntPtr hWndMdi, uint reserved);
        void ThumbBarAddButtons(IntPtr hWnd, uint count, IntPtr buttons);
        void ThumbBarUpdateButtons(IntPtr hWnd, uint count, IntPtr buttons);
        void ThumbBarSetImageList(IntPtr hWnd, IntPtr imageList);

        /// <summary>
        /// PreserveSig returns the HRESULT instead of throwing, and Apply checks it.
        /// </summary>
        [PreserveSig]
        int SetOverlayIcon(IntPtr hWnd, IntPtr icon, [MarshalAs(UnmanagedType.LPWStr)] string? description);
    }
}
