/*
 * Plots time series as lines with optional gradient fills, plus dashed horizontal reference lines,
 * on a rounded card with a legend and gridlines. OnPaint works out the combined range of all
 * series, widens it to round tick steps from Nice, and stores the result in the xMin..yMax fields
 * and the plot rectangle. Px and Py read that shared state, so they only give meaningful results
 * after those fields are set in the same paint pass. Each series is thinned by Decimate to about
 * two points per pixel column before mapping, so short spikes stay visible.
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
    /// A named line whose Points are in data units; Fill adds a fading area under the line and
    /// Width goes through Theme.Sf to become the pen width.
    /// </summary>
    public class ChartSeries
    {
        public string Name;
        public Color Color;
        public bool Fill;
        public List<PointF> Points = new List<PointF>();
        public float Width = 1.6f;
    }

    public class LineChart : Painted
    {
        public List<ChartSeries> Series { get; } = new List<ChartSeries>();
        /// <summary>
        /// Horizontal lines at fixed Y values; when the Y range is computed, their values are
        /// included so every line falls inside the plot.
        /// </summary>
        public List<(double value, string label, Color color)> RefLines { get; } = new List<(double, string, Color)>();
        public string Title { get; set; } = "";
        public string YUnit { get; set; } = "";
        public string XUnit { get; set; } = "s";
        /// <summary>
        /// When set, these replace the computed Y bounds, and a fixed minimum also skips the 10%
        /// padding below the data; both are still snapped outward to the tick step.
        /// </summary>
        public double? YMinFixed, YMaxFixed;
        public string EmptyText { get; set; } = "No data";
        /// <summary>
        /// Overwritten on each paint and read by Px and Py; the values from an earlier paint remain
        /// if a later paint returns early.
        /// </summary>
        private RectangleF plot;
        private double xMin, xMax, yMin, yMax;
        public LineChart()
        {
            BackColor = Theme.Surface;
            Height = Theme.S(200);
        }
        /// <summary>
        /// Linear map from data X to pixel X that divides by xMax - xMin, which OnPaint forces to
        /// be nonzero before any call.
        /// </summary>
        private float Px(double v) => plot.Left + (float)((v - xMin) / (xMax - xMin) * plot.Width);
        /// <summary>
        /// Same as Px but inverted, because screen Y grows downward: yMin lands on plot.Bottom and
        /// yMax on plot.Top.
        /// </summary>
        private float Py(double v) => plot.Bottom - (float)((v - yMin) / (yMax - yMin) * plot.Height);
        /// <summary>
        /// Turns a range into 1, 2, 5 or 10 times a power of ten, taking the next such value at or
        /// above it when round is false and the nearest when round is true. For example, 0.23 has a
        /// fraction of 2.3, giving 0.5 unrounded or 0.2 rounded.
        /// </summary>
        private static double Nice(double range, bool round)
        {
            if (range <= 0) return 1;
            double exp = Math.Floor(Math.Log10(range));
            double f = range / Math.Pow(10, exp);
            double nice = round
                ? (f < 1.5 ? 1 : f < 3 ? 2 : f < 7 ? 5 : 10)
                : (f <= 1 ? 1 : f <= 2 ? 2 : f <= 5 ? 5 : 10);
            return nice * Math.Pow(10, exp);
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Theme.Smooth(g);
            g.Clear(Parent?.BackColor ?? Theme.Bg);
            using (var path = Theme.Round(new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f), Theme.Sf(10)))
            {
                using (var br = new SolidBrush(Theme.Surface)) g.FillPath(br, path);
                using (var pen = new Pen(Theme.Border)) g.DrawPath(pen, path);
            }
            // Title + legend
            TextRenderer.DrawText(g, Title.ToUpperInvariant(), Theme.CardTitle, new Point(Theme.S(16), Theme.S(12)), Theme.Text, TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
            int lx = Width - Theme.S(16);
            // The legend is laid out leftward from the right edge, so walking the series in
            // reverse keeps them in list order on screen; unnamed series get no entry.
            foreach (var s in Series.AsEnumerable().Reverse())
            {
                if (string.IsNullOrEmpty(s.Name)) continue;
                Size msz = TextRenderer.MeasureText(s.Name, Theme.Small);
                lx -= msz.Width;
                TextRenderer.DrawText(g, s.Name, Theme.Small, new Point(lx, Theme.S(14)), Theme.Muted);
                lx -= Theme.S(16);
                using (var br = new SolidBrush(s.Color)) g.FillRectangle(br, lx, Theme.S(20), Theme.S(10), Theme.S(3));
                lx -= Theme.S(12);
            }
            // Plot area
            plot = new RectangleF(Theme.S(54), Theme.S(44), Width - Theme.S(54) - Theme.S(16), Height - Theme.S(44) - Theme.S(30));
            var all = Series.SelectMany(s => s.Points).ToList();
            // Fewer than two points across all series, or a plot area under 20 pixels in either
            // direction, shows EmptyText instead of axes and lines.
            if (all.Count < 2 || plot.Width < 20 || plot.Height < 20)
            {
                TextRenderer.DrawText(g, EmptyText, Theme.Body, Rectangle.Round(plot), Theme.Faint, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
                return;
            }
            xMin = all.Min(p => p.X); xMax = all.Max(p => p.X);
            // Reference line values join the data range, and with no reference lines
            // double.MaxValue leaves the data minimum unchanged.
            yMin = YMinFixed ?? Math.Min(all.Min(p => (double)p.Y), RefLines.Count > 0 ? RefLines.Min(r => r.value) : double.MaxValue);
            yMax = YMaxFixed ?? Math.Max(all.Max(p => (double)p.Y), RefLines.Count > 0 ? RefLines.Max(r => r.value) : double.MinValue);
            // Pads below the data by 10% of the span, but never below zero.
            if (!YMinFixed.HasValue) yMin = Math.Max(0, yMin - (yMax - yMin) * 0.1);
            // A flat series with a span under 1e-6 gets a span of 1 so that Nice and Py have a
            // nonzero range.
            if (yMax - yMin < 1e-6) yMax = yMin + 1;
            // This aims for about four Y intervals. Take yMin 0 and yMax 37: Nice(37,false) is 50,
            // 50/4 is 12.5, and Nice(12.5,true) is 10. The bounds then snap outward to multiples
            // of 10, giving 0..40.
            double yStep = Nice(Nice(yMax - yMin, false) / 4, true);
            yMin = Math.Floor(yMin / yStep) * yStep;
            yMax = Math.Ceiling(yMax / yStep) * yStep;
            // Applies the same guard to X when all points share one X value, and it runs before Px
            // is first called.
            if (xMax - xMin < 1e-9) xMax = xMin + 1;
            using (var gridPen = new Pen(Color.FromArgb(38, 38, 46)))
            {
                // The tolerance of 1% of a step keeps the top gridline despite floating-point
                // drift as v accumulates.
                for (double v = yMin; v <= yMax + yStep * 0.01; v += yStep)
                {
                    float py = Py(v);
                    g.DrawLine(gridPen, plot.Left, py, plot.Right, py);
                    // Labels show one decimal when the step is below 1, otherwise whole numbers.
                    string lbl = v.ToString(yStep < 1 ? "0.0" : "0", Fmt.Inv);
                    TextRenderer.DrawText(g, lbl, Theme.Small, new Rectangle(0, (int)py - Theme.S(8), Theme.S(48), Theme.S(16)), Theme.Faint, TextFormatFlags.Right | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
                }
                // Aims for about six X intervals, with ticks starting at the first step multiple
                // at or above xMin, so the left edge may carry no label.
                double xStep = Nice(Nice(xMax - xMin, false) / 6, true);
                for (double v = Math.Ceiling(xMin / xStep) * xStep; v <= xMax; v += xStep)
                {
                    float px = Px(v);
                    g.DrawLine(gridPen, px, plot.Top, px, plot.Bottom);
                    TextRenderer.DrawText(g, v.ToString("0", Fmt.Inv) + XUnit, Theme.Small, new Rectangle((int)px - Theme.S(30), (int)plot.Bottom + Theme.S(6), Theme.S(60), Theme.S(16)), Theme.Faint, TextFormatFlags.HorizontalCenter);
                }
            }
            if (!string.IsNullOrEmpty(YUnit))
                TextRenderer.DrawText(g, YUnit, Theme.Small, new Point(Theme.S(10), Theme.S(30)), Theme.Faint);
            // Clipping to the plot keeps fills and lines from spilling into the axis labels, and
            // the saved clip is put back at the end.
            var clip = g.Clip;
            g.SetClip(plot);
            foreach (var s in Series)
            {
                if (s.Points.Count < 2) continue;
                // Passing the plot width in pixels as the column count limits a long series to
                // about two points per column before mapping.
                var pts = Decimate(s.Points, (int)plot.Width).Select(p => new PointF(Px(p.X), Py(p.Y))).ToArray();
                if (s.Fill)
                {
                    // Closing the polygon down to plot.Bottom at both ends gives the area under
                    // the line, faded from alpha 70 at the top to transparent.
                    var poly = new List<PointF>(pts);
                    poly.Add(new PointF(pts[pts.Length - 1].X, plot.Bottom));
                    poly.Add(new PointF(pts[0].X, plot.Bottom));
                    using (var fill = new LinearGradientBrush(new PointF(0, plot.Top), new PointF(0, plot.Bottom), Color.FromArgb(70, s.Color), Color.FromArgb(0, s.Color)))
                        g.FillPolygon(fill, poly.ToArray());
                }
                using (var pen = new Pen(s.Color, Theme.Sf(s.Width)) { LineJoin = LineJoin.Round })
                    g.DrawLines(pen, pts);
            }
            foreach (var r in RefLines)
            {
                float py = Py(r.value);
                using (var pen = new Pen(Color.FromArgb(170, r.color), Theme.Sf(1)) { DashStyle = DashStyle.Dash })
                    g.DrawLine(pen, plot.Left, py, plot.Right, py);
                // The label is right-aligned just above its line, inset from the plot's right edge
                // by its measured width plus Theme.S(4).
                TextRenderer.DrawText(g, r.label, Theme.SmallBold, new Point((int)plot.Right - TextRenderer.MeasureText(r.label, Theme.SmallBold).Width - Theme.S(4), (int)py - Theme.S(17)), r.color);
            }
            g.Clip = clip;
        }
        /// <summary>Min/max per pixel column so spikes (stutters!) survive downsampling.</summary>
        private static List<PointF> Decimate(List<PointF> pts, int columns)
        {
            // A series with at most two points per column, or a zero column count, is returned as
            // the same list instance.
            if (pts.Count <= columns * 2 || columns <= 0) return pts;
            var result = new List<PointF>(columns * 2 + 2);
            float x0 = pts[0].X, x1 = pts[pts.Count - 1].X;
            int i = 0;
            for (int col = 0; col < columns; col++)
            {
                // Column bounds split the X span evenly, and points are consumed in list order, so
                // X must be ascending for points to land in their columns.
                float bound = x0 + (x1 - x0) * (col + 1) / columns;
                PointF min = PointF.Empty, max = PointF.Empty;
                bool any = false;
                // The last column takes every remaining point whatever its bound, so float
                // rounding in bound cannot drop the tail.
                while (i < pts.Count && (pts[i].X <= bound || col == columns - 1))
                {
                    var p = pts[i++];
                    if (!any) { min = max = p; any = true; continue; }
                    if (p.Y < min.Y) min = p;
                    if (p.Y > max.Y) max = p;
                }
                // Columns that receive no points add nothing, so the result can hold fewer than 2
                // * columns points.
                if (!any) continue;
                // Keep chronological order within the column.
                if (min.X <= max.X) { result.Add(min); if (max != min) result.Add(max); }
                else { result.Add(max); result.Add(min); }
            }
            return result;
        }
    }
}
