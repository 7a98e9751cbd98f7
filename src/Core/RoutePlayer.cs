using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace GalriTix.Core;

/// <summary>
/// Replays a route's events at their times into the window in front. Keys and buttons it pressed
/// are released on every way out, so nothing stays held in the game.
/// </summary>
public class RoutePlayer
{
    // Pressed and not yet released: keys as (vk, extended), buttons by number.
    readonly HashSet<(int vk, bool ext)> _keys = new();
    readonly HashSet<int> _buttons = new();

    /// <summary>
    /// Plays until the route's length has passed. Returns true when it ran out or stop() turned
    /// true, false as soon as focused() turns false (the rest is not sent, so no keys reach other
    /// apps).
    /// </summary>
    public bool Play(Route route, Func<bool> stop, Func<bool> focused)
    {
        var events = route.Events;
        var sw = Stopwatch.StartNew();
        int i = 0;
        try
        {
            while (true)
            {
                if (stop()) return true;
                // Checked before every batch, so a switch to another app stops the input within
                // one slice.
                if (!focused()) return false;
                double now = sw.Elapsed.TotalMilliseconds;
                while (i < events.Count && events[i].T <= now) Send(events[i++]);
                if (i >= events.Count && now >= route.LengthMs) return true;
                Thread.Sleep(1);
            }
        }
        finally
        {
            ReleaseAll();
        }
    }

    void Send(InputEvent e)
    {
        switch (e.Kind)
        {
            case InputKind.MouseMove:
                Win32Input.MouseMove(e.A, e.B);
                break;
            case InputKind.MouseButton:
                bool bDown = e.B != 0;
                // An up for a button this player never pressed (held before the recording
                // started) is left out.
                if (bDown ? _buttons.Add(e.A) : _buttons.Remove(e.A)) Win32Input.Button(e.A, bDown);
                break;
            case InputKind.Wheel:
                Win32Input.Wheel(e.A);
                break;
            case InputKind.Key:
                bool kDown = e.B != 0;
                if (kDown) _keys.Add((e.A, e.Extended));
                else if (!_keys.Remove((e.A, e.Extended))) break;
                Win32Input.Key(e.A, kDown, e.Extended);
                break;
        }
    }

    void ReleaseAll()
    {
        foreach (var k in _keys)
        {
            try {Win32Input.Key(k.vk, false, k.ext);} catch (Exception ex) {Log.Warn("Releasing key " + k.vk + " failed: " + ex.Message);}
        }
        foreach (var b in _buttons)
        {
            try {Win32Input.Button(b, false);} catch (Exception ex) {Log.Warn("Releasing mouse button " + b + " failed: " + ex.Message);}
        }
        _keys.Clear();
        _buttons.Clear();
    }
}
