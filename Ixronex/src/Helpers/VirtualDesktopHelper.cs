/*
 * Looks up which virtual desktop a top-level window belongs to through the Windows virtual desktop
 * manager COM interface, giving null on any failure or an empty id.
 */
using System;
using System.Runtime.InteropServices;

namespace Ixronex.Helpers;

public static partial class VirtualDesktopHelper
{
    /// <summary>
    /// Members must stay in this order, since COM calls go through the vtable by position.
    /// </summary>
    [ComImport]
    [Guid("a5cd92ff-29be-454c-8d04-d82879fb3f1b")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IVirtualDesktopManager
    {
        bool IsWindowOnCurrentVirtualDesktop(nint topLevelWindow);

        Guid GetWindowDesktopId(nint topLevelWindow);

        void MoveWindowToDesktop(nint topLevelWindow, ref Guid desktopId);
    }

    public static Guid? TryGetWindowDesktopId(nint hwnd)
    {
        try
        {
            var manager = (IVirtualDesktopManager)new VirtualDesktopManagerClass();
            Guid id = manager.GetWindowDesktopId(hwnd);
            return id == Guid.Empty ? null : id;
        }
        catch
        {
            return null;
        }
    }
}
