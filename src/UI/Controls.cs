/*
 * Dark-themed WinForms controls that draw themselves in OnPaint from Theme colours and fonts: a
 * checkbox, self-sizing labels and flow rows, flat and sidebar buttons, and a Card panel that
 * stacks labelled rows. Each control keeps small state fields such as hover, pressed or selected,
 * and calls Invalidate whenever one changes so the next paint reflects it. Card.Relayout positions
 * every row. For controls that implement IHeightForWidth, such as FitLabel and WrapRow, it asks
 * for the height they need at the control column's width. It then resizes the card itself, and the
 * resulting OnResize call back into Relayout is absorbed by a re-entrancy guard.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace GalriTix.UI {

    // ----- checkbox ----------------------------------------------------------
    public class DarkCheck : CheckBox {
        /// <summary>
        /// Set by mouse enter and leave, and read by OnPaint to switch the box to the hover accent
        /// or a stronger border mix.
        /// </summary>
        bool _hover;

        public DarkCheck() {
            // With UserPaint set, OnPaint draws the whole control. SupportsTransparentBackColor
            // permits a translucent BackColor, which BackBehind then resolves to an opaque colour.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor
                     | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        }

        static int Box { get { return Theme.S(15); } }
        static int TextGap { get { return Theme.S(8); } }

        public override Size GetPreferredSize(Size proposedSize) {
            var sz = TextRenderer.MeasureText(Text ?? "", Font, Size.Empty, TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
            // The width adds the same S(1) pad, box and gap that OnPaint uses to place the text,
            // plus a trailing S(4). The height is at least S(24), or the text height plus S(6)
            // when that is larger.
            return new Size(Theme.S(1) + Box + TextGap + sz.Width + Theme.S(4), Math.Max(Theme.S(24), sz.Height + Theme.S(6)));
        }

        protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { _hover = false; Invalidate(); base.OnMouseLeave(e); }
        /// <summary>
        /// Every property that OnPaint reads (check state, enabled, focus) forces a repaint here;
        /// focus matters because the focus rectangle is drawn only while focused.
        /// </summary>
        protected override void OnCheckedChanged(EventArgs e) { Invalidate(); base.OnCheckedChanged(e); }
        protected override void OnCheckStateChanged(EventArgs e) { Invalidate(); base.OnCheckStateChanged(e); }
        protected override void OnEnabledChanged(EventArgs e) { Invalidate(); base.OnEnabledChanged(e); }
        protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
        protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }

        /// <summary>
        /// Returns the first fully opaque colour: the control's own BackColor, then the nearest
        /// opaque ancestor, then Theme.Surface. Clearing with a translucent colour would not match
        /// what is behind the control.
        /// </summary>
        Color BackBehind() {
            if (BackColor.A == 255) return BackColor;
            for (Control p = Parent; p != null; p = p.Parent)
                if (p.BackColor.A == 255) return p.BackColor;
            return Theme.Surface;
        }

        protected override void OnPaint(PaintEventArgs e) {
            var g = e.Graphics;
            g.Clear(BackBehind());
            int box = Box, pad = Theme.S(1);
            // Centres the box vertically. For example, Height 24 and box 15 give top 4 after
            // integer division.
            int top = (Height - box) / 2;
            // Indeterminate counts as on, so it gets the accent fill just as Checked does; only
            // the mark drawn later differs.
            bool on = CheckState != CheckState.Unchecked;
            // Disabled takes precedence over checked and hover, and hover only changes the colour,
            // not the geometry.
            Color boxFill = !Enabled ? Theme.Surface2 : on ? (_hover ? Theme.AccentHover : Theme.Accent) : Theme.Input;
            Color edge = !Enabled ? Theme.Border : on ? (_hover ? Theme.AccentHover : Theme.Accent) : Theme.Mix(Theme.Border, Theme.Text, _hover ? 0.5f : 0.28f);
            Theme.Smooth(g);
            // The half-pixel offset and one-pixel shrink keep the outline stroke inside the
            // control's bounds.
            using (var path = Theme.Round(new RectangleF(pad + 0.5f, top + 0.5f, box - 1f, box - 1f), Theme.Sf(3f)))
            using (var fill = new SolidBrush(boxFill)) using (var pen = new Pen(edge, Theme.Sf(1.2f))) {
                g.FillPath(fill, path); g.DrawPath(pen, path);
            }
            if (CheckState == CheckState.Checked) {
                using (var pen = new Pen(Enabled ? Color.White : Theme.Muted, Theme.Sf(2f)) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
                    g.DrawLines(pen, new[] { new PointF(pad + box * 0.25f, top + box * 0.53f), new PointF(pad + box * 0.43f, top + box * 0.71f), new PointF(pad + box * 0.76f, top + box * 0.31f) });
            } else if (CheckState == CheckState.Indeterminate) {
                using (var mark = new SolidBrush(Enabled ? Color.White : Theme.Muted))
                    g.FillRectangle(mark, pad + box * 0.26f, top + box * 0.44f, box * 0.48f, Math.Max(2f, box * 0.12f));
            }
            g.SmoothingMode = SmoothingMode.Default;
            int tx = pad + box + TextGap;
            // Text starts after pad, box and gap. Its width is clamped to 0 so a control narrower
            // than that offset does not get a negative rectangle.
            var tr = new Rectangle(tx, 0, Math.Max(0, Width - tx), Height);
            TextRenderer.DrawText(g, Text, Font, tr, Enabled ? ForeColor : Theme.Faint,
                TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            if (Focused && ShowFocusCues) {
                // The focus outline hugs the measured text, capped to the available width, rather
                // than spanning the whole control.
                int textW = Math.Min(tr.Width, TextRenderer.MeasureText(Text ?? "", Font, Size.Empty, TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding).Width);
                // The outline is S(20) tall and centred, but never taller than the control and
                // never starting above its top edge.
                var focus = new Rectangle(tx - Theme.S(2), Math.Max(0, (Height - Theme.S(20)) / 2), textW + Theme.S(4), Math.Min(Height, Theme.S(20)));
                ControlPaint.DrawFocusRectangle(g, focus, ForeColor, BackBehind());
            }
        }
    }

    // ----- self-sizing labels / rows -----------------------------------------
    public class FitLabel : Label, IHeightForWidth {
        public int MaxLines { get; set; } = 3;
        public int LineHeight { get; set; } = Theme.S(22);

        /// <summary>
        /// AutoSize is off so the owning layout sets the height; AutoEllipsis cuts text that
        /// overflows MaxLines, and UseMnemonic off shows '&amp;' literally.
        /// </summary>
        public FitLabel() { BackColor = Color.Transparent; AutoSize = false; UseMnemonic = false; AutoEllipsis = true; Height = Theme.S(22); }
        /// <summary>
        /// Measures one line ("Ag") and the full text, both wrapped at width minus S(2), then
        /// rounds their ratio to a line count clamped to 1..MaxLines. For example, oneLine 17 and
        /// needed 51 give 3 lines, so the result is LineHeight + 34. Very narrow widths or empty
        /// text return a single LineHeight.
        /// </summary>
        public int HeightFor(int width) {
            if (width <= Theme.S(8) || string.IsNullOrEmpty(Text)) return LineHeight;
            int oneLine = TextRenderer.MeasureText("Ag", Font, new Size(width - Theme.S(2), 0), WrapFlags).Height;
            int needed = TextRenderer.MeasureText(Text, Font, new Size(width - Theme.S(2), 0), WrapFlags).Height;
            // Math.Max(1, oneLine) prevents division by zero if the measurement returns no height.
            int lines = Math.Max(1, Math.Min(MaxLines, (int)Math.Round((double)needed / Math.Max(1, oneLine))));
            return LineHeight + (lines - 1) * oneLine;
        }
        /// <summary>
        /// Both measurements in HeightFor use these same flags, so the line count compares like
        /// with like.
        /// </summary>
        const TextFormatFlags WrapFlags = TextFormatFlags.NoPrefix | TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak;
    }

    public class WrapRow : FlowLayoutPanel, IHeightForWidth {
        public WrapRow() { FlowDirection = FlowDirection.LeftToRight; WrapContents = true; BackColor = Color.Transparent; Padding = Padding.Empty; Margin = Padding.Empty; Height = Theme.S(28); }
        /// <summary>
        /// Mirrors left-to-right wrapping: widths including margins accumulate, and a control
        /// starts a new row when it would pass width, unless it is first in its row. Each row
        /// counts as the tallest child, at least S(28). For example, at width 200, three children
        /// 90 wide give 90, 180, then 270 &gt; 200, so 2 rows.
        /// </summary>
        public int HeightFor(int width) {
            int x = 0, rows = 1, maxH = Theme.S(28);
            foreach (Control c in Controls) {
                // AutoSize children are measured by their preferred size; others use their current
                // Size.
                Size ps = c.AutoSize ? c.GetPreferredSize(Size.Empty) : c.Size;
                int w = ps.Width + c.Margin.Horizontal;
                maxH = Math.Max(maxH, ps.Height + c.Margin.Vertical);
                if (x > 0 && x + w > width) { rows++; x = 0; }
                x += w;
            }
            return rows * maxH;
        }
    }

    // ----- buttons -----------------------------------------------------------
    public class FlatButton : Painted {
        /// <summary>
        /// _down is cleared on mouse up and on mouse leave, so the pressed look cannot stick after
        /// the pointer leaves while held.
        /// </summary>
        bool _hover, _down;
        public bool Primary { get; set; }
        public bool Danger { get; set; }
        public string Glyph { get; set; }

        public FlatButton(string text, bool primary = false) {
            Text = text; Primary = primary;
            Font = primary ? Theme.F("Bahnschrift SemiBold SemiCondensed|Bahnschrift SemiBold|Segoe UI Semibold", 11f, FontStyle.Regular) : Theme.BodyBold;
            // Primary buttons are taller (44 against 32) and use a different font; both start
            // S(140) wide.
            Height = Theme.S(primary ? 44 : 32); Width = Theme.S(140); Cursor = Cursors.Hand; TabStop = true;
        }

        protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { _hover = false; _down = false; Invalidate(); base.OnMouseLeave(e); }
        protected override void OnMouseDown(MouseEventArgs e) { _down = true; Invalidate(); base.OnMouseDown(e); }
        protected override void OnMouseUp(MouseEventArgs e) { _down = false; Invalidate(); base.OnMouseUp(e); }
        protected override void OnEnabledChanged(EventArgs e) { Invalidate(); base.OnEnabledChanged(e); }
        protected override void OnTextChanged(EventArgs e) { Invalidate(); base.OnTextChanged(e); }

        protected override void OnPaint(PaintEventArgs e) {
            // Clearing with the parent's colour makes the area outside the rounded corners blend
            // in; with no parent, Theme.Bg is used.
            var g = e.Graphics; Theme.Smooth(g); g.Clear(Parent?.BackColor ?? Theme.Bg);
            var br = new RectangleF(.5f, .5f, Width - 1.5f, Height - 1.5f);
            Color fill, edge, fg;
            // Disabled wins, then Primary or Danger, then the neutral style. When both flags are
            // set, Danger's red base replaces the accent.
            if (!Enabled) { fill = Theme.Surface2; edge = Theme.Border; fg = Theme.Faint; }
            else if (Primary || Danger) {
                Color baseC = Danger ? Color.FromArgb(150, 40, 46) : Theme.Accent;
                // Pressed mixes the base with black at .2 and hover mixes it with white at .12;
                // the edge matches the fill so no separate border shows.
                fill = _down ? Theme.Mix(baseC, Color.Black, .2f) : _hover ? Theme.Mix(baseC, Color.White, .12f) : baseC;
                edge = fill; fg = Color.White;
            } else {
                fill = _down ? Theme.Surface : _hover ? Theme.Mix(Theme.Surface2, Color.White, .06f) : Theme.Surface2;
                edge = _hover ? Theme.Mix(Theme.Border, Theme.Text, .25f) : Theme.Border;
                fg = Theme.Text;
            }
            using (var path = Theme.Round(br, Theme.Sf(6f)))
            using (var fb = new SolidBrush(fill)) using (var pen = new Pen(edge)) { g.FillPath(fb, path); g.DrawPath(pen, path); }
            // accent flash on primary
            if (Primary && Enabled) {
                using (var glow = new SolidBrush(Color.FromArgb(40, 255, 255, 255)))
                    g.FillPolygon(glow, new[] { new PointF(Width - Theme.S(46), 0), new PointF(Width - Theme.S(30), 0), new PointF(Width - Theme.S(52), Height), new PointF(Width - Theme.S(68), Height) });
            }
            // A Glyph is joined to the text with two spaces. Primary upper-cases only what is
            // drawn, leaving Text unchanged.
            string t = string.IsNullOrEmpty(Glyph) ? Text : (Glyph + "  " + Text);
            TextRenderer.DrawText(g, Primary ? t.ToUpperInvariant() : t, Font, Rectangle.Round(br), fg,
                TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }
    }

    // ----- sidebar nav -------------------------------------------------------
    public class NavButton : Painted {
        bool _sel, _hover;
        /// <summary>
        /// The setter repaints at once, so a caller switching selection between buttons sees the
        /// change immediately.
        /// </summary>
        public bool Selected { get { return _sel; } set { _sel = value; Invalidate(); } }
        public string Glyph { get; set; }

        public NavButton(string text, string glyph) {
            Text = text; Glyph = glyph; Height = Theme.S(44); Cursor = Cursors.Hand; BackColor = Theme.Bg; Font = Theme.BodyBold;
        }
        protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); }
        protected override void OnMouseLeave(EventArgs e) { _hover = false; Invalidate(); }
        protected override void OnPaint(PaintEventArgs e) {
            var g = e.Graphics; Theme.Smooth(g);
            // Three backgrounds: Surface when selected, a Bg/Surface mix on hover, plain Bg
            // otherwise.
            g.Clear(_sel ? Theme.Surface : (_hover ? Theme.Mix(Theme.Bg, Theme.Surface, .6f) : Theme.Bg));
            // Accent bar on the left edge, inset S(8) from the top and bottom, shown only when
            // selected.
            if (_sel) using (var b = new SolidBrush(Theme.Accent)) g.FillRectangle(b, 0, Theme.S(8), Theme.S(3), Height - Theme.S(16));
            var icoF = Theme.F("Segoe Fluent Icons|Segoe MDL2 Assets", 12f, FontStyle.Regular);
            // The glyph sits in a S(24)-wide column starting at S(18), and the label text starts
            // at S(52); the accent colour marks selection on the glyph.
            TextRenderer.DrawText(g, Glyph ?? "", icoF, new Rectangle(Theme.S(18), 0, Theme.S(24), Height), _sel ? Theme.Accent : Theme.Muted, TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
            TextRenderer.DrawText(g, Text, Font, new Rectangle(Theme.S(52), 0, Width - Theme.S(56), Height), _sel ? Theme.Text : Theme.Muted, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
        }
    }

    // ----- card section ------------------------------------------------------
    public class Card : Panel {
        public string Title { get; set; }
        public string Subtitle { get; set; }
        /// <summary>
        /// Percentage of the inner width given to the label column. At 46, labels get 46% and
        /// controls the remaining 54%.
        /// </summary>
        public int LabelPct { get; set; } = 46;
        public int RowGap { get; set; } = Theme.S(6);
        public int MinRowHeight { get; set; } = Theme.S(28);
        public bool AutoHeight { get; set; } = true;

        /// <summary>
        /// Rows in display order. Gap rows have no Ctrl, and wide rows have no Label.
        /// </summary>
        readonly List<Row> _rows = new List<Row>();
        /// <summary>
        /// Re-entrancy guard: Relayout may set Height, which raises OnResize and calls Relayout
        /// again; the nested call returns at once.
        /// </summary>
        bool _laying;
        class Row { public Control Label; public Control Ctrl; public int Height; public bool Wide; public Control Hint; public bool Hidden; }

        public Card(string title = null, string subtitle = null) {
            Title = title; Subtitle = subtitle;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Theme.Surface; ForeColor = Theme.Text;
            // The top padding reserves room for the title (46) or title plus subtitle (62),
            // matching where OnPaint draws them at S(15) and S(38). It is computed only here.
            Padding = new Padding(Theme.S(16), Theme.S(string.IsNullOrEmpty(title) ? 14 : (subtitle == null ? 46 : 62)), Theme.S(16), Theme.S(14));
        }

        int Top0 { get { return Padding.Top; } }

        public Control AddRow(string label, Control c, string hint = null) {
            var l = Ui.Lbl(label, Theme.Label, Theme.Muted);
            l.AutoEllipsis = true;
            Label h = null;
            // The hint label is added only when a hint is given; Relayout places it under the
            // control in the control column.
            if (hint != null) { h = Ui.Lbl(hint, Theme.Small, Theme.Faint); h.AutoEllipsis = true; Controls.Add(h); }
            Controls.Add(l); Controls.Add(c);
            _rows.Add(new Row { Label = l, Ctrl = c, Height = Math.Max(MinRowHeight, c.Height), Hint = h });
            Relayout(); return c;
        }

        /// <summary>
        /// A height of 0 or less keeps the control's current Height for the row.
        /// </summary>
        public Control AddWide(Control c, int height = -1) {
            Controls.Add(c);
            _rows.Add(new Row { Ctrl = c, Wide = true, Height = height > 0 ? height : c.Height });
            Relayout(); return c;
        }

        public Label AddNote(string text, Color? color = null, int lines = 2) {
            var l = Ui.Lbl(text, Theme.Small, color ?? Theme.Faint);
            l.AutoSize = false;
            // The note's row height is S(16) per requested line plus S(2).
            AddWide(l, Theme.S(16) * lines + Theme.S(2));
            return l;
        }

        /// <summary>
        /// A gap row only advances y during layout. No Relayout runs here, so it takes effect on
        /// the next layout pass.
        /// </summary>
        public void AddGap(int px) { _rows.Add(new Row { Height = Theme.S(px), Wide = true }); }

        /// <summary>
        /// Removes and disposes each row's label, control and hint, including controls the caller
        /// passed to AddRow or AddWide, so callers must not reuse them afterwards.
        /// </summary>
        public void ClearRows() {
            foreach (var r in _rows) foreach (var c in new[] { r.Label, r.Ctrl, r.Hint })
                if (c != null) { Controls.Remove(c); c.Dispose(); }
            _rows.Clear();
            Relayout();
        }

        // key/value grid that wraps long values instead of clipping them
        public void SetPairs(IEnumerable<KeyValuePair<string, string>> pairs, Color? valueColor = null) {
            // AddRow still runs the custom Relayout on each call; the final Relayout after
            // ResumeLayout places everything once the whole set is in.
            SuspendLayout();
            ClearRows();
            // These compact spacing values stay on the card after SetPairs, so rows added later
            // also use them.
            RowGap = Theme.S(1);
            MinRowHeight = Theme.S(22);
            foreach (var kv in pairs) {
                // Each value is a FitLabel with up to four wrapped lines; a null value is shown as
                // empty text.
                var v = new FitLabel { Text = kv.Value ?? "", Font = Theme.Body, ForeColor = valueColor ?? Theme.Text, MaxLines = 4 };
                AddRow(kv.Key, v);
            }
            ResumeLayout();
            Relayout();
        }

        public Label AddSection(string text) {
            var l = Ui.Lbl(text.ToUpperInvariant(), Theme.SmallBold, Theme.Gold);
            AddWide(l, Theme.S(24));
            return l;
        }

        public void SetRowHeight(Control c, int height) {
            // Rows are found by control reference, and only the first match is changed; an unknown
            // control is ignored.
            var r = _rows.FirstOrDefault(x => x.Ctrl == c);
            // An unchanged height returns early to avoid a needless relayout.
            if (r == null || r.Height == height) return;
            r.Height = height;
            Relayout();
        }

        public void SetRowVisible(Control c, bool visible) {
            var r = _rows.FirstOrDefault(x => x.Ctrl == c);
            if (r == null) return;
            // The Hidden flag lets Relayout skip the row even while the card itself is hidden,
            // when child Visible reads false for every row.
            r.Hidden = !visible;
            r.Ctrl.Visible = visible;
            if (r.Label != null) r.Label.Visible = visible;
            if (r.Hint != null) r.Hint.Visible = visible;
            Relayout();
        }

        protected override void OnResize(EventArgs e) { base.OnResize(e); Relayout(); }

        public void Relayout() {
            if (_laying) return;
            _laying = true;
            try {
                // The inner width is at least S(60), so a very narrow card still gives positive
                // column widths.
                int x = Padding.Left, w = Math.Max(Theme.S(60), Width - Padding.Left - Padding.Right), y = Top0;
                int labelW = w * LabelPct / 100, after = 0;
                foreach (var r in _rows) {
                    if (r.Hidden) continue;
                    // Rows whose control and label were both hidden directly are skipped too; wide
                    // rows have no label, so only Hidden skips them. While the card itself is hidden
                    // (form not shown, page not selected) every child reads as hidden, so then none is.
                    if (Visible && r.Ctrl != null && !r.Ctrl.Visible && r.Label != null && !r.Label.Visible) continue;
                    // Remembers the gap added after this row so AutoHeight can take it back if
                    // this turns out to be the last row laid out.
                    after = r.Ctrl == null ? 0 : RowGap;
                    if (r.Ctrl == null) { y += r.Height; continue; }
                    if (r.Wide) { r.Ctrl.SetBounds(x, y, w, r.Height); y += r.Height + RowGap; continue; }
                    int cw = w - labelW;
                    bool fit = r.Ctrl is IHeightForWidth;
                    // Self-sizing controls are asked for their height at the control column width;
                    // other controls keep their own Height.
                    int cwant = fit ? ((IHeightForWidth)r.Ctrl).HeightFor(cw) : r.Ctrl.Height;
                    int rh = Math.Max(MinRowHeight, cwant);
                    // A tall wrapping control keeps its label beside the first line, centred in a
                    // MinRowHeight band; otherwise the label is centred in the whole row. For
                    // example, MinRowHeight 28 and label height 20 give an offset of 4.
                    int yl = fit && cwant > MinRowHeight ? y + (MinRowHeight - Theme.S(20)) / 2 : y + (rh - Theme.S(20)) / 2;
                    r.Label.SetBounds(x, yl, labelW - Theme.S(8), Theme.S(20));
                    // The control is centred vertically in the row; when cwant exceeds
                    // MinRowHeight, rh equals cwant and the offset is 0.
                    r.Ctrl.SetBounds(x + labelW, y + (rh - cwant) / 2, cw, cwant);
                    y += rh;
                    // The hint sits directly below the control, S(16) tall, and adds that height
                    // to the row before the gap.
                    if (r.Hint != null) { r.Hint.SetBounds(x + labelW, y, w - labelW, Theme.S(16)); y += Theme.S(16); }
                    y += RowGap;
                }
                if (AutoHeight) {
                    // The gap after the last visible row (none after a gap row or with no rows) is
                    // taken back so the bottom padding is exact.
                    int h = y - after + Padding.Bottom;
                    // Height is assigned only when it changes. The resulting OnResize re-enters
                    // Relayout, which the _laying guard turns into a no-op.
                    if (Height != h) Height = h;
                }
            } finally { _laying = false; }
        }

        protected override void OnPaint(PaintEventArgs e) {
            // The card clears with its parent's colour first, so the corners outside the radius-10
            // rounded panel blend into the parent.
            var g = e.Graphics; Theme.Smooth(g); g.Clear(Parent?.BackColor ?? Theme.Bg);
            using (var path = Theme.Round(new RectangleF(.5f, .5f, Width - 1.5f, Height - 1.5f), Theme.Sf(10f)))
            using (var fill = new SolidBrush(Theme.Surface)) using (var pen = new Pen(Theme.Border))
            { g.FillPath(fill, path); g.DrawPath(pen, path); }
            if (!string.IsNullOrEmpty(Title)) {
                // A small accent bar sits left of the title. The title is upper-cased when drawn,
                // and the subtitle is drawn only when a title exists.
                using (var ac = new SolidBrush(Theme.Accent)) g.FillRectangle(ac, Padding.Left, Theme.S(19), Theme.S(3), Theme.S(14));
                TextRenderer.DrawText(g, Title.ToUpperInvariant(), Theme.CardTitle, new Point(Padding.Left + Theme.S(10), Theme.S(15)), Theme.Text, TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
                if (!string.IsNullOrEmpty(Subtitle))
                    TextRenderer.DrawText(g, Subtitle, Theme.Small, new Rectangle(Padding.Left, Theme.S(38), Width - Padding.Horizontal, Theme.S(18)), Theme.Muted, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
            }
        }
    }
}
