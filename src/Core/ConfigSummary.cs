/*
 * Groups benchmark passes that share a configuration into one summary row each, and exports those
 * rows as CSV or TSV. Build drops passes without stats or frames, sorts them by start time, groups
 * them by RunGrouping.Key and runs Compute on each group. Compute fills every aggregate field from
 * the passes' stats, telemetry, verification text and warnings. Cells flattens a computed summary
 * into strings in Header's column order, taking labels and settings from the earliest pass. ToCsv
 * and ToTsv write Header followed by one line per summary.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GalriTix.Core {
    /// <summary>
    /// One configuration's aggregate over its passes; fields start as NaN or empty and keep those
    /// values until Compute finds data for them.
    /// </summary>
    public class ConfigSummary {
        public string Key = "";
        public string Id = "";
        public List<RunResult> Runs = new List<RunResult>();
        public FrameStats Lows = new FrameStats();
        public bool LowsPooled;   // true when all passes' frame times were available to pool
        public double AvgFps = double.NaN;
        public double AvgFpsMin = double.NaN;
        public double AvgFpsMax = double.NaN;
        /// <summary>
        /// Range of the per-pass averages as a percentage of their mean, e.g. passes at 100, 110
        /// and 120 fps give 20 / 110 ≈ 18.2%.
        /// </summary>
        public double AvgFpsSpreadPct = double.NaN;
        /// <summary>
        /// Stays NaN when no pass reports a p1 low; exactly one pass with a p1 value gives 0.
        /// </summary>
        public double P1SpreadPct = double.NaN;
        public int FramesTotal;
        public double DurationTotalSec;
        public int SpikesTotal;
        public double SpikesPerMin = double.NaN;
        public int HitchesTotal;
        public double HitchesPerMin = double.NaN;
        public bool FrameGenDetected;
        public double PresentedAvgFps = double.NaN;
        public double RenderedFps = double.NaN;
        public string RenderedSource = "";
        public string Trend = ""; // how avg fps moved across passes, in run order
        public double GpuBusyPct = double.NaN;
        public double PcLatencyMs = double.NaN;
        public string Bottleneck = ""; // most common across passes
        public double GpuPowerW = double.NaN;
        public double BatteryW = double.NaN;
        public double GpuTempMaxC = double.NaN;
        public double GpuClockMHz = double.NaN;
        public double VramMaxMB = double.NaN;
        public double CpuUtil = double.NaN;
        public string Verification = "";
        public List<string> Warnings = new List<string>();
        /// <summary>
        /// Counts every warning across passes, duplicates included, while Warnings keeps only the
        /// distinct texts.
        /// </summary>
        public int WarningCount;

        /// <summary>
        /// Throws on an empty Runs list; Build only creates groups with at least one pass, and
        /// because Runs is in start order this is the earliest pass.
        /// </summary>
        public RunResult First { get { return Runs[0]; } }
        public int Passes { get { return Runs.Count; } }

        /// <summary>
        /// NaN unless GPU power is positive, which also covers a NaN power; e.g. 120 fps at 60 W
        /// gives 2.00 fps per watt.
        /// </summary>
        public double FpsPerGpuW {
            get { return GpuPowerW > 0 ? AvgFps / GpuPowerW : double.NaN; }
        }
        public double FpsPerSystemW {
            get { return BatteryW > 0 ? AvgFps / BatteryW : double.NaN; }
        }

        /// <summary>
        /// NaN and infinite entries are dropped so a pass with missing data doesn't poison the
        /// result; NaN comes back only when nothing is left.
        /// </summary>
        static double Mean(IEnumerable<double> v) {
            var a = v.Where(x => !double.IsNaN(x) && !double.IsInfinity(x)).ToArray();
            return a.Length == 0 ? double.NaN : a.Average();
        }
        static double Max(IEnumerable<double> v) {
            var a = v.Where(x => !double.IsNaN(x) && !double.IsInfinity(x)).ToArray();
            return a.Length == 0 ? double.NaN : a.Max();
        }

        // frameTimes: returns the per-frame times (ms) for a pass, or null when not
        // available - when they are for every pass, the low tails are pooled over the
        // whole group rather than averaged per pass
        public static List<ConfigSummary> Build(IEnumerable<RunResult> runs,
            Func<RunResult, IList<double>> frameTimes) {
            var list = new List<ConfigSummary>();
            // GroupBy keeps source order inside each group, so sorting first leaves every group's
            // Runs earliest first, which First, the trend and the first_run and last_run columns
            // rely on; groups come out in order of their earliest pass.
            var groups = runs
                .Where(r => r != null && r.Stats != null && r.Stats.Frames > 0)
                .OrderBy(r => r.Started)          // earliest first within a config
                .GroupBy(RunGrouping.Key);
            foreach (var g in groups) {
                var s = new ConfigSummary {
                    Key = g.Key,
                    Id = RunGrouping.ShortId(g.Key),
                    Runs = g.ToList()
                };
                // Compute must run before Cells, which reads the fields it fills.
                s.Compute(frameTimes);
                list.Add(s);
            }
            return list;
        }

        void Compute(Func<RunResult, IList<double>> frameTimes) {
            // Build's filter guarantees each Stats here is non-null.
            var stats = Runs.Select(r => r.Stats).ToList();

            // average fps across passes - a mean of pass means
            var avgs = stats.Select(s => s.AvgFps).Where(v => !double.IsNaN(v)).ToList();
            if (avgs.Count > 0) {
                AvgFps = avgs.Average();
                AvgFpsMin = avgs.Min();
                AvgFpsMax = avgs.Max();
                // Guards the division; with a mean of 0 the spread stays NaN.
                AvgFpsSpreadPct = AvgFps > 0 ? 100.0 * (AvgFpsMax - AvgFpsMin) / AvgFps
                                             : double.NaN;
            }
            // repeatability of the p1 low itself (a single pass reports none)
            var p1s = stats.Select(s => s.P1Fps).Where(v => !double.IsNaN(v)).ToList();
            if (p1s.Count > 1) {
                P1SpreadPct = 100.0 * (p1s.Max() - p1s.Min()) / p1s.Average();
            } else if (p1s.Count == 1) {
                P1SpreadPct = 0.0;
            }

            // low tails: pool every pass's frame times when all are available, so the
            // 1% low rests on the whole group's tail rather than on averaged percentiles
            var passFrames = new List<IList<double>>();
            // A single pass with a null list, fewer than two frame times, or a throwing callback
            // turns pooling off for the whole group, so the lows never mix pooled and averaged
            // passes.
            foreach (var r in Runs) {
                IList<double> ft = null;
                try { ft = frameTimes != null ? frameTimes(r) : null; } catch { }
                if (ft == null || ft.Count < 2) { passFrames = null; break; }
                passFrames.Add(ft);
            }
            if (passFrames != null) {
                Lows = FrameStats.Pooled(passFrames);
                LowsPooled = true;
            } else {
                // fallback when frame data is missing for some passes: averaged lows
                Lows = new FrameStats {
                    Frames = stats.Sum(s => s.Frames),
                    DurationSec = stats.Sum(s => s.DurationSec),
                    P1Fps = Mean(stats.Select(s => s.P1Fps)),
                    P02Fps = Mean(stats.Select(s => s.P02Fps)),
                    P01Fps = Mean(stats.Select(s => s.P01Fps)),
                    Low1AvgFps = Mean(stats.Select(s => s.Low1AvgFps)),
                    Low02AvgFps = Mean(stats.Select(s => s.Low02AvgFps)),
                    Low01AvgFps = Mean(stats.Select(s => s.Low01AvgFps)),
                    AvgFrameTimeMs = Mean(stats.Select(s => s.AvgFrameTimeMs)),
                    P99FrameTimeMs = Mean(stats.Select(s => s.P99FrameTimeMs))
                };
                // the tails are the weakest pass's - never average reliability flags
                Lows.Tail1Frames = stats.Min(s => s.Tail1Frames);
                Lows.Tail02Frames = stats.Min(s => s.Tail02Frames);
                Lows.Tail01Frames = stats.Min(s => s.Tail01Frames);
                LowsPooled = false;
            }

            // These totals cover every pass whichever lows path ran above.
            FramesTotal = stats.Sum(s => s.Frames);
            DurationTotalSec = stats.Sum(s => s.DurationSec);
            SpikesTotal = stats.Sum(s => s.Spikes);
            HitchesTotal = stats.Sum(s => s.Hitches);
            if (DurationTotalSec > 0) {
                // E.g. 12 spikes over 360 s of capture give 12 / 6 = 2.00 per minute; with zero
                // total duration both rates stay NaN.
                SpikesPerMin = SpikesTotal / (DurationTotalSec / 60.0);
                HitchesPerMin = HitchesTotal / (DurationTotalSec / 60.0);
            }

            // One pass with frame generation is enough to flag the whole group.
            FrameGenDetected = stats.Any(s => s.FrameGenDetected);
            PresentedAvgFps = Mean(stats.Select(s => s.PresentedAvgFps));
            // real rendered frame rate and where it came from
            RenderedFps = Mean(stats.Select(s => s.RenderedFps));
            // The source label comes from the earliest pass that has one, not from a vote.
            RenderedSource = stats.Select(s => s.RenderedFpsSource)
                .FirstOrDefault(x => !string.IsNullOrEmpty(x)) ?? "";
            // pass-to-pass trend in run order (earliest first) - a falling sequence means
            // later passes were slower even with the same settings (heat, power, drift)
            Trend = PassTrend.Describe(Runs.OrderBy(r => r.Started)
                .Select(r => r.Stats.AvgFps).ToList());
            GpuBusyPct = Mean(stats.Select(s => s.GpuBusyPct));
            PcLatencyMs = Mean(stats.Select(s => s.AvgPcLatencyMs));
            // Passes with no bottleneck don't vote; on a tie the label seen first in run order
            // wins because OrderByDescending is stable, e.g. GPU, CPU, CPU, GPU gives GPU.
            Bottleneck = stats.Where(s => !string.IsNullOrEmpty(s.Bottleneck))
                .GroupBy(s => s.Bottleneck).OrderByDescending(x => x.Count())
                .Select(x => x.Key).FirstOrDefault() ?? "";

            // A pass without telemetry gets a default summary so the selectors below don't hit
            // null.
            var tels = Runs.Select(r => r.Telemetry ?? new TelemetrySummary()).ToList();
            GpuPowerW = Mean(tels.Select(t => t.GpuPowerAvg));
            BatteryW = Mean(tels.Select(t => t.BatteryAvgW));
            // Temperature and VRAM take the peak over passes, while power, clock and CPU use take
            // the mean.
            GpuTempMaxC = Max(tels.Select(t => t.GpuTempMax));
            GpuClockMHz = Mean(tels.Select(t => t.GpuClockAvg));
            VramMaxMB = Max(tels.Select(t => t.VramMaxMB));
            CpuUtil = Mean(tels.Select(t => t.CpuUtilAvg));

            Verification = VerificationSummary(Runs);

            // A null warnings list counts as none.
            var allWarn = Runs.SelectMany(r => r.CaptureWarnings ?? new List<string>()).ToList();
            WarningCount = allWarn.Count;
            Warnings = allWarn.Distinct().ToList();
        }

        /// <summary>
        /// Reports how many passes fall in each verification bucket, e.g. one Verified and two
        /// Unconfirmed give "1/3 Verified · 2 Unconfirmed".
        /// </summary>
        public static string VerificationSummary(IList<RunResult> runs) {
            // Buckets by known prefix so pass-specific detail after it doesn't split the counts;
            // empty or null becomes "Not checked" and any other text forms its own bucket.
            string Bucket(string v) {
                v = v ?? "";
                if (v.StartsWith("Verified")) return "Verified";
                if (v.StartsWith("Game changed")) return "Game changed";
                if (v.StartsWith("Unconfirmed")) return "Unconfirmed";
                if (v.StartsWith("Not verified")) return "Not verified";
                return v.Length == 0 ? "Not checked" : v;
            }
            // Verified is always listed first, even when outnumbered, and the other buckets follow
            // by descending count.
            var counts = runs.Select(r => Bucket(r.SettingsVerification))
                .GroupBy(c => c).OrderByDescending(g => g.Key == "Verified").ThenByDescending(g => g.Count())
                .ToList();
            // With one bucket every pass is in it; at least one run is expected, as counts[0]
            // fails on an empty list.
            if (counts.Count == 1) {
                return runs.Count + "/" + runs.Count + " " + counts[0].Key;
            }
            var top = counts[0];
            return top.Count() + "/" + runs.Count + " " + top.Key + " · "
                + string.Join(" · ", counts.Skip(1).Select(c => c.Count() + " " + c.Key));
        }

        /// <summary>
        /// Column order must match the array Cells returns, since the exports join both by
        /// position.
        /// </summary>
        public static readonly string[] Header = new[] {
            "config_id","label","device","gpu","gpu_driver","cpu","power","preset","ray_tracing",
            "upscaler","sr_mode","frame_gen","reflex","resolution","window_mode","vsync","frame_cap",
            "route","game_build","metric_basis","passes","frames_total","duration_total_s",
            "avg_fps","avg_fps_min","avg_fps_max","avg_fps_spread_pct",
            "p1_low_fps","p02_low_fps","p01_low_fps","low1_avg_fps","low02_avg_fps","low01_avg_fps",
            "p1_tail_frames","p02_tail_frames","p01_tail_frames",
            "p1_reliability","p02_reliability","p01_reliability","p1_low_spread_pct","lows_basis",
            "avg_frametime_ms","p99_frametime_ms",
            "spikes_total","spikes_per_min","hitches_total","hitches_per_min",
            "frame_gen_detected","presented_avg_fps","gpu_busy_pct","bottleneck","pc_latency_ms",
            "gpu_power_avg_w","fps_per_gpu_w","battery_avg_w","fps_per_system_w",
            "gpu_temp_max_c","gpu_clock_avg_mhz","vram_max_mb","cpu_util_avg",
            "settings_verified","warnings","warning_details","live_overlay","obs",
            "first_run","last_run","folders","rendered_fps","rendered_fps_source","pass_trend"
        };

        /// <summary>
        /// Labels, device and settings come from the earliest pass only; missing settings, system
        /// info or settings table become empty defaults.
        /// </summary>
        public string[] Cells() {
            var r = First;
            var c = r.Settings ?? new BenchConfig();
            var sys = r.System ?? new SystemInfo();
            var t = r.SettingsTable ?? new Dictionary<string, string>();
            // Missing settings-table entries become empty cells.
            string T(string k) { string v; return t.TryGetValue(k, out v) ? v : ""; }
            var s = Lows;
            // NaN and infinity become empty cells rather than text; the default format keeps one
            // decimal.
            string Num(double v, string f = "0.0") {
                return (double.IsNaN(v) || double.IsInfinity(v)) ? "" : v.ToString(f, Fmt.Inv);
            }

            string warnBlob = string.Join(" | ", Warnings);
            // Caps the warnings cell at 400 characters: 397 kept plus the three-dot ellipsis.
            if (warnBlob.Length > 400) {
                warnBlob = warnBlob.Substring(0, 397) + "...";
            }

            // Presented fps is filled only when frame generation was detected, and the folders
            // cell lists each pass's last path segment after trailing slashes are trimmed.
            return new string[] {
                Id, r.DisplayName, string.IsNullOrEmpty(sys.Model) ? sys.Machine : sys.Model,
                sys.Gpu, sys.GpuDriver, sys.Cpu, sys.PowerSource + (string.IsNullOrEmpty(sys.PowerMode) ? "" : " / " + sys.PowerMode),
                c.PresetName, T("Ray Tracing"), c.Upscaler, T("Super Resolution Mode"), c.FrameGen, c.Reflex,
                T("Resolution"), T("Window Mode"), T("V-Sync"), T("Frame Rate Limit"),
                r.Route, r.GameBuild ?? "", r.Stats?.MetricBasis ?? "", Passes.ToString(), FramesTotal.ToString(), Num(DurationTotalSec),
                Num(AvgFps), Num(AvgFpsMin), Num(AvgFpsMax), Num(AvgFpsSpreadPct),
                Num(s.P1Fps), Num(s.P02Fps), Num(s.P01Fps), Num(s.Low1AvgFps), Num(s.Low02AvgFps), Num(s.Low01AvgFps),
                s.Tail1Frames.ToString(), s.Tail02Frames.ToString(), s.Tail01Frames.ToString(),
                FrameStats.Reliability(s.Tail1Frames), FrameStats.Reliability(s.Tail02Frames),
                FrameStats.Reliability(s.Tail01Frames), Num(P1SpreadPct),
                LowsPooled ? "pooled frames of " + Passes + (Passes == 1 ? " pass" : " passes") : "mean of passes (frame data missing; tails = weakest pass)", Num(s.AvgFrameTimeMs, "0.00"), Num(s.P99FrameTimeMs, "0.00"),
                SpikesTotal.ToString(), Num(SpikesPerMin, "0.00"), HitchesTotal.ToString(), Num(HitchesPerMin, "0.00"),
                FrameGenDetected ? "yes" : "no", FrameGenDetected ? Num(PresentedAvgFps) : "", Num(GpuBusyPct),
                Bottleneck, Num(PcLatencyMs), Num(GpuPowerW), Num(FpsPerGpuW, "0.00"),
                Num(BatteryW), Num(FpsPerSystemW, "0.00"), Num(GpuTempMaxC, "0"), Num(GpuClockMHz, "0"),
                Num(VramMaxMB, "0"), Num(CpuUtil), Verification, WarningCount.ToString(), warnBlob,
                r.LiveOverlayDuringCapture ? "on" : "off", RunGrouping.ObsActive(r) ? "yes" : "no",
                Runs.First().Started.ToString("yyyy-MM-dd HH:mm", Fmt.Inv),
                Runs.Last().Started.ToString("yyyy-MM-dd HH:mm", Fmt.Inv),
                string.Join(" | ", Runs.Select(x => System.IO.Path.GetFileName((x.Folder ?? "").TrimEnd('\\','/')))),
                Num(RenderedFps), RenderedSource, Trend
            };
        }

        public static string ToCsv(IEnumerable<ConfigSummary> groups) {
            var sb = new System.Text.StringBuilder();
            // Header first, then one CRLF-terminated line per summary, each cell passed through
            // Fmt.Csv.
            sb.Append(string.Join(",", Header)).Append("\r\n");
            foreach (var g in groups) {
                sb.Append(string.Join(",", g.Cells().Select(Fmt.Csv))).Append("\r\n");
            }
            return sb.ToString();
        }

        public static string ToTsv(IEnumerable<ConfigSummary> groups) {
            // Tabs and line breaks inside a cell become spaces so each summary stays on one row
            // with its columns aligned; null becomes empty.
            Func<string, string> clean = s =>
                (s ?? "").Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ');
            var sb = new System.Text.StringBuilder();
            sb.Append(string.Join("\t", Header)).Append("\r\n");
            foreach (var g in groups) {
                sb.Append(string.Join("\t", g.Cells().Select(clean))).Append("\r\n");
            }
            return sb.ToString();
        }
    }
}
