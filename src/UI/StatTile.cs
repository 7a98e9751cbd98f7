/*
 * Draws one statistic card with an accent bar, an uppercase caption, a large value with an
 * optional unit beside it, and an optional footnote. Set replaces value, unit and sub-text
 * together and then invalidates. Text is fitted to the tile rather than clipped: the caption tries
 * its full and short forms at three sizes before falling back to an ellipsis, and the value font
 * shrinks in steps of 2 down to 12. Hero tiles are taller, start the value at 40 rather than 26,
 * and blend AccentColor into the background and border.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using GalriTix.Core;
namespace GalriTix.UI
{
    public class StatTile : Painted
    {
        public bool Hero { get; set; }
        public string Caption { get; set; } = "";
        /// <summary>
        /// Fallback caption tried after the full one fails to fit; it is ignored when empty or
        /// equal to Caption.
        /// </summary>
        public string ShortCaption { get; set; } = "";
        public string Value { get; set; } = "—";
        public string Unit { get; set; } = "";
        public string Sub { get; set; } = "";
        public Color AccentColor { get; set; } = Theme.Accent;
        public StatTile(string caption, bool hero = false)
        {
            Caption = caption;
            Hero = hero;
            // Hero tiles pass 118 instead of 96 to Theme.S as their initial height.
            Height = Theme.S(hero ? 118 : 96);
            BackColor = Theme.Surface;
        }
        public void Set(string value, string unit = "", string sub = "")
        {
            Value = value;
            Unit = unit;
            Sub = sub;
            Invalidate();
        }

        /// <summary>
        /// Caption that degrades instead of clipping when tiles get narrow.
        /// </summary>
        private void DrawCaption(Graphics g)
        {
            // Width available to the caption after 24 units of horizontal margin.
            int maxW = Width - Theme.S(24);
            string caption = (Caption ?? "").ToUpperInvariant();
            string shortCap = (ShortCaption ?? "").ToUpperInvariant();
            // Full label first, then shortened forms; only genuine ellipsis (not mid-word
            // truncation) as the floor.
            foreach (string candidate in string.IsNullOrEmpty(shortCap) || shortCap == caption
                         ? new[] { caption }
                         : new[] { caption, shortCap })
            foreach (float size in new[] { 8.5f, 8.0f, 7.5f })
            {
                // Candidates are tried caption-first: the full caption at 8.5, 8.0 and 7.5, then
                // the short one at the same sizes, and the first single-line fit is drawn. Size
                // 8.5 uses SmallBold, while smaller sizes are built with Theme.F.
                Font f = size == 8.5f ? Theme.SmallBold : Theme.F("Segoe UI Semibold", size, FontStyle.Regular);
                if (TextRenderer.MeasureText(g, candidate, f, Size.Empty, TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width <= maxW)
                {
                    // Smaller fonts are drawn lower by the point difference times Theme.S(1),
                    // rounded, so 7.5 moves down by one Theme.S(1) step.
                    TextRenderer.DrawText(g, candidate, f, new Point(Theme.S(14), Theme.S(22) + (int)Math.Round((8.5f - size) * Theme.S(1))), Theme.Muted, TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
                    return;
                }
            }
            // When no candidate fits, the short caption (or the full one if there is no short one)
            // is drawn at 7.5 and ends with an ellipsis.
            TextRenderer.DrawText(g, string.IsNullOrEmpty(shortCap) ? caption : shortCap, Theme.F("Segoe UI Semibold", 7.5f, FontStyle.Regular), new Rectangle(Theme.S(14), Theme.S(22), maxW, Theme.S(18)), Theme.Muted, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Theme.Smooth(g);
            g.Clear(Parent?.BackColor ?? Theme.Bg);
            using (var path = Theme.Round(new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f), Theme.Sf(10)))
            {
                // Vertical gradient from Surface2 at the top to Surface at the bottom; hero tiles
                // blend AccentColor into the top colour with factor 0.18 and into the border with
                // 0.5.
                using (var br = new System.Drawing.Drawing2D.LinearGradientBrush(new PointF(0, 0), new PointF(0, Height),
                    Hero ? Theme.Mix(Theme.Surface2, AccentColor, 0.18f) : Theme.Surface2, Theme.Surface))
                    g.FillPath(br, path);
                using (var pen = new Pen(Hero ? Theme.Mix(Theme.Border, AccentColor, 0.5f) : Theme.Border))
                    g.DrawPath(pen, path);
            }
            using (var bar = new SolidBrush(AccentColor))
                g.FillRectangle(bar, Theme.S(14), Theme.S(14), Theme.S(18), Theme.S(3));
            DrawCaption(g);
            float fontSize = Hero ? 40 : 26;
            var f = Theme.Num(fontSize);
            var measured = TextRenderer.MeasureText(g, Value, f, Size.Empty, TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
            // The unit's width plus a 4-unit gap counts in the fit test below, but only the value
            // font shrinks, and the unit stays SmallBold.
            int unitW = string.IsNullOrEmpty(Unit) ? 0 : TextRenderer.MeasureText(g, Unit, Theme.SmallBold, Size.Empty, TextFormatFlags.NoPadding).Width + Theme.S(4);
            // Shrinks by 2 points until the value plus unit fits in Width minus 26, stopping at 12
            // even if it still overflows; a hero value that first fits at 34 takes three steps
            // from 40.
            while (fontSize > 12 && measured.Width + unitW > Width - Theme.S(26))
            {
                fontSize -= 2; f = Theme.Num(fontSize);
                measured = TextRenderer.MeasureText(g, Value, f, Size.Empty, TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
            }
            // Moves the value down by Theme.S(1) for each point removed, so shrinking from 40 to
            // 34 lowers it by six of those.
            int valueY = Theme.S(40) + (int)((Hero ? 40f : 26f) - fontSize) * Theme.S(1);
            TextRenderer.DrawText(g, Value, f, new Point(Theme.S(12), valueY), Theme.Text, TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
            if (!string.IsNullOrEmpty(Unit))
                TextRenderer.DrawText(g, Unit, Theme.SmallBold, new Point(Theme.S(14) + measured.Width, valueY + measured.Height - Theme.S(22)), Theme.Muted, TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
            if (!string.IsNullOrEmpty(Sub))
            {                int subW = Width - Theme.S(20);
                // Only non-hero tiles at least 110 units tall whose sub-text overflows one line
                // wrap it into a 36-high box; all others get a single line ending in an ellipsis.
                bool wraps = !Hero && Height >= Theme.S(110) && TextRenderer.MeasureText(g, Sub, Theme.Small, Size.Empty, TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding).Width > subW;
                var r = wraps ? new Rectangle(Theme.S(14), Height - Theme.S(40), subW, Theme.S(36)) : new Rectangle(Theme.S(14), Height - Theme.S(24), subW, Theme.S(18));
                TextRenderer.DrawText(g, Sub, Theme.Small, r, Theme.Faint, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding | (wraps ? TextFormatFlags.WordBreak : 0));
            }
        }
    }
}
