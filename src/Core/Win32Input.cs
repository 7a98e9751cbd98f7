using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace GalriTix.Core;

/// <summary>
/// Synthetic input through SendInput, and the foreground checks that keep it from reaching other
/// apps. SendInput goes to whatever window is in front, so callers check IsForegroundPid first.
/// </summary>
public static class Win32Input
{
    // Mouse buttons as stored in InputEvent.A.
    public const int ButtonLeft = 0, ButtonRight = 1, ButtonMiddle = 2, ButtonX1 = 3, ButtonX2 = 4;

    const uint INPUT_MOUSE = 0, INPUT_KEYBOARD = 1;
    const uint KEYEVENTF_EXTENDEDKEY = 0x1, KEYEVENTF_KEYUP = 0x2;
    const uint MOUSEEVENTF_MOVE = 0x1, MOUSEEVENTF_WHEEL = 0x800;
    const int WHEEL_DELTA = 120;
    const int VK_MENU = 0x12;

    /// <summary>True when the window in front belongs to the process pid (false for pid 0).</summary>
    public static bool IsForegroundPid(int pid)
    {
        if (pid <= 0) return false;
        IntPtr hwnd = GetForegroundWindow();
        if (hwnd == IntPtr.Zero) return false;
        GetWindowThreadProcessId(hwnd, out uint owner);
        return owner == (uint)pid;
    }

    /// <summary>Brings hwnd to the front. Returns whether it is in front afterwards.</summary>
    public static bool Focus(IntPtr hwnd)
    {
        if (hwnd == IntPtr.Zero) return false;
        if (GetForegroundWindow() == hwnd) return true;
        if (SetForegroundWindow(hwnd)) return true;
        // Windows only lets the process that received the last input event take the foreground,
        // so a tapped Alt makes this process that one, and the second attempt is allowed.
        Key(VK_MENU, true, false);
        Key(VK_MENU, false, false);
        Thread.Sleep(20);
        return SetForegroundWindow(hwnd);
    }

    /// <summary>Key down or up by virtual key; extended marks the 0xE0 keys (arrows, right Ctrl …).</summary>
    public static bool Key(int vk, bool down, bool extended)
    {
        var i = new INPUT {type = INPUT_KEYBOARD};
        i.U.ki.wVk = (ushort)vk;
        // Games that read scan codes (raw input, DirectInput) ignore a key without one.
        i.U.ki.wScan = (ushort)MapVirtualKey((uint)vk, 0 /*MAPVK_VK_TO_VSC*/);
        i.U.ki.dwFlags = (down ? 0 : KEYEVENTF_KEYUP) | (extended ? KEYEVENTF_EXTENDEDKEY : 0);
        return Send(i);
    }

    /// <summary>Relative mouse move in counts (no acceleration applied by the caller).</summary>
    public static bool MouseMove(int dx, int dy)
    {
        var i = new INPUT {type = INPUT_MOUSE};
        i.U.mi.dx = dx;
        i.U.mi.dy = dy;
        i.U.mi.dwFlags = MOUSEEVENTF_MOVE;
        return Send(i);
    }

    /// <summary>Button down or up; button is ButtonLeft … ButtonX2.</summary>
    public static bool Button(int button, bool down)
    {
        var i = new INPUT {type = INPUT_MOUSE};
        switch (button)
        {
            case ButtonLeft: i.U.mi.dwFlags = down ? 0x2u : 0x4u; break;
            case ButtonRight: i.U.mi.dwFlags = down ? 0x8u : 0x10u; break;
            case ButtonMiddle: i.U.mi.dwFlags = down ? 0x20u : 0x40u; break;
            case ButtonX1 or ButtonX2:
                i.U.mi.dwFlags = down ? 0x80u : 0x100u;
                i.U.mi.mouseData = button == ButtonX1 ? 1u : 2u;
                break;
            default: return false;
        }
        return Send(i);
    }

    /// <summary>One wheel notch; dir &gt; 0 scrolls away from the user.</summary>
    public static bool Wheel(int dir)
    {
        var i = new INPUT {type = INPUT_MOUSE};
        i.U.mi.dwFlags = MOUSEEVENTF_WHEEL;
        i.U.mi.mouseData = unchecked((uint)(Math.Sign(dir) * WHEEL_DELTA));
        return Send(i);
    }

    static bool Send(INPUT i) => SendInput(1, new[] {i}, Marshal.SizeOf(typeof(INPUT))) == 1;

    // ---- Win32 ----
    [DllImport("user32.dll", SetLastError = true)]
    static extern uint SendInput(uint nInputs, INPUT[] pInputs, int cbSize);

    [DllImport("user32.dll")]
    static extern IntPtr GetForegroundWindow();

    [DllImport("user32.dll")]
    static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId);

    [DllImport("user32.dll")]
    static extern bool SetForegroundWindow(IntPtr hWnd);

    [DllImport("user32.dll", EntryPoint = "MapVirtualKeyW")]
    static extern uint MapVirtualKey(uint uCode, uint uMapType);

    /// <summary>40 bytes on x64: the union starts at offset 8 because MOUSEINPUT holds a pointer.</summary>
    [StructLayout(LayoutKind.Sequential)]
    struct INPUT
    {
        public uint type;
        public InputUnion U;
    }

    [StructLayout(LayoutKind.Explicit)]
    struct InputUnion
    {
        [FieldOffset(0)] public MOUSEINPUT mi;
        [FieldOffset(0)] public KEYBDINPUT ki;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct MOUSEINPUT
    {
        public int dx;
        public int dy;
        public uint mouseData;
        public uint dwFlags;
        public uint time;
        public IntPtr dwExtraInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct KEYBDINPUT
    {
        public ushort wVk;
        public ushort wScan;
        public uint dwFlags;
        public uint time;
        public IntPtr dwExtraInfo;
    }
}
