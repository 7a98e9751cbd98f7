using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace GalriTix.Core;

/// <summary>
/// Records keyboard and mouse through Windows raw input on a hidden window of its own, with input
/// sink so the game can keep the focus. Created on the UI thread; WM_INPUT arrives through that
/// thread's message loop.
/// </summary>
public sealed class RouteRecorder : IDisposable
{
    const int WM_INPUT = 0x00FF;
    const uint RIDEV_REMOVE = 0x1, RIDEV_INPUTSINK = 0x100;
    const uint RID_INPUT = 0x10000003;
    const uint RIM_TYPEMOUSE = 0, RIM_TYPEKEYBOARD = 1;
    const ushort MOUSE_MOVE_ABSOLUTE = 0x1;
    const ushort RI_KEY_BREAK = 0x1, RI_KEY_E0 = 0x2;
    const ushort RI_MOUSE_WHEEL = 0x400;
    const int WHEEL_DELTA = 120;
    // Mouse moves closer together than this are merged into one event: the player can't time
    // them finer, and a 1000 Hz mouse would otherwise write an event per millisecond.
    const double MergeMs = 2;

    readonly HashSet<int> _skip;
    readonly List<InputEvent> _events = new();
    readonly HashSet<(int vk, bool ext)> _keysDown = new();
    readonly HashSet<int> _buttonsDown = new();
    readonly Stopwatch _sw = new();
    SinkWindow? _window;

    public bool Recording {get; private set;}

    /// <param name="hotkeys">Keys left out of the recording (F9 / F10 start and stop it).</param>
    public RouteRecorder(Keys[] hotkeys)
    {
        _skip = new HashSet<int>(hotkeys.Select(k => (int)(k & Keys.KeyCode)));
        _window = new SinkWindow(this);
        // Registered at once, so a system without raw input fails when the recorder is armed,
        // not at the F9 press in the game.
        if (!Register(RIDEV_INPUTSINK, _window.Handle))
        {
            int err = Marshal.GetLastWin32Error();
            _window.Dispose();
            _window = null;
            throw new Win32Exception(err, "RegisterRawInputDevices failed (" + err + ")");
        }
    }

    /// <summary>Starts a recording; event times count from here.</summary>
    public void Begin()
    {
        _events.Clear();
        _keysDown.Clear();
        _buttonsDown.Clear();
        _sw.Restart();
        Recording = true;
        Log.Info("Route recording started");
    }

    /// <summary>Ends the recording. A blank name means cancelled; the route is then not worth saving.</summary>
    public Route End(string name)
    {
        double length = _sw.Elapsed.TotalMilliseconds;
        Recording = false;
        _sw.Stop();
        var r = new Route {Name = name ?? "", LengthMs = length, Events = new List<InputEvent>(_events)};
        _events.Clear();
        Log.Info(string.IsNullOrEmpty(name) ? "Route recording cancelled"
            : "Route recording ended: " + r.Events.Count + " events, " + (length / 1000.0).ToString("0.0", Fmt.Inv) + " s");
        return r;
    }

    public void Dispose()
    {
        Recording = false;
        if (_window == null) return;
        try {Register(RIDEV_REMOVE, IntPtr.Zero);} catch {}
        try {_window.Dispose();} catch {}
        _window = null;
    }

    static bool Register(uint flags, IntPtr hwnd)
    {
        var devs = new[]
        {
            new RAWINPUTDEVICE {usUsagePage = 1, usUsage = 2, dwFlags = flags, hwndTarget = hwnd},   // mouse
            new RAWINPUTDEVICE {usUsagePage = 1, usUsage = 6, dwFlags = flags, hwndTarget = hwnd},   // keyboard
        };
        return RegisterRawInputDevices(devs, (uint)devs.Length, (uint)Marshal.SizeOf(typeof(RAWINPUTDEVICE)));
    }

    void OnInput(IntPtr hRawInput)
    {
        uint size = 0;
        uint header = (uint)Marshal.SizeOf(typeof(RAWINPUTHEADER));
        if (GetRawInputData(hRawInput, RID_INPUT, IntPtr.Zero, ref size, header) != 0 || size < header) return;
        IntPtr buf = Marshal.AllocHGlobal((int)size);
        try
        {
            if (GetRawInputData(hRawInput, RID_INPUT, buf, ref size, header) != size) return;
            var h = (RAWINPUTHEADER)Marshal.PtrToStructure(buf, typeof(RAWINPUTHEADER));
            IntPtr data = IntPtr.Add(buf, (int)header);
            double t = _sw.Elapsed.TotalMilliseconds;
            if (h.dwType == RIM_TYPEMOUSE && size >= header + Marshal.SizeOf(typeof(RAWMOUSE)))
                OnMouse((RAWMOUSE)Marshal.PtrToStructure(data, typeof(RAWMOUSE)), t);
            else if (h.dwType == RIM_TYPEKEYBOARD && size >= header + Marshal.SizeOf(typeof(RAWKEYBOARD)))
                OnKey((RAWKEYBOARD)Marshal.PtrToStructure(data, typeof(RAWKEYBOARD)), t);
        }
        finally
        {
            Marshal.FreeHGlobal(buf);
        }
    }

