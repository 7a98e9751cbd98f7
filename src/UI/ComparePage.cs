/*
 * Builds a page that compares finished runs: a checked list of every run that has stats, a metric
 * picker and a bar chart. Ticking, changing the metric or toggling grouping all lead to Redraw.
 * Redraw sorts the ticked runs by start time and groups them by configuration key or by folder. It
 * averages the metric within each group, and for groups with several passes it can use figures
 * computed from the pooled frames of all passes instead. The chart can be saved as a PNG, or the
 * ticked runs exported as CSV with a tab-separated copy on the clipboard.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Windows.Forms;
using GalriTix.Core;

namespace GalriTix.UI
{
    /// <summary>
    /// Lines completed runs up against one another: pick any of them in the left list, choose a metric,
    /// and bars appear for every ticked run, oldest first.
    /// </summary>
    public class ComparePage : Page
    {
        readonly Card _runsCard;
        readonly Card _opts;
        readonly CheckedListBox _check;
        readonly DarkCombo _metric;
        readonly System.Windows.Forms.CheckBox _group;
        readonly BarChart _chart;
        readonly FlatButton _all, _none, _image, _sheet;
        /// <summary>
        /// While true, ItemCheck does not queue a redraw, so filling or bulk-ticking the list costs
        /// one Redraw, issued by the bulk method after it clears the flag.
        /// </summary>
        bool _filling;
        List<RunResult> _runs = new List<RunResult>();

        /// <summary>
        /// The combo lists these names in this order and Redraw indexes this array by
        /// SelectedIndex, so reordering entries changes which metric each choice picks. Get gives
        /// the per-run figure that is averaged across passes, and Secondary gives the second
        /// marker. Pooled and PooledSecondary replace those averages when passes are combined.
        /// Average FPS has no Pooled, so only its secondary is pooled. The per-watt ratios become
        /// NaN without telemetry, or infinite at 0 W; Redraw drops both.
        /// </summary>
        static readonly Metric[] Metrics = new[]
        {
            new Metric{ Name="Average FPS", Unit="fps", Get=r=>r.Stats.AvgFps,
                Secondary=r=>r.Stats.P1Fps, SecondaryName="1% low",
                PooledSecondary=p=>p.P1Fps },
            new Metric{ Name="1% Low (P1)", Unit="fps", Get=r=>r.Stats.P1Fps,
                Secondary=r=>r.Stats.P02Fps, SecondaryName="0.2% low",
                Pooled=p=>p.P1Fps, PooledSecondary=p=>p.P02Fps },
            new Metric{ Name="0.2% Low (P0.2)", Unit="fps", Get=r=>r.Stats.P02Fps,
                Secondary=r=>r.Stats.P01Fps, SecondaryName="0.1% low",
                Pooled=p=>p.P02Fps, PooledSecondary=p=>p.P01Fps },
            new Metric{ Name="0.1% Low (P0.1)", Unit="fps", Get=r=>r.Stats.P01Fps,
                Pooled=p=>p.P01Fps },
            new Metric{ Name="1% Low (avg of worst 1%)", Unit="fps", Get=r=>r.Stats.Low1AvgFps,
                Pooled=p=>p.Low1AvgFps },
            new Metric{ Name="0.2% Low (avg of worst 0.2%)", Unit="fps", Get=r=>r.Stats.Low02AvgFps,
                Pooled=p=>p.Low02AvgFps },

            new Metric{ Name="Displayed FPS", Unit="fps", Get=r=>r.Stats.DisplayedFps,
                Secondary=r=>r.Stats.DisplayedP1Fps, SecondaryName="displayed 1% low",
                PooledSecondary=p=>p.P1Fps, PooledBasis="displayed" },
            new Metric{ Name="Displayed 1% Low", Unit="fps", Get=r=>r.Stats.DisplayedP1Fps,
                Pooled=p=>p.P1Fps, PooledBasis="displayed" },

            new Metric{ Name="Rendered FPS (real frames, frame generation)", Unit="fps",
                Get=r=>r.Stats.RenderedFps, Secondary=r=>r.Stats.RenderedP1Fps, SecondaryName="rendered 1% low" },

            new Metric{ Name="Average frame time", Unit="ms", LowerBetter=true, Get=r=>r.Stats.AvgFrameTimeMs },
            new Metric{ Name="99th percentile frame time", Unit="ms", LowerBetter=true, Get=r=>r.Stats.P99FrameTimeMs },

            new Metric{ Name="Stutter spikes per minute", Unit="/min", LowerBetter=true,
                Get=r=>SpikesPerMin(r) },

            new Metric{ Name="PC latency", Unit="ms", LowerBetter=true, Get=r=>r.Stats.AvgPcLatencyMs },

            new Metric{ Name="GPU board power", Unit="W", LowerBetter=true, Get=r=>GpuW(r) },
            new Metric{ Name="System power from battery (unplugged)", Unit="W", LowerBetter=true, Get=r=>SysW(r) },

            new Metric{ Name="FPS per GPU watt", Unit="fps/W", Get=r=>r.Stats.AvgFps/GpuW(r) },
            new Metric{ Name="FPS per system watt (battery)", Unit="fps/W", Get=r=>r.Stats.AvgFps/SysW(r) },
        };

        /// <summary>
        /// Yields NaN when the run has no telemetry, so the power and per-watt metrics skip that
        /// run.
        /// </summary>
        static double GpuW(RunResult r) => r.Telemetry?.GpuPowerAvg ?? double.NaN;
        /// <summary>
        /// Uses the stored rate unless it is NaN, otherwise derives it: 12 spikes over 180 s gives
        /// 12 / 3 = 4 per minute. A zero duration gives NaN, which Redraw drops.
        /// </summary>
        static double SpikesPerMin(RunResult r)
            => double.IsNaN(r.Stats.SpikesPerMin)
                ? (r.Stats.DurationSec > 0 ? r.Stats.Spikes / (r.Stats.DurationSec / 60.0) : double.NaN)
                : r.Stats.SpikesPerMin;
        static double SysW(RunResult r) => r.Telemetry?.BatteryAvgW ?? double.NaN;

        /// <summary>
        /// Key under which passes of the same configuration are combined.
        /// </summary>
        static string GroupKey(RunResult r) => RunGrouping.Key(r);

        /// <summary>
        /// Builds the runs card (list plus All/None), the options card (metric, grouping, export
        /// buttons) and the chart, then lays them out once.
        /// </summary>
        public ComparePage(MainForm f) : base(f, "Compare", "Tick runs to line them up. Passes of the same configuration are combined (lows from their pooled frames); the spread shows how repeatable they were.")
        {
            _runsCard = new Card("Runs");
            _check = new CheckedListBox
            {
                BackColor = Theme.Surface, ForeColor = Theme.Text, BorderStyle = BorderStyle.None,
                CheckOnClick = true, Font = Theme.Body, IntegralHeight = false,
            };
            // ItemCheck fires before the item's checked state changes, so the redraw is posted
            // with BeginInvoke to run after CheckedItems shows the new tick.
            _check.ItemCheck += (s, e) => { if (!_filling) BeginInvoke(new Action(Redraw)); };
            _runsCard.AddWide(_check, Theme.S(520));

            _all  = Ui.Btn("All", (s, e) => SetAll(true), false, 70);
            _none = Ui.Btn("None", (s, e) => SetAll(false), false, 70);
            _runsCard.AddWide(Ui.Flow(_all, _none), Theme.S(34));

            _opts = new Card();
            _opts.LabelPct = 18;
            _metric = DarkCombo.Of(Metrics.Select(m => m.Name).ToArray());
            _metric.SelectedIndexChanged += (s, e) => Redraw();
            _group = Ui.Chk("Combine passes of the same configuration", true);
            _group.CheckedChanged += (s, e) => Redraw();

            _image = Ui.Btn("Save as image", (s, e) => SaveImage(), false, 130);
            _sheet = Ui.Btn("Export for sheet", (s, e) => ExportSheet(), false, 150);

            _opts.AddRow("Metric", _metric);
            _opts.AddWide(Ui.Flow(_group, _image, _sheet), Theme.S(34));
            _group.Width = Theme.S(300);

            _chart = new BarChart { Title = "Comparison" };
            Inner.Controls.AddRange(new Control[] { _runsCard, _opts, _chart });
            IsReady = true;
            DoLayout();
        }

        /// <summary>
        /// The left column has a fixed scaled width of 380. The options card and the chart share
        /// the rest, with the chart at least 300 scaled pixels tall. The returned bottom is that of
        /// the taller column.
        /// </summary>
        protected override int LayoutBody(int x, int y, int width)
        {
            int leftW = Theme.S(380);
            Stack(x, y, leftW, _runsCard);
            int x2 = x + leftW + Gap, w2 = width - leftW - Gap;
            int yb = Stack(x2, y, w2, _opts) + Gap;
            _chart.SetBounds(x2, yb, w2, Math.Max(Theme.S(300), _chart.PreferredHeight));
            return Math.Max(_runsCard.Bottom, _chart.Bottom);
        }

        /// <summary>
        /// Rebuild the left list from current results.
        /// </summary>
        public void Reload()
        {
            // Entries are rebuilt below, so ticks are remembered by run folder rather than by
            // item.
            var wasChecked = new HashSet<string>(_check.CheckedItems.Cast<Entry>().Select(e => e.R.Folder));

            // Runs without stats are left out; Entry.ToString and Redraw read Stats.
            _runs = F.Results.AllRuns.Where(r => r.Stats != null).ToList();

            _filling = true;
            _check.Items.Clear();
            // When nothing was ticked before, which covers the first load and a list the user
            // emptied, the first six runs are ticked by default.
            bool first = wasChecked.Count == 0;
            for (int i = 0; i < _runs.Count; i++)
                _check.Items.Add(new Entry { R = _runs[i] },
                                 first ? i < 6 : wasChecked.Contains(_runs[i].Folder));
            _filling = false;
            Redraw();
        }

        /// <summary>Tick exactly these runs – used when switching here from the Results page.</summary>
        public void Preselect(List<RunResult> runs)
        {
            // Reloads first so the list is current. Runs that are not in the reloaded list are
            // ignored, and every other item is unticked.
            Reload();
            var want = new HashSet<string>(runs.Select(r => r.Folder));
            _filling = true;
            for (int i = 0; i < _check.Items.Count; i++)
                _check.SetItemChecked(i, want.Contains(((Entry)_check.Items[i]).R.Folder));
            _filling = false;
            Redraw();
        }

        void SetAll(bool on)
        {
            _filling = true;
            for (int i = 0; i < _check.Items.Count; i++) _check.SetItemChecked(i, on);
            _filling = false;
            Redraw();
        }

        void Redraw()
        {
            // SelectedIndex is -1 with no selection, and this falls back to the first metric.
            var m = Metrics[Math.Max(0, _metric.SelectedIndex)];
            var picked = _check.CheckedItems.Cast<Entry>().Select(e => e.R).OrderBy(r => r.Started).ToList();

            _chart.Items.Clear();
            _chart.Title = m.Name;
            _chart.Unit = m.Unit;
            _chart.LowerIsBetter = m.LowerBetter;
            _chart.SecondaryName = m.Secondary != null ? m.SecondaryName : "";

            // GroupBy keeps the order of each key's first run, so groups follow the oldest-first
            // order of picked. Without combining, each folder gets its own bar.
            var groups = _group.Checked
                ? picked.GroupBy(GroupKey)
                : picked.GroupBy(r => r.Folder);

            int i = 0;
            // load the frame series where the stored lows are missing
            foreach (var p in picked) if (p.Stats != null && p.Stats.Frames > 1 && double.IsNaN(p.Stats.P02Fps)) ResultStore.LoadSeries(p);
            // Each iteration yields at most one bar. Its value starts as the mean of the passes
            // and is replaced by the pooled figure when pooling applies.
            foreach (var g in groups)
            {
                var runs = g.ToList();
                // NaN and infinite values are dropped. A group with no usable value gets no bar
                // and uses no colour, because i advances only when a bar is added.
                var vals = runs.Select(m.Get).Where(v => !double.IsNaN(v) && !double.IsInfinity(v)).ToList();
                if (vals.Count == 0) continue;
                var sec = m.Secondary == null ? new List<double>() : runs.Select(m.Secondary).Where(v => !double.IsNaN(v)).ToList();

                var first = runs[0];
                double v0 = vals.Average(), sec0 = sec.Count > 0 ? sec.Average() : double.NaN;
                bool pooled = false;

                // points pooled across passes only when comparable
                bool comparable =
                    m.PooledBasis == null ||
                    runs.All(x => x.Stats.MetricBasis == m.PooledBasis);
                // Pooling needs at least two passes, a metric with a pooled accessor, and, when
                // the metric names a basis, the same basis on every pass. With 1% lows of 58 and
                // 62 the mean is 60, and the figure computed from all frames replaces it.
                if (runs.Count > 1 && comparable && (m.Pooled != null || m.PooledSecondary != null))
                {
                    // Null when any pass lacks a usable frame series; the per-pass means are then
                    // kept.
                    var pool = PooledStats(runs);
                    if (pool != null)
                    {
                        if (m.Pooled != null && !double.IsNaN(m.Pooled(pool)))
                        {
                            v0 = m.Pooled(pool); pooled = true;
                        }
                        if (m.PooledSecondary != null && !double.IsNaN(m.PooledSecondary(pool)))
                            sec0 = m.PooledSecondary(pool);
                    }
                }

                // The spread always uses the per-pass values, even when the bar shows a pooled
                // figure. For 58 and 62 the range is 4.0, and 4 / 60 gives 6.7%. " (mean)" marks a
                // metric that could pool but did not. The 1e-9 floor avoids dividing by a zero
                // mean.
                string spread = vals.Count > 1
                    ? "  ·  " + vals.Count + " passes" + (pooled ? " pooled" : m.Pooled != null ? " (mean)" : "") +
                      ", range " + (vals.Max() - vals.Min()).ToString("0.0", Fmt.Inv) +
                      " (" + (100 * (vals.Max() - vals.Min()) / Math.Max(1e-9, vals.Average())).ToString("0.0", Fmt.Inv) + "%)"
                    : "";
                // Uses the model name, falling back to the machine name when the model is empty.
                string sub = string.IsNullOrEmpty(first.System?.Model) ? first.System?.Machine : first.System.Model;
                // Label and flags come from the group's oldest run.
                _chart.Items.Add(new BarItem
                {
                    Label = first.DisplayName,
                    Sub = sub + spread + Flags(first),
                    Value = v0,
                    Secondary = sec0,
                    Color = Theme.Series[i++ % Theme.Series.Length],
                });
            }
            // The first bar, the oldest group, is the baseline.
            _chart.BaselineIndex = 0;
            DoLayout();
            _chart.Invalidate();
        }

        /// <summary>
        /// One line of what is unusual about a run, for the chart's bar label.
        /// </summary>
        static string Flags(RunResult r)
        {
            // Collects notes about the capture and returns an empty string when there are none, so
            // nothing is appended to the label.
            var bits = new List<string>();
            // A null verification string is treated as empty.
            if ((r.SettingsVerification ?? "").StartsWith("Game changed")) bits.Add("⚠ settings changed");
            if (r.LiveOverlayDuringCapture) bits.Add("live overlay");
            if (!string.IsNullOrEmpty(r.ObsClipPath)) bits.Add("OBS");
            if (r.CaptureWarnings != null && r.CaptureWarnings.Count > 0)
                bits.Add("⚠ " + r.CaptureWarnings.Count + " warning(s)");
            return bits.Count == 0 ? "" : "  ·  " + string.Join(", ", bits);
        }

        /// <summary>
        /// Points for a configuration that has been run more than once, pooled from the frames of every
        /// pass and cached against the set so the metric can be switched freely.
        /// </summary>
        readonly Dictionary<string, FrameStats> _pooledCache = new Dictionary<string, FrameStats>();
        /// <summary>
        /// The key is the sorted list of folders, so the same set in any order hits one entry:
        /// folders b and a give "a|b". A failed set is cached as null too, so its frames are not
        /// loaded again on the next metric switch.
        /// </summary>
        FrameStats PooledStats(List<RunResult> runs)
        {
            string key = string.Join("|", runs.Select(x => x.Folder).OrderBy(x => x));
            if (_pooledCache.TryGetValue(key, out var hit)) return hit;
            var series = new List<IList<double>>();
            foreach (var r in runs)
            {
                ResultStore.LoadSeries(r);
                // One pass with fewer than two frame times makes the whole set unpoolable.
                if (r.FrameTimes == null || r.FrameTimes.Count < 2) { _pooledCache[key] = null; return null; }
                series.Add(r.FrameTimes);
            }
            var s = FrameStats.Pooled(series);
            _pooledCache[key] = s;
            return s;
        }

        /// <summary>
        /// Exports the ticked runs in list order. Frame series are loaded only when ConfigSummary
        /// asks for them through the callback.
        /// </summary>
        void ExportSheet()
        {
            var runs = _check.CheckedItems.Cast<Entry>().Select(e => e.R).ToList();
            if (runs.Count == 0)
            {
                F.SetStatus(Theme.Faint, "Nothing ticked", "Tick the runs to export.");
                return;
            }
            try
            {
                var rows = ConfigSummary.Build(runs, r => { ResultStore.LoadSeries(r); return r.FrameTimes; });
                string path = System.IO.Path.Combine(AppPaths.Ensure(
                    System.IO.Path.Combine(AppPaths.Results, "_comparisons")),
                    "sheet_" + DateTime.Now.ToString("yyyyMMdd_HHmmss", Fmt.Inv) + ".csv");
                // UTF8Encoding(true) writes a byte order mark at the start of the CSV.
                System.IO.File.WriteAllText(path, ConfigSummary.ToCsv(rows), new System.Text.UTF8Encoding(true));
                bool copied = false;
                // A clipboard failure is ignored, and the status message then leaves out the note
                // about copying.
                try { Clipboard.SetText(ConfigSummary.ToTsv(rows)); copied = true; } catch { }
                F.SetStatus(Theme.Good, rows.Count + " configuration(s) exported" + (copied ? " — copied, paste into Excel" : ""), path);
                System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + path + "\"");
            }
            catch (Exception ex) { MessageBox.Show(this, "Export failed: " + ex.Message, "ZALRELIA Bench"); }
        }

        /// <summary>
        /// Image for sharing: the chart with its title.
        /// </summary>
        public Bitmap RenderImage()
        {
            // The width adds 32 scaled pixels and the chart is drawn 16 in, leaving equal side
            // margins. The height stacks header, chart, footer and 8 extra pixels. The caller owns
            // and disposes the bitmap.
            int pad = Theme.S(32), header = Theme.S(76), footer = Theme.S(34);
            var bmp = new Bitmap(_chart.Width + pad, _chart.Height + header + footer + Theme.S(8));
            using (var g = Graphics.FromImage(bmp))
            {
                g.Clear(Theme.Bg);
                Theme.Smooth(g);
                Branding.DrawImageHeader(g, new Rectangle(0, 0, bmp.Width, header),
                    "ZALRELIA BENCH  ·  PHANTOM BLADE ZERO", "Comparison  ·  " + _chart.Title);
                Branding.DrawImageFooter(g, new Rectangle(0, bmp.Height - footer, bmp.Width, footer));
            }
            // The chart is drawn after the Graphics is disposed, into the band below the header.
            _chart.DrawToBitmap(bmp, new Rectangle(Theme.S(16), header, _chart.Width, _chart.Height));
            return bmp;
        }

        void SaveImage()
        {
            // With no bars, nothing is saved and no message appears.
            if (_chart.Items.Count == 0) return;
            string path = System.IO.Path.Combine(AppPaths.Ensure(
                    System.IO.Path.Combine(AppPaths.Results, "_comparisons")),
                "compare_" + DateTime.Now.ToString("yyyyMMdd_HHmmss", Fmt.Inv) + ".png");
            try
            {
                using (var bmp = RenderImage())
                    bmp.Save(path, ImageFormat.Png);
            }
            catch (Exception ex) { MessageBox.Show(this, "Could not save the image: " + ex.Message, "ZALRELIA Bench"); return; }
            F.SetStatus(Theme.Good, "Saved comparison image", path);
            // The image is already saved, so a failure to open Explorer is ignored.
            try { System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + path + "\""); } catch { }
        }

        /// <summary>
        /// One chart metric. Get and Secondary read a single run, and LowerBetter tells the chart
        /// which direction is better.
        /// </summary>
        class Metric
        {
            public string Name, Unit, SecondaryName;
            public bool LowerBetter;
            public Func<RunResult, double> Get, Secondary;
            /// <summary>Points used when more than one pass of a configuration is combined – the all-frame
            /// lows and averages rather than averages of per-pass figures.</summary>
            public Func<FrameStats, double> Pooled, PooledSecondary;
            /// <summary>The measurement basis the pooled figure is valid for; pooling is skipped when
            /// a pass of the configuration has another basis.</summary>
            public string PooledBasis;
        }

        class Entry
        {
            public RunResult R;
            /// <summary>
            /// The list shows this text, adding the pass number only when a configuration has more
            /// than one repetition.
            /// </summary>
            public override string ToString()
                => R.DisplayName + (R.RepetitionsTotal > 1 ? " (" + R.Repetition + "/" + R.RepetitionsTotal + ")" : "") +
                   "  —  " + Fmt.F1(R.Stats.AvgFps) + " fps  ·  " + R.Started.ToString("d MMM HH:mm");
        }
    }
}
