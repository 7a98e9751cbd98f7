/*
 * Supplies the channel identity (logo image, name, handle) and the decorative ink artwork drawn
 * into exported image headers and footers. The logo lives as a single file in a branding folder;
 * Logo reloads it whenever that file's path or write time changes, and DrawAvatar keeps
 * circle-cropped copies per pixel size that are discarded on each reload. DrawBadge and BadgeWidth
 * share the same size arithmetic, so a band can reserve the badge's width before painting it. The
 * ink wash and mountain backgrounds are driven by a seeded generator, so the same seed redraws the
 * same picture on every repaint.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using GalriTix.Core;

namespace GalriTix.UI
{
    /// <summary>
    /// Channel branding for exported images: an optional logo, plus the name and
    /// handle typed into Settings.
    /// Everything is optional: with neither logo nor name set, the app is unbranded.
    /// </summary>
    public static class Branding
    {
        /// <summary>
        /// Settings source for name, handle and the branding toggle; may be null, in which case
        /// Name and Handle are empty and OnImages is true.
        /// </summary>
        public static AppConfig Config;

        // Supported logo formats, checked in this order.
        static readonly string[] Exts = { ".png", ".jpg", ".jpeg", ".bmp", ".gif" };

        /// <summary>
        /// Circle-ready copies of the current logo keyed by pixel diameter; owned here, disposed
        /// and cleared by Logo whenever the logo file changes.
        /// </summary>
        static readonly Dictionary<int, Bitmap> _round = new Dictionary<int, Bitmap>();

        /// <summary>
        /// Cached in-memory copy of the logo plus the path and UTC write time it was loaded from,
        /// used by Logo to detect a replaced, edited or removed file.
        /// </summary>
        static Image _logo;
        static string _logoPath;
        static DateTime _logoStamp;

        public static string Folder
        {
            // The folder path is rebuilt and passed through AppPaths.Ensure on every access.
            get { return AppPaths.Ensure(Path.Combine(AppPaths.Root, "branding")); }
        }

        /// <summary>The user's logo, whichever supported format they put there, or null.</summary>
        public static string LogoFile
        {
            get
            {
                // Returns the first existing file in Exts order, so if both a .png and a .jpg logo
                // exist the .png wins.
                return Exts.Select(e => Path.Combine(Folder, "channel_logo" + e))
                           .FirstOrDefault(File.Exists);
            }
        }

        public static string Name
        {
            // Whitespace-only or missing names count as no name and give an empty string, never
            // null, so callers can test Length.
            get { return !string.IsNullOrWhiteSpace(Config?.ChannelName) ? Config.ChannelName.Trim() : ""; }
        }

        public static string Handle
        {
            get { return !string.IsNullOrWhiteSpace(Config?.ChannelHandle) ? Config.ChannelHandle.Trim() : ""; }
        }

        /// <summary>
        /// Branding is on by default when no config has been set.
        /// </summary>
        public static bool OnImages { get { return Config == null || Config.BrandImages; } }

        /// <summary>
        /// Reading Logo here may trigger a file check and reload.
        /// </summary>
        public static bool HasIdentity { get { return Name.Length > 0 || Logo != null; } }

        public static Image Logo
        {
            get
            {
                string f = LogoFile;
                // A missing file maps to DateTime.MinValue so "no logo" is also a cacheable state.
                DateTime stamp = f == null ? DateTime.MinValue : File.GetLastWriteTimeUtc(f);
                // Reload only when the file is different or was rewritten; otherwise the cached
                // bitmap is returned without touching the disk beyond the timestamp check.
                if (f != _logoPath || stamp != _logoStamp)
                {
                    _logo?.Dispose();
                    _logo = null;
                    // The round copies were cut from the old image, so they must go before the new
                    // one is loaded or DrawAvatar would keep painting the stale logo.
                    foreach (var b in _round.Values) b.Dispose();
                    _round.Clear();
                    // Path and stamp are recorded even if loading below fails, so a corrupt file
                    // is warned about once and not retried until it changes.
                    _logoPath = f;
                    _logoStamp = stamp;
                    if (f != null)
                    {
                        try
                        {
                            // Sharing ReadWrite and Delete lets SetLogo or RemoveLogo replace the
                            // file while it is open.
                            using (var fs = new FileStream(f, FileMode.Open, FileAccess.Read,
                                   FileShare.ReadWrite | FileShare.Delete))
                            using (var img = Image.FromStream(fs))
                                _logo = new Bitmap(img);     // detach from the file handle
                        }
                        catch (Exception ex) { Log.Warn("Channel logo could not be read: " + ex.Message); }
                    }
                }
                // Null when there is no logo file or it could not be decoded.
                return _logo;
            }
        }

        /// <summary>
        /// Validates the chosen image, then makes it the only logo file in the folder.
        /// </summary>
        public static void SetLogo(string source)
        {
            // The extension is lower-cased so ".PNG" is accepted and stored as channel_logo.png.
            string ext = Path.GetExtension(source).ToLowerInvariant();
            if (!Exts.Contains(ext))
                throw new InvalidOperationException("Use a PNG, JPG, BMP or GIF image.");
            // Opening the image both proves it decodes and checks the 16-pixel minimum on each
            // side, before anything in the folder is touched.
            using (Image img = Image.FromFile(source))
                if (img.Width < 16 || img.Height < 16)
                    throw new InvalidOperationException("That image is too small.");
            // Deletes the logo in every format first; otherwise an older .png would keep winning
            // over a newly copied .jpg in LogoFile.
            foreach (string e in Exts)
            {
                string old = Path.Combine(Folder, "channel_logo" + e);
                if (File.Exists(old)) File.Delete(old);
            }
            // The next read of Logo sees a new path or write time and reloads.
            File.Copy(source, Path.Combine(Folder, "channel_logo" + ext), true);
        }

        /// <summary>
        /// Removing every format leaves LogoFile null, which Logo then caches as no logo.
        /// </summary>
        public static void RemoveLogo()
        {
            foreach (string e in Exts)
            {
                string f = Path.Combine(Folder, "channel_logo" + e);
                if (File.Exists(f)) File.Delete(f);
            }
        }

        /// <summary>
        /// Builds the text shown in the avatar disc when there is no logo.
        /// </summary>
        static string Initials(string name)
        {
            var parts = (name ?? "").Split(new[] { ' ', '-', '_' }, StringSplitOptions.RemoveEmptyEntries);
            // Takes the first character of up to three words that start with a letter or digit.
            // For example, "the zalrelia-bench crew" gives "TZB". With nothing usable, "PB" is
            // returned.
            string s = new string(parts.Where(w => char.IsLetterOrDigit(w[0]))
                                       .Select(w => char.ToUpperInvariant(w[0]))
                                       .Take(3).ToArray());
            // Words starting with punctuation are skipped, so a name like "(x)" yields the
            // fallback.
            return s.Length > 0 ? s : "PB";
        }

        /// <summary>The logo clipped to a circle and cover-cropped, or an initials disc.</summary>
        public static void DrawAvatar(Graphics g, RectangleF r)
        {
            // Smoothing mode is saved here and restored at the end so the caller's Graphics is
            // left as it was.
            var old = g.SmoothingMode;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            Image img = Logo;
            if (img != null)
            {
                // Cache key and bitmap size is the target width rounded to whole pixels, at least
                // 8.
                int px = Math.Max(8, (int)Math.Round(r.Width));
                Bitmap round;
                if (!_round.TryGetValue(px, out round))
                {
                    round = new Bitmap(px, px, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                    using (var rg = Graphics.FromImage(round))
                    {
                        rg.InterpolationMode = InterpolationMode.HighQualityBicubic;
                        rg.PixelOffsetMode = PixelOffsetMode.HighQuality;
                        rg.CompositingQuality = CompositingQuality.HighQuality;
                        // Cover-crop: take the largest centred square, e.g. a 300x200 logo gives s
                        // = 200 and a source square starting at x = 50, y = 0.
                        int s = Math.Min(img.Width, img.Height);
                        rg.DrawImage(img, new Rectangle(0, 0, px, px),
                                     new Rectangle((img.Width - s) / 2, (img.Height - s) / 2, s, s),
                                     GraphicsUnit.Pixel);
                    }
                    // Each distinct avatar size adds one bitmap here until the logo changes.
                    _round[px] = round;
                }
                using (var brush = new TextureBrush(round, WrapMode.Clamp))
                {
                    // The brush texture starts at r's corner and is scaled from px to r's exact
                    // float size, so the square bitmap maps onto the ellipse's bounds.
                    brush.TranslateTransform(r.X, r.Y);
                    brush.ScaleTransform(r.Width / px, r.Height / px);
                    g.FillEllipse(brush, r);
                }
            }
            else
            {
                // No logo: an accent gradient disc, darker at one corner and shifting toward gold
                // at the other.
                using (var b = new LinearGradientBrush(r, Theme.Mix(Theme.Accent, Color.Black, 0.15f),
                                                       Theme.Mix(Theme.Accent, Theme.Gold, 0.35f), 45f))
                    g.FillEllipse(b, r);
                string ini = Initials(Name);
                // Font size is 30% of the disc height, unscaled by Theme.Scale and rounded to half
                // a point, minimum 6; e.g. height 44 at scale 1 gives 13.2, rounded to 13.
                var font = Theme.Num((float)Math.Max(6, Math.Round(r.Height * 0.3 / Theme.Scale * 2) / 2));
                // Measured with NoPadding so the centring below uses the glyphs' own box.
                var sz = TextRenderer.MeasureText(g, ini, font, Size.Empty, TextFormatFlags.NoPadding);
                TextRenderer.DrawText(g, ini, font,
                    new Point((int)(r.X + (r.Width - sz.Width) / 2), (int)(r.Y + (r.Height - sz.Height) / 2)),
                    Color.White, TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
            }
            // A hairline ring keeps a logo that fades into ink from losing its edge.
            using (var pen = new Pen(Color.FromArgb(110, Theme.Gold), Math.Max(1, r.Width / 28f)))
                g.DrawEllipse(pen, r);
            // The ring width grows with the disc, r.Width / 28 but never under one pixel.
            g.SmoothingMode = old;
        }

        /// <summary>
        /// Logo then a gold name, with a muted handle under it. Anchored so it can be
        /// right-aligned against the edge of a band. Returns the width it used.
        /// </summary>
        public static int DrawBadge(Graphics g, Rectangle box, bool large, Color? nameColor = null)
        {
            // Draws nothing and reports zero width when there is neither name nor logo.
            if (!HasIdentity) return 0;
            // Avatar diameter is the scaled 44 or 30 pixels, shrunk to the box height if that is
            // smaller.
            int d = Math.Min(box.Height, Theme.S(large ? 44 : 30));
            var av = new RectangleF(box.X, box.Y + (box.Height - d) / 2f, d, d);
            DrawAvatar(g, av);

            // Text starts after the avatar plus a scaled gap; BadgeWidth uses the same gap, so
            // change both together.
            int tx = box.X + d + Theme.S(large ? 10 : 8);
            var fName = large ? Theme.Num(15) : Theme.SmallBold;
            var fHandle = large ? Theme.Body : Theme.Small;
            int wName = Name.Length > 0
                ? TextRenderer.MeasureText(g, Name, fName, Size.Empty, TextFormatFlags.NoPadding).Width : 0;
            int wHandle = Handle.Length > 0
                ? TextRenderer.MeasureText(g, Handle, fHandle, Size.Empty, TextFormatFlags.NoPadding).Width : 0;
            // Line heights come from "Ag" so ascenders and descenders are counted whatever the
            // text; the name line is always counted, even with no name.
            int hName = TextRenderer.MeasureText(g, "Ag", fName, Size.Empty, TextFormatFlags.NoPadding).Height;
            int hHandle = Handle.Length > 0
                ? TextRenderer.MeasureText(g, "Ag", fHandle, Size.Empty, TextFormatFlags.NoPadding).Height : 0;
            int total = hName + hHandle;
            // The name and handle block is centred vertically in the box as a unit.
            int y = box.Y + (box.Height - total) / 2;
            if (Name.Length > 0)
                TextRenderer.DrawText(g, Name, fName, new Point(tx, y), nameColor ?? Theme.Text,
                                      TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
            if (Handle.Length > 0)
                TextRenderer.DrawText(g, Handle, fHandle, new Point(tx, y + hName), Theme.Muted,
                                      TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
            // Same formula as BadgeWidth: avatar, gap and the wider of the two text lines.
            return d + Theme.S(large ? 10 : 8) + Math.Max(wName, wHandle);
        }

        /// <summary>
        /// Width DrawBadge would use for this channel, without painting anything,
        /// so a band can reserve the right edge before it draws.
        /// </summary>
        public static int BadgeWidth(Graphics g, int height, bool large)
        {
            // Must mirror DrawBadge's fonts and sizes exactly, or a right-aligned badge drifts off
            // its reserved box.
            if (!HasIdentity) return 0;
            int d = Math.Min(height, Theme.S(large ? 44 : 30));
            var fName = large ? Theme.Num(15) : Theme.SmallBold;
            var fHandle = large ? Theme.Body : Theme.Small;
            int wName = Name.Length > 0
                ? TextRenderer.MeasureText(g, Name, fName, Size.Empty, TextFormatFlags.NoPadding).Width : 0;
            int wHandle = Handle.Length > 0
                ? TextRenderer.MeasureText(g, Handle, fHandle, Size.Empty, TextFormatFlags.NoPadding).Width : 0;
            return d + Theme.S(large ? 10 : 8) + Math.Max(wName, wHandle);
        }

        // ---- ink-wash imagery ------------------

        /// <summary>
        /// Tiny deterministic PRNG so each band keeps its own look from one frame to
        /// the next. Never use System.Random in a paint handler: the background must
        /// not change every time something repaints.
        /// </summary>
        sealed class Rng
        {
            /// <summary>
            /// Xorshift state; each Next applies three shift-xor steps to it.
            /// </summary>
            uint _s;
            public Rng(int seed) { _s = unchecked((uint)(seed * -1640531535 + 1)); }
            public double Next()
            {
                _s ^= _s << 13; _s ^= _s >> 17; _s ^= _s << 5;
                // Keeps the low 24 bits and divides by 2^24, giving a double in [0, 1).
                return (_s & 0xFFFFFF) / 16777216.0;
            }
        }

        /// <summary>
        /// Standard cubic Bezier point at parameter t in [0, 1] with end points a, b and control
        /// points c1, c2.
        /// </summary>
        static PointF Cubic(PointF a, PointF c1, PointF c2, PointF b, double t)
        {
            double u = 1 - t;
            return new PointF(
                (float)(u * u * u * a.X + 3 * u * u * t * c1.X + 3 * u * t * t * c2.X + t * t * t * b.X),
                (float)(u * u * u * a.Y + 3 * u * u * t * c1.Y + 3 * u * t * t * c2.Y + t * t * t * b.Y));
        }

        /// <summary>One stroke whose width tapers at both ends, like a calligraphy stroke.</summary>
        static void Stroke(Graphics g, PointF a, PointF c1, PointF c2, PointF b, float width, Color color, Rng rnd)
        {
            // The stroke outline is sampled at 49 points along the curve on each side.
            int n = 48;
            var left = new PointF[n + 1];
            var right = new PointF[n + 1];
            for (int i = 0; i <= n; i++)
            {
                double t = i / (double)n;
                var p = Cubic(a, c1, c2, b, t);
                // Neighbouring points at t ± 0.01, clamped to the curve, estimate the tangent; the
                // small constant added to len avoids dividing by zero.
                var p2 = Cubic(a, c1, c2, b, Math.Min(1, t + 0.01));
                var p0 = Cubic(a, c1, c2, b, Math.Max(0, t - 0.01));
                double dx = p2.X - p0.X, dy = p2.Y - p0.Y;
                double len = Math.Sqrt(dx * dx + dy * dy) + 1e-6;
                // Width tapers to nothing at t = 0 and reaches zero again by t ≈ 0.87, peaking
                // near t ≈ 0.43; each sample is jittered by a factor between 0.85 and 1.15.
                double w = width * Math.Pow(Math.Sin(Math.PI * Math.Min(1, t * 1.15)), 0.6) * (0.85 + 0.3 * rnd.Next());
                // Points are offset half the width along the tangent's normal; the right edge is
                // stored in reverse so the two arrays join into one closed outline.
                left[i] = new PointF((float)(p.X - dy / len * w / 2), (float)(p.Y + dx / len * w / 2));
                right[n - i] = new PointF((float)(p.X + dy / len * w / 2), (float)(p.Y - dx / len * w / 2));
            }
            using (var path = new GraphicsPath())
            {
                path.AddPolygon(left.Concat(right).ToArray());
                using (var fill = new SolidBrush(color)) g.FillPath(fill, path);
            }
            // A few short parallel hairlines either side give it the dry-brush texture.
            using (var pen = new Pen(Color.FromArgb(Math.Min(255, color.A + 10), color),
                                     Math.Max(1, width / 18)))
            {
                for (int k = 0; k < 5; k++)
                {
                    // Each hairline is shifted vertically by up to ±40% of the stroke width and
                    // runs over t from 0.25 to 0.95.
                    float off = (float)((rnd.Next() - 0.5) * width * 0.8);
                    var pts = Enumerable.Range(0, 20).Select(i =>
                    {
                        var p = Cubic(a, c1, c2, b, 0.25 + 0.7 * i / 19.0);
                        return new PointF(p.X, p.Y + off);
                    }).ToArray();
                    g.DrawCurve(pen, pts, 0.4f);
                }
            }
        }

        /// <summary>
        /// Three tapered brush strokes across the band and a scatter of droplets.
        /// </summary>
        public static void DrawInkWash(Graphics g, Rectangle r, int seed, float strength = 1f)
        {
            // Every drawing call below consumes values from rnd in a fixed order; reordering them
            // changes the picture for every seed.
            var old = g.SmoothingMode;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            var rnd = new Rng(seed);

            // Scales an alpha by strength and clamps it to 0..255; e.g. strength 2 turns ink's 70
            // into 140, strength 4 would give 280, clamped to 255.
            int A(double v) { return Math.Max(0, Math.Min(255, (int)(v * strength))); }
            var mist = Color.FromArgb(A(46), Theme.Accent);
            var ink = Color.FromArgb(A(70), 8, 8, 10);
            var gold = Color.FromArgb(A(30), Theme.Gold);

            // Stroke 0 is accent mist, 1 dark ink, 2 gold, each with its own random curve and
            // width of 35% to 70% of the band height.
            for (int i = 0; i < 3; i++)
            {
                float y0 = r.Top + r.Height * (float)(0.25 + 0.5 * rnd.Next());
                // Strokes begin 5% left of the band so their thin start lies outside it.
                var a = new PointF(r.Left - r.Width * 0.05f, y0);
                var b = new PointF(r.Left + r.Width * (float)(0.55 + 0.45 * rnd.Next()),
                                   r.Top + r.Height * (float)rnd.Next());
                var c1 = new PointF(r.Left + r.Width * 0.25f, y0 - r.Height * (float)(0.6 * rnd.Next()));
                var c2 = new PointF(r.Left + r.Width * 0.45f, y0 + r.Height * (float)(0.6 * rnd.Next()));
                Stroke(g, a, c1, c2, b, r.Height * (float)(0.35 + 0.35 * rnd.Next()),
                       i == 0 ? mist : i == 1 ? ink : gold, rnd);
            }

            // a few droplets falling off it, the way wet ink does
            using (var drops = new SolidBrush(Color.FromArgb(A(55), Theme.Accent)))
            {
                for (int i = 0; i < 14; i++)
                {
                    // The product of two random values skews droplets small: diameter is 1 to 6
                    // units times Theme.Scale.
                    float s = (float)(1 + 5 * rnd.Next() * rnd.Next()) * Theme.Scale;
                    g.FillEllipse(drops,
                        r.Left + (float)(r.Width * rnd.Next()),
                        r.Top + (float)(r.Height * rnd.Next()), s, s);
                }
            }
            g.SmoothingMode = old;
        }

        /// <summary>
        /// A row of pale mountains filling the band from the bottom up.
        /// </summary>
        public static void DrawInkMountains(Graphics g, Rectangle r, int seed, float strength = 1f)
        {
            var old = g.SmoothingMode;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            var rnd = new Rng(seed);
            // Three layers, each lower, flatter and darker than the one before.
            for (int layer = 0; layer < 3; layer++)
            {
                // Layer baselines sit at 35%, 55% and 75% of the height, with amplitudes 35%, 27%
                // and 19%.
                double baseY = r.Top + r.Height * (0.35 + 0.2 * layer);
                double amp = r.Height * (0.35 - 0.08 * layer);
                // Three random phases per layer give each ridge line its own shape for the seed.
                double phase = rnd.Next() * 10, phase2 = rnd.Next() * 10, phase3 = rnd.Next() * 10;
                var pts = new List<PointF> { new PointF(r.Left, r.Bottom) };
                for (int i = 0; i <= 120; i++)
                {
                    double t = i / 120.0;
                    double wave = 0.55 * Math.Sin(t * 6 + phase) + 0.3 * Math.Sin(t * 13 + phase2)
                                + 0.15 * Math.Sin(t * 31 + phase3);
                    // The wave sum lies in [-1, 1]; keeping the positive part and squaring it
                    // leaves values in [0, 1] with flat valleys and sharper tops.
                    wave = Math.Max(0, wave) * Math.Max(0, wave);          // peaks, not swells
                    // A ridge y ranges from baseY + amp/2 (flat) up to baseY - amp/2 (wave of 1);
                    // e.g. layer 0 spans 17.5% to 52.5% of the height from the top.
                    pts.Add(new PointF(r.Left + (float)(t * r.Width),
                                       (float)(baseY + amp * 0.5 - amp * wave)));
                }
                // Closing corners at the band's bottom make the polygon fill everything under the
                // ridge.
                pts.Add(new PointF(r.Right, r.Bottom));
                // Base alpha is 26, 44 or 62 for the three layers, times strength and capped at
                // 255 below.
                int A = (int)((26 + 18 * layer) * strength);
                // A 90-degree gradient fades from the layer's alpha at baseY - amp to fully
                // transparent at the band's bottom.
                using (var b = new LinearGradientBrush(
                    new RectangleF(r.Left, (float)(baseY - amp), r.Width, (float)(r.Bottom - baseY + amp) + 1),
                    Color.FromArgb(Math.Min(255, A), 12, 12, 14),
                    Color.FromArgb(0, 12, 12, 14), 90f))
                    g.FillPolygon(b, pts.ToArray());
            }
            g.SmoothingMode = old;
        }

        public static void DrawImageHeader(Graphics g, Rectangle band, string title, string subtitle)
        {
            // The background is filled first because the wash and text are drawn translucent over
            // it.
            using (var bg = new SolidBrush(Theme.Bg)) g.FillRectangle(bg, band);
            // The ink wash sits behind the title on the left part of the band.
            DrawInkWash(g, new Rectangle(band.X, band.Y, Math.Min(band.Width, Theme.S(560)), band.Height), 11);
            // a small two-stroke mark at the left, in accent and gold
            var old = g.SmoothingMode;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (var b = new SolidBrush(Theme.Accent))
                g.FillPolygon(b, new[] { new PointF(band.X + Theme.S(24), band.Y + Theme.S(52)),
                    new PointF(band.X + Theme.S(40), band.Y + Theme.S(20)),
                    new PointF(band.X + Theme.S(46), band.Y + Theme.S(20)),
                    new PointF(band.X + Theme.S(30), band.Y + Theme.S(56)) });
            using (var b = new SolidBrush(Theme.Gold))
                g.FillPolygon(b, new[] { new PointF(band.X + Theme.S(36), band.Y + Theme.S(56)),
                    new PointF(band.X + Theme.S(50), band.Y + Theme.S(28)),
                    new PointF(band.X + Theme.S(53), band.Y + Theme.S(28)),
                    new PointF(band.X + Theme.S(39), band.Y + Theme.S(56)) });
            g.SmoothingMode = old;
            TextRenderer.DrawText(g, title, Theme.Num(14), new Point(band.X + Theme.S(60), band.Y + Theme.S(20)),
                                  Theme.Text, TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
            TextRenderer.DrawText(g, subtitle, Theme.Small, new Point(band.X + Theme.S(62), band.Y + Theme.S(43)),
                                  Theme.Muted, TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
            // The channel logo and name right-aligned against the right edge.
            if (OnImages)
            {
                // The badge width is measured first so the box can end a scaled 24 pixels inside
                // the band's right edge.
                int w = BadgeWidth(g, Theme.S(48), true);
                if (w > 0)
                    DrawBadge(g, new Rectangle(band.Right - Theme.S(24) - w, band.Y + Theme.S(12), w,
                        Theme.S(48)), true);
            }
        }

        public static void DrawImageFooter(Graphics g, Rectangle band)
        {
            using (var bg = new SolidBrush(Theme.Bg)) g.FillRectangle(bg, band);
            // A fixed seed keeps the footer mountains identical across exports.
            DrawInkMountains(g, band, 3);
            string note = "ZALRELIA Bench " + AppInfo.Version + "  ·  unofficial fan tool, not affiliated with S-GAME"
                        + "  ·  frame capture: Intel PresentMon";
            // Vertical placement assumes a text line about a scaled 14 pixels tall, centred in the
            // band.
            TextRenderer.DrawText(g, note, Theme.Small,
                new Point(band.X + Theme.S(24), band.Y + (band.Height - Theme.S(14)) / 2),
                Theme.Faint, TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
            // The handle line is drawn only when branding is on and a handle is set.
            if (OnImages && Handle.Length > 0)
            {
                // The handle is appended to a fixed site prefix and right-aligned with the same
                // scaled 24-pixel margin as the header badge.
                string h = "youtube.com/" + Handle;
                var sh = TextRenderer.MeasureText(g, h, Theme.SmallBold, Size.Empty, TextFormatFlags.NoPadding);
                TextRenderer.DrawText(g, h, Theme.SmallBold,
                    new Point(band.Right - Theme.S(24) - sh.Width, band.Y + (band.Height - Theme.S(14)) / 2),
                    Theme.Gold, TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
            }
        }
    }
}