    void OnMouse(RAWMOUSE m, double t)
    {
        // Absolute positions (tablets, remote desktop) aren't relative counts, so only relative
        // movement is kept.
        if ((m.usFlags & MOUSE_MOVE_ABSOLUTE) == 0 && (m.lLastX != 0 || m.lLastY != 0))
        {
            int last = _events.Count - 1;
            if (last >= 0 && _events[last].Kind == InputKind.MouseMove && t - _events[last].T < MergeMs)
            {
                var e = _events[last];
                e.A += m.lLastX;
                e.B += m.lLastY;
                _events[last] = e;
            }
            else _events.Add(new InputEvent {T = t, Kind = InputKind.MouseMove, A = m.lLastX, B = m.lLastY});
        }
        // Down/up flag pairs for left, right, middle, X1, X2: bit 2n is down, bit 2n+1 up.
        for (int b = 0; b < 5; b++)
        {
            if ((m.usButtonFlags & (1 << (2 * b))) != 0 && _buttonsDown.Add(b))
                _events.Add(new InputEvent {T = t, Kind = InputKind.MouseButton, A = b, B = 1});
            // An up for a button pressed before Begin is left out, like its down.
            if ((m.usButtonFlags & (1 << (2 * b + 1))) != 0 && _buttonsDown.Remove(b))
                _events.Add(new InputEvent {T = t, Kind = InputKind.MouseButton, A = b, B = 0});
        }
        if ((m.usButtonFlags & RI_MOUSE_WHEEL) != 0 && m.usButtonData != 0)
        {
            // One event per notch; a high-resolution wheel's part notch still counts as one.
            int notches = Math.Max(1, Math.Abs(m.usButtonData) / WHEEL_DELTA);
            for (int n = 0; n < notches; n++)
                _events.Add(new InputEvent {T = t, Kind = InputKind.Wheel, A = Math.Sign(m.usButtonData), B = 0});
        }
    }

    void OnKey(RAWKEYBOARD k, double t)
    {
        int vk = k.VKey;
        // 0xFF is the fake key of escaped sequences (Pause, Print Screen prefixes).
        if (vk == 0 || vk == 0xFF || _skip.Contains(vk)) return;
        bool ext = (k.Flags & RI_KEY_E0) != 0;
        bool up = (k.Flags & RI_KEY_BREAK) != 0;
        // Auto-repeat downs and ups of keys held before Begin are left out.
        if (up ? !_keysDown.Remove((vk, ext)) : !_keysDown.Add((vk, ext))) return;
        _events.Add(new InputEvent {T = t, Kind = InputKind.Key, A = vk, B = up ? 0 : 1, Extended = ext});
    }

    /// <summary>
    /// A never-shown form that is the raw input target. A form rather than a bare NativeWindow:
    /// Mono's NativeWindow.DestroyHandle throws for a window that isn't a control's.
    /// </summary>
    sealed class SinkWindow : Form
    {
        readonly RouteRecorder _owner;
        public SinkWindow(RouteRecorder owner)
        {
            _owner = owner;
            Text = "GalriTix route recorder";
            ShowInTaskbar = false;
            FormBorderStyle = FormBorderStyle.None;
            Size = new System.Drawing.Size(1, 1);
            CreateHandle();
        }

        protected override void WndProc(ref Message m)
        {
            if (m.Msg == WM_INPUT && _owner.Recording)
            {
                try {_owner.OnInput(m.LParam);}
                catch (Exception ex) {Log.Warn("Raw input: " + ex.Message);}
            }
            // DefWindowProc frees the raw input data.
            base.WndProc(ref m);
        }
    }

    // ---- Win32 ----
    [DllImport("user32.dll", SetLastError = true)]
    static extern bool RegisterRawInputDevices(RAWINPUTDEVICE[] pRawInputDevices, uint uiNumDevices, uint cbSize);

    [DllImport("user32.dll", SetLastError = true)]
    static extern uint GetRawInputData(IntPtr hRawInput, uint uiCommand, IntPtr pData, ref uint pcbSize, uint cbSizeHeader);

    [StructLayout(LayoutKind.Sequential)]
    struct RAWINPUTDEVICE
    {
        public ushort usUsagePage;
        public ushort usUsage;
        public uint dwFlags;
        public IntPtr hwndTarget;
    }

    /// <summary>24 bytes on x64.</summary>
    [StructLayout(LayoutKind.Sequential)]
    struct RAWINPUTHEADER
    {
        public uint dwType;
        public uint dwSize;
        public IntPtr hDevice;
        public IntPtr wParam;
    }

    /// <summary>The button flags and data share a union with ulButtons, at offset 4.</summary>
    [StructLayout(LayoutKind.Explicit)]
    struct RAWMOUSE
    {
        [FieldOffset(0)] public ushort usFlags;
        [FieldOffset(4)] public ushort usButtonFlags;
        [FieldOffset(6)] public short usButtonData;
        [FieldOffset(8)] public uint ulRawButtons;
        [FieldOffset(12)] public int lLastX;
        [FieldOffset(16)] public int lLastY;
        [FieldOffset(20)] public uint ulExtraInformation;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct RAWKEYBOARD
    {
        public ushort MakeCode;
        public ushort Flags;
        public ushort Reserved;
        public ushort VKey;
        public uint Message;
        public uint ExtraInformation;
    }
}
