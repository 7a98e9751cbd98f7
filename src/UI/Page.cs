using System;
using System.Drawing;
using System.Windows.Forms;

namespace GalriTix.UI
{
    /// <summary>
    /// The base of the five pages: a title and subtitle at the top, then the page's cards in
    /// <see cref="Inner"/>, laid out by the page's own <see cref="LayoutBody"/>. The page scrolls
    /// vertically (and sideways once the window is narrower than <see cref="MinInnerWidth"/>) and
    /// lays itself out again whenever it is resized.
    /// </summary>
    public class Page : Panel
    {
        protected MainForm F { get; }
        public Label TitleLbl { get; }
        public Label SubLbl { get; }
        /// <summary>What the page adds its cards to; it is as wide as the page and as tall as the content.</summary>
        public Panel Inner { get; }
        /// <summary>Set by the page at the end of its constructor; layout waits for it.</summary>
        protected bool IsReady { get; set; }
        /// <summary>Below this width the page scrolls sideways instead of squeezing its columns.</summary>
        public int MinInnerWidth { get; set; } = Theme.S(860);
        /// <summary>Space between cards.</summary>
        public int Gap { get; } = Theme.S(20);
        /// <summary>Margin around the content.</summary>
        public int Pad { get; } = Theme.S(24);

        bool _laying, _again;

        public Page(MainForm f, string title, string subtitle)
        {
            F = f;
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint, true);
            BackColor = Theme.Bg; ForeColor = Theme.Text;
            AutoScroll = true;
            Inner = new InnerPanel { BackColor = Theme.Bg, Location = Point.Empty };
            TitleLbl = Ui.Lbl(title, Theme.Num(20), Theme.Text);
            TitleLbl.AutoEllipsis = true;
            SubLbl = Ui.Lbl(subtitle, Theme.Body, Theme.Muted);
            SubLbl.AutoEllipsis = true;
            Inner.Controls.Add(TitleLbl);
            Inner.Controls.Add(SubLbl);
            Controls.Add(Inner);
        }

        /// <summary>Lays the page out for its current size; the page's own columns come from LayoutBody.</summary>
        public void DoLayout()
        {
            if (!IsReady || _laying) return;
            // Sizing Inner can add or remove a scrollbar, which resizes the client area while this
            // runs; that resize is remembered and laid out again (twice at most).
            for (int pass = 0; pass < 3; pass++)
            {
                _again = false;
                _laying = true;
                try { LayoutOnce(); }
                finally { _laying = false; }
                if (!_again) break;
            }
        }

        void LayoutOnce()
        {
            SuspendLayout();
            Inner.SuspendLayout();
            try
            {
                // The page has no border, so its size is the client area without scrollbars. The
                // content is laid out at that width first; when it then runs past the bottom, the
                // vertical scrollbar will take its share, so it is laid out again that much narrower.
                int full = Width, vsb = SystemInformation.VerticalScrollBarWidth, hsb = SystemInformation.HorizontalScrollBarHeight;
                int w = Math.Max(MinInnerWidth, full);
                int bottom = LayoutAt(w);
                if (bottom + Pad > Height - (w > full ? hsb : 0))
                {
                    int narrow = Math.Max(MinInnerWidth, full - vsb);
                    if (narrow != w) { w = narrow; bottom = LayoutAt(w); }
                }
                // Inner sits at the scroll position, so laying out keeps the page where it was scrolled.
                Inner.SetBounds(AutoScrollPosition.X, AutoScrollPosition.Y, w, bottom + Pad);
            }
            finally
            {
                Inner.ResumeLayout(false);
                ResumeLayout(true);
            }
        }

        /// <summary>Title, subtitle and the page's body at an inner width; returns the body's bottom.</summary>
        int LayoutAt(int w)
        {
            int cw = w - 2 * Pad;
            TitleLbl.SetBounds(Pad, Theme.S(16), cw, Theme.S(36));
            SubLbl.SetBounds(Pad, Theme.S(52), cw, SubHeight(cw));
            int bottom = LayoutBody(Pad, SubLbl.Bottom + Theme.S(18), cw);
            // A page may narrow the subtitle to make room beside it (Results puts buttons there);
            // when it then needs another line, the body moves down once.
            int need = SubHeight(SubLbl.Width);
            if (need != SubLbl.Height)
            {
                SubLbl.Height = need;
                bottom = LayoutBody(Pad, SubLbl.Bottom + Theme.S(18), cw);
            }
            return bottom;
        }

        /// <summary>One line, or two when the subtitle wraps at that width.</summary>
        int SubHeight(int width)
        {
            if (string.IsNullOrEmpty(SubLbl.Text) || width <= 0) return Theme.S(20);
            const TextFormatFlags wrap = TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix | TextFormatFlags.TextBoxControl;
            int one = TextRenderer.MeasureText("Ag", SubLbl.Font, new Size(width, 0), wrap).Height;
            int all = TextRenderer.MeasureText(SubLbl.Text, SubLbl.Font, new Size(width, 0), wrap).Height;
            return all > one * 3 / 2 ? one * 2 + Theme.S(4) : Theme.S(20);
        }

        /// <summary>Lays out the page's cards from (x, y) across width; returns the bottom of the content.</summary>
        protected virtual int LayoutBody(int x, int y, int width) => y;

        /// <summary>
        /// Places the controls one under another, Gap apart, each as wide as width and as tall as
        /// it wants to be (a card sizes itself to its rows once its width is set); returns the
        /// bottom of the last one.
        /// </summary>
        protected int Stack(int x, int y, int width, params Control[] items)
        {
            int bottom = y;
            bool first = true;
            foreach (var c in items)
            {
                if (c == null) continue;
                if (!first) y = bottom + Gap;
                first = false;
                int h = c is IHeightForWidth hw ? hw.HeightFor(width) : c.Height;
                c.SetBounds(x, y, width, h);
                // A card fits its height to its rows when its width changes; Mono can put the
                // height given here back after that, so the card is asked once more.
                if (c is Card card && card.AutoHeight) card.Relayout();
                bottom = c.Bottom;
            }
            return bottom;
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            if (_laying) { _again = true; return; }
            DoLayout();
        }

        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            if (Visible) DoLayout();
        }

        class InnerPanel : Panel
        {
            public InnerPanel()
            {
                SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint, true);
            }
        }
    }
}
