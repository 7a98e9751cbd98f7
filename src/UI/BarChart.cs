/*
 * Draws a horizontal bar chart on a rounded card, one row per BarItem in list order, with every
 * bar scaled against the largest primary or secondary value so all rows share one axis. The item
 * at BaselineIndex is marked as the baseline, and every other row shows its percentage difference
 * from it, coloured according to LowerIsBetter. PreferredHeight uses the same header and per-row
 * spacing as OnPaint, so sizing the control by it leaves room for every row.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using GalriTix.Core;
namespace GalriTix.UI
{
    /// <summary>
    /// One chart row: Label and Sub are stacked in the left column, Value sets the bar length and
    /// the printed number, and Color tints the bar gradient.
    /// </summary>
    public class BarItem
    {
        public string Label;
        public string Sub;
        public double Value;
        /// <summary>
        /// NaN means there is no secondary value, so OnPaint skips the inner dark bar and leaves
        /// this item's secondary out of the scale maximum.
        /// </summary>
        public double Secondary = double.NaN;
        public Color Color;
    }

    public class BarChart : Painted
    {
        public List<BarItem> Items { get; } = new List<BarItem>();
        public string Title { get; set; } = "";
        public string Unit { get; set; } = "fps";
        public string SecondaryName { get; set; } = "";
        public bool LowerIsBetter { get; set; }
        /// <summary>
        /// Index into Items of the reference row; any index outside the list, such as -1, turns off
        /// the percentage deltas and the baseline tag.
        /// </summary>
        public int BaselineIndex { get; set; }
        public BarChart() { BackColor = Theme.Surface; }
        /// <summary>
        /// Mirrors OnPaint's layout of 64 for the header, 52 per row and 16 at the bottom, each
        /// passed through Theme.S; an empty list still reserves one row's height.
        /// </summary>
        public int PreferredHeight => Theme.S(64) + Math.Max(1, Items.Count) * Theme.S(52) + Theme.S(16);
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Theme.Smooth(g);
            // Clearing to the parent's colour first makes the area outside the rounded corners
            // match whatever the chart sits on.
            g.Clear(Parent?.BackColor ?? Theme.Bg);
            using (var path = Theme.Round(new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f), Theme.Sf(10)))
            {
                using (var br = new SolidBrush(Theme.Surface)) g.FillPath(br, path);
                using (var pen = new Pen(Theme.Border)) g.DrawPath(pen, path);
            }
            TextRenderer.DrawText(g, Title.ToUpperInvariant(), Theme.CardTitle, new Point(Theme.S(16), Theme.S(14)), Theme.Text, TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
            if (!string.IsNullOrEmpty(SecondaryName))
                TextRenderer.DrawText(g, "Bright bar = metric · inner dark bar = " + SecondaryName, Theme.Small, new Point(Theme.S(16), Theme.S(36)), Theme.Faint, TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
            if (Items.Count == 0)
            {
                TextRenderer.DrawText(g, "Tick runs on the left to compare them.", Theme.Body, ClientRectangle, Theme.Faint, TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
                return;
            }
            // The label column is capped at a third of the width so narrow controls keep room for
            // bars, and the right 210 units are kept for the value text and the delta.
            int labelW = Math.Min(Theme.S(330), Width / 3);
            int barX = Theme.S(16) + labelW + Theme.S(12);
            int barEnd = Width - Theme.S(210);
            // Each item contributes the larger of its value and its secondary. With values 60 and
            // 90 and a secondary of 100, max is 100 and the 90 bar spans 90% of the track.
            double max = Items.Max(i => Math.Max(i.Value, double.IsNaN(i.Secondary) ? 0 : i.Secondary));
            // Keeps the width division usable when every value is zero or negative.
            if (max <= 0) max = 1;
            double baseline = BaselineIndex >= 0 && BaselineIndex < Items.Count ? Items[BaselineIndex].Value : double.NaN;
            int y = Theme.S(64);
            for (int i = 0; i < Items.Count; i++)
            {
                var it = Items[i];
                TextRenderer.DrawText(g, it.Label, Theme.BodyBold, new Rectangle(Theme.S(16), y + Theme.S(2), labelW, Theme.S(20)), Theme.Text, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
                TextRenderer.DrawText(g, it.Sub ?? "", Theme.Small, new Rectangle(Theme.S(16), y + Theme.S(22), labelW, Theme.S(18)), Theme.Faint, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
                // A negative value is clamped to zero width, and the rectangle below still gets at
                // least 2 pixels so the row stays visible.
                float w = (float)((barEnd - barX) * Math.Max(0, it.Value) / max);
                var rect = new RectangleF(barX, y + Theme.S(4), Math.Max(2, w), Theme.S(32));
                using (var path = Theme.Round(rect, Theme.Sf(5)))
                using (var br = new LinearGradientBrush(rect, Theme.Mix(it.Color, Color.White, 0.08f), Theme.Mix(it.Color, Color.Black, 0.25f), LinearGradientMode.Horizontal))
                    g.FillPath(br, path);
                // Secondary value drawn as a darker inner bar (e.g. 1% low vs average).
                if (!double.IsNaN(it.Secondary) && it.Secondary > 0)
                {
                    float w2 = (float)((barEnd - barX) * it.Secondary / max);
                    var inner = new RectangleF(barX, y + Theme.S(26), Math.Max(2, w2), Theme.S(10));
                    using (var br = new SolidBrush(Color.FromArgb(150, 0, 0, 0))) g.FillRectangle(br, inner);
                }
                // Values under 20 get two decimals and larger ones get one, so 8.456 prints "8.46"
                // and 143.21 prints "143.2", each followed by Unit.
                string valText = it.Value.ToString(it.Value < 20 ? "0.00" : "0.0", Fmt.Inv) + " " + Unit;
                TextRenderer.DrawText(g, valText, Theme.Num(13), new Point(barX + (int)w + Theme.S(10), y + Theme.S(6)), Theme.Text, TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
                if (!double.IsNaN(baseline) && baseline > 0 && i != BaselineIndex)
                {
                    // This is the relative change from the baseline: with a baseline of 100, a
                    // value of 112 gives +12.0%. LowerIsBetter flips which sign counts as better,
                    // and any change under 1% in either direction is drawn muted.
                    double pct = (it.Value / baseline - 1) * 100;
                    bool better = LowerIsBetter ? pct < 0 : pct > 0;
                    string dt = (pct >= 0 ? "+" : "") + pct.ToString("0.0", Fmt.Inv) + "%";
                    TextRenderer.DrawText(g, dt, Theme.SmallBold, new Point(Width - Theme.S(70), y + Theme.S(12)), Math.Abs(pct) < 1 ? Theme.Muted : better ? Theme.Good : Theme.Bad, TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
                }
                else if (i == BaselineIndex)
                    TextRenderer.DrawText(g, "baseline", Theme.Small, new Point(Width - Theme.S(70), y + Theme.S(12)), Theme.Faint, TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
                y += Theme.S(52);
            }
        }
    }
}
