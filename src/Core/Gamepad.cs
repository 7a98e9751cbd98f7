using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;

namespace GalriTix.Core;

/// <summary>
/// The controller button combinations that can start or abort a run. Names are what config.json
/// stores; the first one, "Off", is the default.
/// </summary>
public static class GamepadChords
{
    // XInput wButtons bits.
    const ushort START = 0x0010, BACK = 0x0020, LEFT_THUMB = 0x0040, RIGHT_THUMB = 0x0080,
        LEFT_SHOULDER = 0x0100, RIGHT_SHOULDER = 0x0200, A = 0x1000, Y = 0x8000;

    public static readonly string[] Names = {"Off", "LB+RB", "Back+Start", "LS+RS", "LB+RB+A", "LB+RB+Y"};
    public static readonly string[] Labels =
    {
        "Off",
        "LB + RB (both bumpers)",
        "View + Menu (Back + Start)",
        "L3 + R3 (both stick clicks)",
        "LB + RB + A",
        "LB + RB + Y",
    };
    static readonly string[] Shorts = {"", "LB+RB", "View+Menu", "L3+R3", "LB+RB+A", "LB+RB+Y"};
    static readonly ushort[] Masks =
    {
        0,
        LEFT_SHOULDER | RIGHT_SHOULDER,
        BACK | START,
        LEFT_THUMB | RIGHT_THUMB,
        LEFT_SHOULDER | RIGHT_SHOULDER | A,
        LEFT_SHOULDER | RIGHT_SHOULDER | Y,
    };

    /// <summary>Index in Names (case-insensitive); an unknown or missing name is 0, "Off".</summary>
    public static int IndexOf(string name)
    {
        for (int i = 0; i < Names.Length; i++)
            if (string.Equals(Names[i], name?.Trim(), StringComparison.OrdinalIgnoreCase)) return i;
        return 0;
    }

    /// <summary>The XInput wButtons mask that must all be held; 0 = off.</summary>
    public static ushort MaskOf(string name) => Masks[IndexOf(name)];

    /// <summary>Short form for prompts ("hold LB+RB"); "" when off.</summary>
    public static string Short(string name) => Shorts[IndexOf(name)];
}

/// <summary>
/// Turns "chord held or not" samples into events: a short tap does nothing; held 1 s = Armed (the
/// beep); let go after that = Start; still held at 3 s = Abort, after which letting go does nothing.
/// </summary>
public class ChordDetector
{
    public const long ArmMs = 1000, AbortMs = 3000;

    long _since = -1;       // when the current hold began; -1 while released
    long _abortAt;
    bool _armed, _aborted;
    readonly object _gate = new();

    public bool Holding {get {lock (_gate) return _since >= 0;}}

    /// <summary>How long the current hold has lasted at now; 0 when released.</summary>
    public long HeldMs(long now)
    {
        lock (_gate) return _since >= 0 ? Math.Max(0, now - _since) : 0;
    }

    public ChordEvent Update(bool held, long nowMs)
    {
        lock (_gate)
        {
            if (!held)
            {
                bool start = _since >= 0 && _armed && !_aborted;
                _since = -1;
                _armed = _aborted = false;
                return start ? ChordEvent.Start : ChordEvent.None;
            }
            if (_since < 0)
            {
                _since = nowMs;
                _abortAt = nowMs + AbortMs;
                return ChordEvent.None;
            }
            if (_aborted) return ChordEvent.None;
            if (nowMs >= _abortAt)
            {
                _aborted = true;
                return ChordEvent.Abort;
            }
            if (!_armed && nowMs - _since >= ArmMs)
            {
                _armed = true;
                return ChordEvent.Armed;
            }
            return ChordEvent.None;
        }
    }

    /// <summary>Moves an armed hold's abort to no earlier than now + ms.</summary>
    public void ExtendAbort(long nowMs, long ms)
    {
        lock (_gate)
        {
            if (_since >= 0 && _armed && !_aborted) _abortAt = Math.Max(_abortAt, nowMs + ms);
        }
    }

