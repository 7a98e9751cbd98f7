/*
 * Supplies a numeric up-down whose wheel scrolls the page instead of changing its value, and
 * factory helpers that build themed labels, text boxes, numbers, checkboxes, buttons and row
 * panels. The wheel forwarding walks up the parent chain to the first auto-scrolling container and
 * sends it the same message. This lets a pointer resting over a control still scroll the page.
 * PathRow and Flow return panels that lay out their own children. PathRow does this on every
 * resize, and Flow by flowing its items left to right.
 */
using System;
using System.Runtime.InteropServices;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace GalriTix.UI;

/// A NumericUpDown whose mouse wheel reaches the page (same fix as DarkCombo).
public class DarkNumeric : NumericUpDown
{
    protected override void WndProc(ref Message m)
    {
        // The wheel message is diverted before the base handler sees it, so the wheel never steps
        // the value.
        if (m.Msg == 0x20A) { Ui.ForwardWheel(this, ref m); return; }
        base.WndProc(ref m);
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        // Marking the event handled and skipping the base call stops any wheel event that still
        // arrives from changing the value.
        if (e is HandledMouseEventArgs h) h.Handled = true;
    }
}

/// Widget factories shared by the Run, Results and Settings pages.
public static class Ui
{
    [DllImport("user32.dll")] private static extern IntPtr SendMessage(IntPtr h, int msg, IntPtr w, IntPtr l);

    /// Hand a wheel message to the nearest scrolling ancestor, like a native control would.
    public static void ForwardWheel(Control from, ref Message m)
    {
        Control? parent = from.Parent;
        while (parent != null && !(parent is ScrollableControl sc && sc.AutoScroll)) parent = parent.Parent;
        // Reading Handle on a parent without one would create it, so the message is sent only to a
        // parent that already has a handle.
        if (parent != null && parent.IsHandleCreated) SendMessage(parent.Handle, m.Msg, m.WParam, m.LParam);
        // A zero result reports the message as processed.
        m.Result = IntPtr.Zero;
    }
    /// <summary>
    /// AutoSize is off, so the width comes from the caller or the row layout. UseMnemonic off keeps
    /// ampersands in the text literal.
    /// </summary>
    public static Label Lbl(string text, Font? font = null, Color? color = null) => new()
    {
        Text = text, Font = font ?? Theme.Body, ForeColor = color ?? Theme.Text, BackColor = Color.Transparent,
        AutoSize = false, Height = Theme.S(20), UseMnemonic = false,
    };

    public static TextBox Txt(string text = "", bool multiline = false)
    {
        var t = new TextBox
        {
            Text = text, BackColor = Theme.Input, ForeColor = Theme.Text, BorderStyle = BorderStyle.FixedSingle,
            Font = Theme.Body, Multiline = multiline,
        };
        // Multiline boxes get a monospace font, a vertical scrollbar and no wrapping. They also
        // take Return as a newline, which DarkDialog leaves alone for them.
        if (multiline)
        {
            t.ScrollBars = ScrollBars.Vertical;
            t.AcceptsReturn = true;
            t.Font = Theme.Mono;
            t.WordWrap = false;
        }
        return t;
    }

    /// <summary>
    /// The initial value is clamped into [min, max] after both bounds are set, because the base
    /// setter rejects out-of-range values. For example, Num(1, 10, 25) starts at 10.
    /// </summary>
    public static NumericUpDown Num(int min, int max, int val, int inc = 1) => new DarkNumeric
    {
        Minimum = min, Maximum = max, Value = Math.Max(min, Math.Min(max, val)), Increment = inc,
        BackColor = Theme.Input, ForeColor = Theme.Text, BorderStyle = BorderStyle.FixedSingle, Font = Theme.Body,
    };

    public static CheckBox Chk(string text, bool value = false) => new DarkCheck
    {
        Text = text, Checked = value, ForeColor = Theme.Text, BackColor = Color.Transparent,
        Font = Theme.Body, FlatStyle = FlatStyle.Flat, AutoSize = false, Height = Theme.S(24),
    };

    public static FlatButton Btn(string text, EventHandler? click, bool primary = false, int width = 0)
    {
        var b = new FlatButton(text, primary);
        // A width of 0 keeps the button's own default width.
        if (width > 0) b.Width = Theme.S(width);
        if (click != null) b.Click += click;
        return b;
    }

    /// A textbox plus buttons in a row; the box fills the remaining width.
    public static Panel PathRow(TextBox box, params FlatButton[] buttons)
    {
        var p = new Panel { Height = Theme.S(30), BackColor = Color.Transparent };
        p.Controls.Add(box);
        foreach (var b in buttons) { b.Height = Theme.S(28); p.Controls.Add(b); }
        p.Resize += (_, _) =>
        {
            var x = p.Width;
            // Buttons are placed from the right edge leftwards with a gap after each, and the box
            // takes what is left, never less than Theme.S(40). For example, a 500-wide row with
            // two 80-wide buttons and a gap of 6 leaves the box 500 − 80 − 6 − 80 − 6 = 328 wide.
            // Nothing is placed until the panel's first resize.
            foreach (var b in buttons.Reverse()) { x -= b.Width; b.SetBounds(x, 1, b.Width, Theme.S(28)); x -= Theme.S(6); }
            box.SetBounds(0, Theme.S(3), Math.Max(Theme.S(40), x), box.Height);
        };
        return p;
    }

    /// Lay out controls side by side in a FlowLayoutPanel (used inside a row cell).
    public static Panel Flow(params Control[] items)
    {
        var p = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.LeftToRight, WrapContents = false, BackColor = Color.Transparent,
            Height = Theme.S(32), Padding = Padding.Empty, Margin = Padding.Empty,
        };
        // Each item gets only a right margin, so items sit apart with nothing before the first.
        // Wrapping is off, so items that don't fit are clipped rather than moved to a new line.
        foreach (var c in items) { c.Margin = new Padding(0, 0, Theme.S(8), 0); p.Controls.Add(c); }
        return p;
    }
}
