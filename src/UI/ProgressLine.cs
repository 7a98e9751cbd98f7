/*
 * Paints a thin bar that is empty when not busy, filled to a fraction when Value is 0 or more, and
 * shows a sliding chunk when Value is negative. A 30 ms timer advances a tick counter and
 * repaints. Both setters switch the timer on only while busy with a negative value.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace GalriTix.UI;

/// A thin determinate/indeterminate progress bar in the accent colour.
public class ProgressLine : Painted
{
    private int _tick;
    private readonly System.Windows.Forms.Timer _t = new() { Interval = 30 };
    private bool _busy;
    /// <summary>
    /// A negative value means indeterminate, so the bar starts in sliding mode.
    /// </summary>
    private double _v = -1;

    public ProgressLine()
    {
        Height = Theme.S(4);
        BackColor = Theme.Surface;
        _t.Tick += (_, _) => { _tick++; Invalidate(); };
    }

    public double Value
    {
        get => _v;
        set
        {
            _v = value;
            _t.Enabled = value < 0 && Visible && Busy;
            Invalidate();
        }
    }

    public bool Busy
    {
        get => _busy;
        set
        {
            _busy = value;
            _t.Enabled = value && _v < 0;
            Invalidate();
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(Theme.Mix(Theme.Surface, Theme.Border, 0.6f));
        if (!_busy) return;
        using var fill = new SolidBrush(Theme.Accent);
        if (_v >= 0)
        {
            // Values above 1 are capped at a full bar.
            g.FillRectangle(fill, 0, 0, (float)(Width * Math.Min(1, _v)), Height);
            return;
        }
        const float chunk = 0.25f;
        var w = Width * chunk;
        // The chunk is a quarter of the width and wraps over Width + w, so it enters from off the
        // left edge. For example, with width 400, w 100, tick 60 and a step of 6: 360 % 500 − 100
        // = 260.
        var x = (_tick * Theme.S(6) % (Width + w)) - w;
        g.FillRectangle(fill, x, 0, w, Height);
    }

    protected override void Dispose(bool disposing)
    {
        // The timer belongs to this control and is disposed with it.
        if (disposing) _t.Dispose();
        base.Dispose(disposing);
    }
}
