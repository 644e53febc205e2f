// Stand-in for Windows: the user32/kernel32 window-station, desktop and display-settings functions that
// WatchDog calls, and msclr's AssignReadyToBeHeld, which the C++/CLI module imported as Module1; with the
// Windows types HDESK__, HWINSTA__, _devicemodeW, _POINTL and sockaddr_in. Handles are real allocations that
// the close functions free; display settings are kept per device in memory, not applied to any screen.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading;

public struct HDESK__
{
    public int unused;
}

public struct HWINSTA__
{
    public int unused;
}

public struct _POINTL
{
    public int x;
    public int y;
}

/// <summary>The part of DEVMODEW that WatchDog sets.</summary>
public struct _devicemodeW
{
    public ushort dmSize;
    public uint dmFields;
    public _POINTL dmPosition;
}

/// <summary>The part of Winsock's sockaddr_in that the network layer fills.</summary>
public struct sockaddr_in
{
    public short sin_family;
    public ushort sin_port;
    public uint sin_addr;
}

internal static unsafe class Module1
{
    private const uint DM_POSITION = 0x00000020;
    private const uint CDS_SET_PRIMARY = 0x00000010;

    /// <summary>
    /// Real allocations, so each handle has its own address for the close functions to compare.
    /// </summary>
    private static HWINSTA__* processWindowStation = Alloc<HWINSTA__>();
    private static HDESK__* threadDesktop = Alloc<HDESK__>();

    /// <summary>Each device's position, as the display settings were last given.</summary>
    internal static readonly Dictionary<string, Point> DisplayPositions = new Dictionary<string, Point>();

    /// <summary>The device last made primary.</summary>
    internal static string PrimaryDisplay;

    private static T* Alloc<T>() where T : unmanaged
    {
        return (T*)Marshal.AllocHGlobal(sizeof(T));
    }

    public static uint GetCurrentThreadId()
    {
        // The managed thread id, which is not the OS thread id.
        return (uint)Thread.CurrentThread.ManagedThreadId;
    }

    public static HWINSTA__* GetProcessWindowStation()
    {
        return processWindowStation;
    }

    public static HDESK__* GetThreadDesktop(uint dwThreadId)
    {
        // Every thread gets the same desktop, the one last set by SetThreadDesktop.
        return threadDesktop;
    }

    public static HWINSTA__* OpenWindowStationW(char* lpszWinSta, int fInherit, uint dwDesiredAccess)
    {
        // Never null: each call allocates a new handle, which CloseWindowStation frees.
        return Alloc<HWINSTA__>();
    }

    public static HDESK__* OpenInputDesktop(uint dwFlags, int fInherit, uint dwDesiredAccess)
    {
        return Alloc<HDESK__>();
    }

    public static int SetProcessWindowStation(HWINSTA__* hWinSta)
    {
        if (hWinSta == null)
            return 0;
        // The previous station is neither freed nor closed here.
        processWindowStation = hWinSta;
        return 1;
    }

    public static int SetThreadDesktop(HDESK__* hDesktop)
    {
        if (hDesktop == null)
            return 0;
        threadDesktop = hDesktop;
        return 1;
    }

    public static int CloseWindowStation(HWINSTA__* hWinSta)
    {
        // The current station is refused, so the handle in use stays allocated; 0 is the failure
        // value, as in Win32.
        if (hWinSta == null || hWinSta == processWindowStation)
            return 0;
        Marshal.FreeHGlobal((IntPtr)hWinSta);
        return 1;
    }

    public static int CloseDesktop(HDESK__* hDesktop)
    {
        // Likewise, the current thread desktop is never freed.
        if (hDesktop == null || hDesktop == threadDesktop)
            return 0;
        Marshal.FreeHGlobal((IntPtr)hDesktop);
        return 1;
    }

    /// <summary>Keeps the position and the primary flag given for a device; a null device applies them (nothing to do here).</summary>
    public static int ChangeDisplaySettingsExW(char* lpszDeviceName, _devicemodeW* lpDevMode, void* hwnd, uint dwflags, void* lParam)
    {
        // A null device is the call that applies pending changes; nothing is pending here.
        if (lpszDeviceName == null)
            return 0;
        string device = new string(lpszDeviceName);
        // Locked so that a position and the primary device are recorded together.
        lock (DisplayPositions)
        {
            // The position is kept only when dmFields has DM_POSITION; lpDevMode may be null.
            if (lpDevMode != null && (lpDevMode->dmFields & DM_POSITION) != 0)
                DisplayPositions[device] = new Point(lpDevMode->dmPosition.x, lpDevMode->dmPosition.y);
            if ((dwflags & CDS_SET_PRIMARY) != 0)
                PrimaryDisplay = device;
        }
        // 0 is DISP_CHANGE_SUCCESSFUL.
        return 0;
    }

    /// <summary>msclr's helper: exchanges what the two pointers hold.</summary>
    public static void AssignReadyToBeHeld(NativeInterop.PointerSwapper* left, NativeInterop.PointerSwapper* right)
    {
        NativeInterop.PointerSwapper held = *left;
        *left = *right;
        *right = held;
    }
}

namespace msclr.interop
{
    /// <summary>Stand-in for msclr's base of marshal_context nodes.</summary>
    internal abstract class context_node_base
    {
    }
}