    public void Reset()
    {
        lock (_gate)
        {
            _since = -1;
            _armed = _aborted = false;
        }
    }
}

/// <summary>
/// Polls the XInput pads on a background thread while the hotkeys are on and reports the chord's
/// events through Handler (on that thread).
/// </summary>
public sealed class GamepadWatcher : IDisposable
{
    const int PollMs = 20;
    // Polling an empty slot is slow on Windows, so missing pads are looked for again once a second.
    const long RescanMs = 1000;

    readonly ChordDetector _det = new();
    readonly Stopwatch _clock = Stopwatch.StartNew();
    readonly bool[] _connected = new bool[4];
    long _lastScan = -RescanMs;
    Thread? _thread;
    volatile bool _stop;
    volatile int _mask;

    public Action<ChordEvent>? Handler {get; set;}
    public bool Running => _thread != null && _thread.IsAlive;
    public int ConnectedCount {get; private set;}

    /// <summary>Starts polling for the chord mask; without XInput it stays stopped (Running false).</summary>
    public void Start(ushort mask)
    {
        _mask = mask;
        if (Running || mask == 0 || !XInput.Available) return;
        _det.Reset();
        _stop = false;
        _thread = new Thread(Loop) {IsBackground = true, Name = "GamepadWatcher", Priority = ThreadPriority.BelowNormal};
        _thread.Start();
    }

    public void Stop()
    {
        _stop = true;
        _thread?.Join(1000);
        _thread = null;
        _det.Reset();
    }

    /// <summary>Keeps an armed chord from turning into an abort for ms more (the start beep plays).</summary>
    public void ExtendAbortWindow(int ms) => _det.ExtendAbort(_clock.ElapsedMilliseconds, ms);

    /// <summary>The buttons held on any connected pad, OR-ed together.</summary>
    public ushort Poll(long nowMs)
    {
        if (!XInput.Available) {ConnectedCount = 0; return 0;}
        bool rescan = nowMs - _lastScan >= RescanMs || nowMs < _lastScan;
        if (rescan) _lastScan = nowMs;
        ushort held = 0;
        int count = 0;
        for (uint i = 0; i < _connected.Length; i++)
        {
            if (!_connected[i] && !rescan) continue;
            _connected[i] = XInput.XInputGetState(i, out var st) == XInput.ERROR_SUCCESS;
            if (!_connected[i]) continue;
            count++;
            held |= st.Gamepad.wButtons;
        }
        ConnectedCount = count;
        return held;
    }

    void Loop()
    {
        while (!_stop)
        {
            try
            {
                long now = _clock.ElapsedMilliseconds;
                int mask = _mask;
                var ev = _det.Update(mask != 0 && (Poll(now) & mask) == mask, now);
                if (ev != ChordEvent.None) Handler?.Invoke(ev);
            }
            catch (Exception ex) {Log.Warn("Controller: " + ex.Message);}
            Thread.Sleep(PollMs);
        }
    }

    public void Dispose() => Stop();
}

/// <summary>xinput1_4.dll (Windows 8 and later).</summary>
public static class XInput
{
    public const uint ERROR_SUCCESS = 0;

    static bool? _available;

    /// <summary>True when the DLL loads and has XInputGetState.</summary>
    public static bool Available
    {
        get
        {
            if (_available == null)
            {
                try {XInputGetState(0, out _); _available = true;}
                catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or BadImageFormatException)
                {
                    Log.Warn("XInput not available: " + ex.Message);
                    _available = false;
                }
            }
            return _available.Value;
        }
    }

    [DllImport("xinput1_4.dll")]
    public static extern uint XInputGetState(uint dwUserIndex, out XINPUT_STATE pState);

    [StructLayout(LayoutKind.Sequential)]
    public struct XINPUT_GAMEPAD
    {
        public ushort wButtons;
        public byte bLeftTrigger;
        public byte bRightTrigger;
        public short sThumbLX;
        public short sThumbLY;
        public short sThumbRX;
        public short sThumbRY;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct XINPUT_STATE
    {
        public uint dwPacketNumber;
        public XINPUT_GAMEPAD Gamepad;
    }
}
