using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace GalriTix.Core
{
    /// <summary>Run artifacts: one folder per run with summary.json + series.json,
    /// plus a cumulative all_runs.csv.</summary>
    public static class ResultStore
    {
        public static string NewFolder(string label, string suffix = "", string root = null)
        {
            // The label is cut so that label plus suffix stay within 60 characters. A suffix is
            // capped at 20 characters, so an 8-character suffix leaves 52 for the label. The
            // suffix is appended with no separator.
            string name = DateTime.Now.ToString("yyyyMMdd_HHmmss", Fmt.Inv) + "_" +
                          Fmt.SafeFile(label, 60 - Math.Min(20, (suffix ?? "").Length)) +
                          (string.IsNullOrEmpty(suffix) ? "" : Fmt.SafeFile(suffix, 20));
            string baseDir = root ?? AppPaths.Results;
            string dir = Path.Combine(baseDir, name);
            int i = 2;
            while (Directory.Exists(dir)) dir = Path.Combine(baseDir, name + "_" + (i++));
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static void SaveFiles(RunResult r)
        {
            Json.Save(Path.Combine(r.Folder, "summary.json"), r);
            // series.json is written only when there are frame times. SeriesLoaded is still set,
            // so LoadSeries won't look for the file later.
            if (r.FrameTimes != null && r.FrameTimes.Count > 0)
                Json.Save(Path.Combine(r.Folder, "series.json"),
                          new RunSeries { FrameTimes = r.FrameTimes, FpsSeries = r.FpsSeries, TelemetrySamples = r.TelemetrySamples });
            r.SeriesLoaded = true;
            WriteTelemetryCsv(r);
        }

        /// <summary>Save the run and add it to the cumulative all_runs.csv.</summary>
        public static void Save(RunResult r)
        {
            // SaveFiles must run first: when all_runs.csv is rebuilt for a new layout, the rebuild
            // reads summary.json from every run folder, and the new run is only included if its
            // summary is already on disk.
            SaveFiles(r);
            AppendAllRuns(r);
        }

        /// <summary>Fill in the heavy series for a run loaded lazily from its folder.</summary>
        public static void LoadSeries(RunResult r)
        {
            if (r == null || r.SeriesLoaded) return;
            var ser = Json.Load<RunSeries>(Path.Combine(r.Folder ?? "", "series.json"));
            var disp = DisplayedSeries(r);      // series_displayed.json for frame-gen runs
            // The displayed series replaces only the frame times. FPS and telemetry still come
            // from series.json. Without series.json the displayed series is ignored here.
            if (ser != null && disp != null) ser.FrameTimes = disp;
            if (ser != null)
            {
                r.FrameTimes = ser.FrameTimes ?? new List<double>();
                r.FpsSeries = ser.FpsSeries ?? new List<double>();
                r.TelemetrySamples = ser.TelemetrySamples ?? new List<TelemetrySample>();
            }
            // This is set even when series.json is missing, so the file is not re-read. In that
            // case the run's lists stay as they were.
            r.SeriesLoaded = true;
            Backfill(r, r.FrameTimes);
        }

        /// <summary>Frame-series used for the 1%-low views. For a frame-generation
        /// run that is the game's own renderer cadence (series_displayed.json).
        /// Null when the run has no usable series.</summary>
        public static IList<double> ReadFrameTimes(RunResult r)
        {
            if (r == null) return null;
            // ToList returns a copy, so callers can't alter the run's own list.
            if (r.SeriesLoaded && r.FrameTimes != null && r.FrameTimes.Count > 0) return r.FrameTimes.ToList();
            var disp = DisplayedSeries(r);
            if (disp != null) return disp;
            var ser = Json.Load<RunSeries>(Path.Combine(r.Folder ?? "", "series.json"));
            return ser == null ? null : ser.FrameTimes;
        }

        /// <summary>The displayed-cadence frame times of a frame-generation run, or null.</summary>
        private static List<double> DisplayedSeries(RunResult r)
        {
            if (r?.Override == null || !r.Override.DisplayedBasis) return null;
            var d = Json.Load<RunSeries>(Path.Combine(r.Folder ?? "", "series_displayed.json"));
            // At least two frame times are required, the same minimum Backfill uses.
            return d?.FrameTimes != null && d.FrameTimes.Count > 1 ? d.FrameTimes : null;
        }

        /// <summary>Apply override.json (if present) onto a run: device name, label, display
        /// text, confirmed ray tracing, settings note.</summary>
        public static void ApplyOverride(RunResult r, string dir)
        {
            var ov = Json.Load<RunOverride>(Path.Combine(dir ?? "", "override.json"));
            if (r == null || ov == null) return;
            r.Override = ov;
            if (r.System == null) r.System = new SystemInfo();
            if (!string.IsNullOrWhiteSpace(ov.Device)) r.System.Model = ov.Device.Trim();
            if (!string.IsNullOrWhiteSpace(ov.Display)) r.System.Display = ov.Display.Trim();
            if (ov.RayTracing >= 0 && r.Settings != null)
            {
                // A negative value means it was not set. Other values are clamped to 0..2, so 5
                // becomes 2.
                r.Settings.RayTracing = Math.Max(0, Math.Min(2, ov.RayTracing));
                r.SettingsSummary = r.Settings.Describe();
                r.SettingsTable = r.Settings.ToDisplayTable();
                // The override confirms ray tracing, so the mismatch about that setting is
                // dropped.
                r.SettingsMismatches = (r.SettingsMismatches ?? new List<string>())
                    .Where(m => !m.StartsWith("gq.Ind.RayTracingQualityLevel")).ToList();
            }
            if (!string.IsNullOrWhiteSpace(ov.Label)) r.Label = ov.Label.Trim();
            if (!string.IsNullOrWhiteSpace(ov.SettingsCheck)) r.SettingsVerification = "Verified — " + ov.SettingsCheck.Trim();
            var st = r.Stats;
            // Only replace the stats when the run has the displayed numbers.
            if (ov.DisplayedBasis && st != null && !double.IsNaN(st.DisplayedFps) && !double.IsNaN(st.DisplayedP1Fps))
            {
                st.AvgFps = st.DisplayedFps;
                st.P1Fps = st.DisplayedP1Fps;
                if (!double.IsNaN(st.DisplayedP02Fps)) st.P02Fps = st.DisplayedP02Fps;
                if (!double.IsNaN(st.DisplayedP01Fps)) st.P01Fps = st.DisplayedP01Fps;
                st.MetricBasis = "displayed";
                st.FrameGenDetected = true;
            }
        }

        /// <summary>Rename-for-display: writes override.json for each selected run —
        /// display values only, measurements untouched. Empty strings clear a field back to
        /// the detected value; null leaves the existing value as is. Returns the count
        /// written; throws if any of the selected override.json files can't be read first,
        /// so nothing gets half-applied.</summary>
        public static int WriteOverride(IEnumerable<RunResult> runs, string device, string label = null, string display = null, string check = null)
        {
            var folders = (runs ?? Enumerable.Empty<RunResult>())
                          .Where(r => r != null && !string.IsNullOrEmpty(r.Folder) && Directory.Exists(r.Folder)).ToList();
            // Every existing override.json is checked before any file is written, so one
            // unreadable file stops the whole batch.
            var unreadable = folders.Select(r => Path.Combine(r.Folder, "override.json"))
                          .Where(File.Exists).Where(p => Json.Load<RunOverride>(p) == null).ToList();
            if (unreadable.Count > 0)
                throw new InvalidDataException(
                    "These override.json files can't be read (edited by hand?), so nothing was changed. Fix or move them, then try again:\n" +
                    string.Join("\n", unreadable.Select(p => Path.GetFileName(Path.GetDirectoryName(p)))));
            int n = 0;
            foreach (var r in folders)
            {
                string p = Path.Combine(r.Folder, "override.json");
                // After the check above, this is null only when the file doesn't exist.
                var ov = Json.Load<RunOverride>(p) ?? new RunOverride();
                if (device != null) ov.Device = device.Trim();
                if (label != null) ov.Label = label.Trim();
                if (display != null) ov.Display = display.Trim();
                if (check != null) ov.SettingsCheck = check.Trim();
                // The note is written only once. Later renames keep the first note.
                if (string.IsNullOrWhiteSpace(ov.Note))
                    ov.Note = "Set in ZALRELIA Bench " + AppInfo.Version + " (Results → Rename) on " + DateTime.Now.ToString("d MMM yyyy", Fmt.Inv) +
                              ". Display only: the measurements are unchanged.";
                Json.Save(p, ov);
                n++;
            }
            return n;
        }

        /// <summary>Compute the v1.3 frame metrics (from the frame series) for a finished run.</summary>
        /// <returns>True if any of them changed.</returns>
        public static bool Backfill(RunResult r, IList<double> frameTimes)
        {
            var st = r?.Stats;
            if (st == null || frameTimes == null || frameTimes.Count < 2) return false;
            // Values count as already computed only when p02 is present and at least one 1% tail
            // frame exists. A run with zero tail frames is recomputed on every call.
            if (!double.IsNaN(st.P02Fps) && st.Tail1Frames > 0) return false;
            var fresh = FrameStats.Compute(frameTimes);
            st.P02Fps = fresh.P02Fps;
            st.Low02AvgFps = fresh.Low02AvgFps;
            st.Tail1Frames = fresh.Tail1Frames;
            st.Tail02Frames = fresh.Tail02Frames;
            st.Tail01Frames = fresh.Tail01Frames;
            if (double.IsNaN(st.SpikesPerMin) && st.DurationSec > 0)
            {
                // For example, 12 spikes over 90 s gives 12 / 1.5 = 8 per minute. The hitch rate
                // is filled only together with the spike rate.
                st.SpikesPerMin = st.Spikes / (st.DurationSec / 60.0);
                st.HitchesPerMin = st.Hitches / (st.DurationSec / 60.0);
            }
            // Returns true whenever the metrics were recomputed.
            return true;
        }

        private static void WriteTelemetryCsv(RunResult r)
        {
            if (r.TelemetrySamples == null || r.TelemetrySamples.Count == 0) return;
            // The column order here must match the value order in each row below.
            var sb = new StringBuilder("t_s,gpu_util_pct,gpu_temp_c,gpu_power_w,gpu_clock_mhz,vram_used_mb,cpu_util_pct,ram_used_gb,battery_w\n");
            foreach (var s in r.TelemetrySamples)
                sb.AppendLine(string.Join(",", new[] { s.T, s.GpuUtil, s.GpuTempC, s.GpuPowerW, s.GpuClockMHz, s.VramUsedMB, s.CpuUtil, s.RamUsedGB, s.BatteryW }
                    .Select(v => double.IsNaN(v) ? "" : v.ToString("0.###", Fmt.Inv))));
            File.WriteAllText(Path.Combine(r.Folder, "telemetry.csv"), sb.ToString());
        }

        /// <summary>One row, same order as CsvHeader. Missing numbers, strings
        /// or settings table are blank rather than throwing.</summary>
        public static string CsvRow(RunResult r)
        {
            var st = r.Stats ?? new FrameStats();
            var tel = r.Telemetry ?? new TelemetrySummary();
            var cfg = r.Settings ?? new BenchConfig();
            var sys = r.System ?? new SystemInfo();
            var t = r.SettingsTable ?? new Dictionary<string, string>();
            Func<string, string> T = k => t.TryGetValue(k, out string v) ? v : "";
            // The order must match CsvHeader exactly, with the folder last. RowFolder and the
            // de-duplication by folder depend on that position.
            var vals = new[] {
                r.Started.ToString("yyyy-MM-dd HH:mm:ss", Fmt.Inv),
                r.Label,
                string.IsNullOrEmpty(sys.Model) ? sys.Machine : sys.Model,
                sys.Gpu, sys.GpuDriver, sys.Cpu,
                CsvNum(sys.RamGB, "0"),
                sys.PowerSource + (string.IsNullOrEmpty(sys.PowerMode) ? "" : " / " + sys.PowerMode),
                cfg.PresetName,
                T("Ray Tracing"),
                cfg.Upscaler, T("Super Resolution Mode"),
                cfg.FrameGen, cfg.Reflex,
                T("Resolution"), T("Window Mode"), T("V-Sync"), T("Frame Rate Limit"),
                r.Route, r.GameBuild ?? "",
                r.Repetition.ToString(), r.RepetitionsTotal.ToString(),
                CsvNum(st.DurationSec, "0.0"), st.Frames.ToString(),
                CsvNum(st.AvgFps, "0.00"), CsvNum(st.P1Fps, "0.00"), CsvNum(st.P02Fps, "0.00"), CsvNum(st.P01Fps, "0.00"),
                CsvNum(st.Low1AvgFps, "0.00"), CsvNum(st.Low02AvgFps, "0.00"), CsvNum(st.Low01AvgFps, "0.00"),
                st.Tail1Frames.ToString(), st.Tail02Frames.ToString(), st.Tail01Frames.ToString(),
                st.Frames > 0 ? FrameStats.Reliability(st.Tail02Frames) : "",
                CsvNum(st.MinFps, "0.00"), CsvNum(st.MaxFps, "0.00"),
                st.MetricBasis, st.FrameGenDetected ? "yes" : "no",
                CsvNum(st.PresentedAvgFps, "0.00"), CsvNum(st.PresentedP1Fps, "0.00"),
                CsvNum(st.DisplayedFps, "0.00"), CsvNum(st.DisplayedP1Fps, "0.00"),
                CsvNum(st.DisplayedP02Fps, "0.00"), CsvNum(st.DisplayedP01Fps, "0.00"),
                st.RepeatedRows.ToString(),
                CsvNum(st.AvgFrameTimeMs, "0.000"), CsvNum(st.P99FrameTimeMs, "0.000"), CsvNum(st.StdDevFrameTimeMs, "0.000"),
                st.Spikes.ToString(), CsvNum(st.SpikesPerMin, "0.00"), st.Hitches.ToString(), CsvNum(st.HitchesPerMin, "0.00"),
                CsvNum(st.GpuBusyPct, "0.0"), st.Bottleneck, CsvNum(st.AvgPcLatencyMs, "0.00"),
                CsvNum(tel.GpuUtilAvg, "0.0"), CsvNum(tel.GpuPowerAvg, "0.0"), CsvNum(tel.GpuTempMax, "0"),
                CsvNum(tel.GpuClockAvg, "0"), CsvNum(tel.VramMaxMB, "0"), CsvNum(tel.CpuUtilAvg, "0.0"), CsvNum(tel.BatteryAvgW, "0.0"),
                r.SettingsVerification, string.Join(" | ", r.CaptureWarnings ?? new List<string>()),
                r.LiveOverlayDuringCapture ? "on" : "off",
                RunGrouping.ObsActive(r) ? "yes" : "no", r.ObsClipPath ?? "",
                r.ObsClipOffsetSec >= 0d ? CsvNum(r.ObsClipOffsetSec, "0.00") : "",
                tel.GpuUtilSource ?? "",
                r.RouteId ?? "",
                r.ToolVersion ?? "",
                st.FrameGenEvidence ?? "",
                CsvNum(st.RenderedFps, "0.00"), CsvNum(st.RenderedP1Fps, "0.00"), st.RenderedFpsSource ?? "",
                r.Folder
            };
            return string.Join(",", vals.Select(Fmt.Csv));
        }

        // The file's own header must equal the current CsvHeader; if it doesn't, the old
        // file is kept as all_runs_old_<timestamp>.csv and the current file is rebuilt
        // with the new layout.

        private static string HeaderLine => string.Join(",", CsvHeader);

        private static string ReadHeader(string path)
        {
            try
            {
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (var sr = new StreamReader(fs, new UTF8Encoding(false), true))
                    return (sr.ReadLine() ?? "").TrimStart('\uFEFF');
            }
            catch { return null; }          // locked or unreadable — append into it as-is
        }

        /// <summary>True when the file's header differs from the current layout and the
        /// file has been renamed aside and rebuilt. Returns FALSE when the rename can't
        /// happen (file open elsewhere).</summary>
        private static bool RotateIfOldLayout(string path)
        {
            if (!File.Exists(path)) return true;
            string h = ReadHeader(path);
            // A null header means the file couldn't be read. This returns true without renaming
            // anything.
            if (h == null || h == HeaderLine) return true;                  // locked or current layout
            string dir = Path.GetDirectoryName(path);
            string stamp = "all_runs_old_" + DateTime.Now.ToString("yyyyMMdd_HHmmss", Fmt.Inv);
            string target = Path.Combine(dir, stamp + ".csv");
            int i = 2;
            while (File.Exists(target)) target = Path.Combine(dir, stamp + "_" + (i++) + ".csv");
            try { File.Move(path, target); }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                // False tells AppendAllRuns to park the row, together with the rows already
                // pending.
                return false;        // locked after all — caller must keep the pending file
            }
            Log.Info("all_runs.csv had the columns of an older version — kept as " + Path.GetFileName(target) +
                     " and rebuilt with the new columns.");
            // Rebuild from the run folders, backfilling runs that lack the v1.3
            // percentile columns from their series files.
            var sb = new StringBuilder(HeaderLine + "\r\n");
            // LoadAll applies override.json, so rebuilt rows show the display values. Rows are
            // written oldest run first. Only runs lacking p02 values are backfilled.
            foreach (var rr in LoadAll().Where(x => x.Stats != null).OrderBy(x => x.Started))
            {
                if (double.IsNaN(rr.Stats.P02Fps))
                    Backfill(rr, ReadFrameTimes(rr));
                sb.Append(CsvRow(rr)).Append("\r\n");
            }
            // The rebuilt file starts with a byte order mark, like a newly created file.
            File.WriteAllText(path, sb.ToString(), new UTF8Encoding(true));
            return true;
        }

        /// <summary>Field count of a CSV line, counting quoted fields.</summary>
        public static int CsvFieldCount(string line)
        {
            if (line == null) return 0;
            // Starting at 1 means an empty line counts as one field, while null counts as zero.
            int count = 1;
            bool q = false;
            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];
                // A doubled quote inside a quoted field is an escaped quote and does not end the
                // field. For example, a,"b,""c""",d counts 3 fields.
                if (c == '"') { if (q && i + 1 < line.Length && line[i + 1] == '"') i++; else q = !q; }
                else if (c == ',' && !q) count++;
            }
            return count;
        }

        /// <summary>Parse one CSV record into fields (quotes handled).</summary>
        public static List<string> SplitCsv(string line)
        {
            var f = new List<string>();
            var b = new StringBuilder();
            bool q = false;
            for (int i = 0; i < (line ?? "").Length; i++)
            {
                char c = line[i];
                if (q)
                {
                    if (c == '"') { if (i + 1 < line.Length && line[i + 1] == '"') { b.Append('"'); i++; } else q = false; }
                    else b.Append(c);
                }
                else if (c == '"') q = true;
                else if (c == ',') { f.Add(b.ToString()); b.Clear(); }
                else b.Append(c);
            }
            // The last field is always added, so a trailing comma yields an empty final field and
            // an empty line yields one empty field.
            f.Add(b.ToString());
            return f;
        }

        private static string RowFolder(string row)
        {
            var f = SplitCsv(row);
            // The folder is only read when the row has exactly the current column count, because
            // it relies on folder being the last column. Any other row returns null.
            return f.Count == CsvHeader.Length ? f[f.Count - 1] : null;
        }

        private static string PendingMain => Path.Combine(AppPaths.Results, "all_runs_pending.csv");
        private static string PendingOldLayout => Path.Combine(AppPaths.Results, "all_runs_pending_old_layout.csv");

        /// <summary>Every pending-runs file, oldest first, except
        /// all_runs_pending_old_layout.csv.</summary>
        private static List<string> PendingFiles()
        {
            try
            {
                // The pattern also matches all_runs_pending_old_layout.csv, so that file is
                // excluded by name. Ordering by last write time puts older rows first, and later
                // rows then win when rows are de-duplicated by folder.
                return Directory.GetFiles(AppPaths.Results, "all_runs_pending*.csv")
                    .Where(f => !string.Equals(Path.GetFileName(f), Path.GetFileName(PendingOldLayout), StringComparison.OrdinalIgnoreCase))
                    .OrderBy(f => File.GetLastWriteTimeUtc(f)).ToList();
            }
            catch { return new List<string>(); }
        }

        /// <summary>Write the pending set, preferring all_runs_pending.csv; if that name
        /// can't be written (locked) use a unique name; every other pending file that
        /// gets merged in is deleted once the write succeeds.</summary>
        private static void WritePending(List<string> rows, List<string> alreadyRead)
        {
            string path = PendingMain;
            // First attempt uses all_runs_pending.csv. The second uses a name stamped to the
            // millisecond, so it differs from any file written in an earlier second.
            for (int attempt = 0; attempt < 2; attempt++)
            {
                try
                {
                    File.WriteAllLines(path, rows, new UTF8Encoding(false));
                    foreach (var f in alreadyRead)
                        if (!string.Equals(f, path, StringComparison.OrdinalIgnoreCase))
                            try { File.Delete(f); } catch { }
                    return;
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    path = Path.Combine(AppPaths.Results, "all_runs_pending_" +
                           DateTime.Now.ToString("yyyyMMdd_HHmmss_fff", Fmt.Inv) + ".csv");
                }
            }
            // If both attempts fail, the files in alreadyRead are not deleted, so the rows they
            // held remain pending.
            Log.Warn("Could not write all_runs.csv or a pending file; the run is still saved in its folder and will be included when all_runs.csv is next rebuilt.");
        }

        /// <summary>Rows are keyed by run FOLDER (the row's last column) and rewritten in
        /// place, so a run written more than once keeps a single row. Rows that can't be
        /// written go to all_runs_pending.csv and are merged on the next successful write,
        /// so nothing is lost to a locked csv.</summary>
        private static void AppendAllRuns(RunResult r)
        {
            string path = AppPaths.AllRunsCsv;
            string row = CsvRow(r);

            string header = File.Exists(path) ? ReadHeader(path) : null;
            // A null header (file locked or unreadable) skips rotation. The normal path below then
            // hits the lock check and parks the row.
            if (header != null && header != HeaderLine)
            {
                bool rotated = false;
                try { rotated = RotateIfOldLayout(path); }
                catch (Exception ex) { Log.Warn("Could not rebuild all_runs.csv: " + ex.Message); }
                if (rotated)
                {
                    // The rebuild already read every run folder, the new run included, so the
                    // pending rows are redundant and are dropped rather than merged.
                    foreach (var f in PendingFiles())       // the main csv is a complete rebuild
                        try { File.Delete(f); } catch { }
                    return;
                }
                // Rotation needed but the locked file couldn't be renamed: park the new
                // row together with the rows already pending.
                var parked = new List<string>();
                var pfiles = PendingFiles();
                foreach (var f in pfiles)
                    try { parked.AddRange(File.ReadAllLines(f).Where(l => l.Length > 0)); } catch { }
                parked.Add(row);
                WritePending(parked, pfiles);
                // The main file is left untouched until it can be renamed aside.
                Log.Warn("all_runs.csv is open in another app (Excel?) and needs the v1.3 columns — the row waits in all_runs_pending.csv; close the file and it is rebuilt after the next run.");
                return;
            }

            // Drain the pending rows: a row matching the current layout is merged
            // regardless of which pending file it came from; old-layout rows go to
            // all_runs_pending_old_layout.csv.
            var allPending = PendingFiles();
            var current = new List<string>();
            foreach (var f in allPending.ToList())
                try
                {
                    foreach (var l in File.ReadAllLines(f).Where(l => l.Length > 0))
                    {
                        // Only the field count decides the layout. A row with fewer or more fields
                        // is moved to the old-layout file and is never merged back here.
                        if (CsvFieldCount(l) == CsvHeader.Length) current.Add(l);
                        else File.AppendAllText(PendingOldLayout, l + "\r\n", new UTF8Encoding(false));
                    }
                }
                // A file not read to its end is kept (not deleted below), so its remaining rows wait for the next write.
                catch { allPending.Remove(f); }
            // The new row goes last so that, in the de-duplication below, it replaces any pending
            // row for the same folder.
            current.Add(row);

            // Assimilate the queue by RUN FOLDER — a later row for the same folder
            // replaces the earlier one.
            var uniq = new List<string>();
            var idx = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var l in current)
            {
                // A row whose folder can't be read gets a random key, so such rows are never
                // merged with each other or with a real run and each one is kept.
                string folder = RowFolder(l) ?? Guid.NewGuid().ToString();
                if (idx.TryGetValue(folder, out int i)) uniq[i] = l;
                else { idx[folder] = uniq.Count; uniq.Add(l); }
            }

            try
            {
                if (!File.Exists(path))
                {
                    // A new file gets the byte order mark and header before the rows.
                    File.WriteAllText(path, HeaderLine + "\r\n" +
                                      string.Concat(uniq.Select(x => x + "\r\n")), new UTF8Encoding(true));
                }
                else
                {
                    // Checking the lock first turns an open file into an IOException, so the rows
                    // go to the pending file instead of being half-written.
                    if (FileUtil.IsLocked(path)) throw new IOException("all_runs.csv is open in another app");
                    var lines = File.ReadAllLines(path).ToList();
                    var at = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                    // Index 0 is the header. If a folder appears twice, the last row for it is the
                    // one that gets replaced.
                    for (int i = 1; i < lines.Count; i++)
                    {
                        string f = RowFolder(lines[i]);
                        if (f != null) at[f] = i;
                    }
                    var fresh = new List<string>();
                    bool replaced = false;
                    foreach (var l in uniq)
                    {
                        string f = RowFolder(l);
                        if (f != null && at.TryGetValue(f, out int i)) { lines[i] = l; replaced = true; }
                        else fresh.Add(l);
                    }
                    if (replaced)
                    {
                        // A same-folder re-run corrects a row in place — the whole file is
                        // rewritten via the .tmp + File.Replace pattern.
                        lines.AddRange(fresh);
                        string tmp = path + ".tmp";
                        File.WriteAllText(tmp, string.Concat(lines.Select(x => x + "\r\n")), new UTF8Encoding(true));
                        File.Replace(tmp, path, null);
                    }
                    else if (fresh.Count > 0)
                    {
                        // Appending uses an encoding without a byte order mark, because the file
                        // already starts with one and a second mark would land in the middle of
                        // the file.
                        using (var sw = new StreamWriter(path, true, new UTF8Encoding(false)))
                            foreach (var l in fresh) sw.WriteLine(l);
                    }
                }
                // Pending files are deleted only after the main file was written. On failure they
                // are passed to WritePending below, which deletes them only once their rows are
                // stored again.
                foreach (var f in allPending) try { File.Delete(f); } catch { }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                // A .tmp file left by a failed File.Replace is removed, so the next rewrite starts
                // from nothing.
                try { if (File.Exists(path + ".tmp")) File.Delete(path + ".tmp"); } catch { }
                WritePending(uniq, allPending);
                Log.Warn("all_runs.csv is open in another app (Excel?) — the row was kept in all_runs_pending.csv and will be added next time.");
            }
        }

        public static void ExportCsv(IEnumerable<RunResult> runs, string path)
        {
            var sb = new StringBuilder();
            sb.AppendLine(string.Join(",", CsvHeader));
            foreach (var r in runs) sb.AppendLine(CsvRow(r));
            File.WriteAllText(path, sb.ToString(), new UTF8Encoding(true));
        }

        /// <summary>Layout columns, in order.</summary>
        public static readonly string[] CsvHeader = new[] {
            "date", "label", "device", "gpu", "gpu_driver", "cpu", "ram_gb", "power",
            "preset", "ray_tracing", "upscaler", "sr_mode", "frame_gen", "reflex",
            "resolution", "window_mode", "vsync", "frame_cap",
            "route", "game_build", "pass", "passes",
            "duration_s", "frames", "avg_fps", "p1_low_fps", "p02_low_fps", "p01_low_fps",
            "low1_avg_fps", "low02_avg_fps", "low01_avg_fps",
            "p1_tail_frames", "p02_tail_frames", "p01_tail_frames", "p02_reliability", "min_fps", "max_fps", "metric_basis", "frame_gen_detected", "presented_avg_fps", "presented_p1_fps", "displayed_fps", "displayed_p1_fps", "displayed_p02_fps", "displayed_p01_fps", "repeated_rows",
            "avg_frametime_ms", "p99_frametime_ms", "stdev_ms",
            "spikes", "spikes_per_min", "hitches_50ms", "hitches_per_min",
            "gpu_busy_pct", "bottleneck", "pc_latency_ms",
            "gpu_util_avg", "gpu_power_avg_w", "gpu_temp_max_c", "gpu_clock_avg_mhz",
            "vram_max_mb", "cpu_util_avg", "battery_avg_w", "settings_verified",
            "capture_warnings", "live_overlay", "obs_recording", "obs_clip", "obs_clip_offset_s", "gpu_util_source", "route_id", "tool_version", "frame_gen_evidence", "rendered_fps", "rendered_p1_fps", "rendered_fps_source", "folder"
        };

        /// <summary>
        /// NaN is written as an empty cell rather than "NaN".
        /// </summary>
        internal static string CsvNum(double v, string f = "0.00")
        {
            return double.IsNaN(v) ? "" : v.ToString(f, Fmt.Inv);
        }

        public static List<RunResult> LoadAll()
        {
            var list = new List<RunResult>();
            foreach (var dir in Directory.GetDirectories(AppPaths.Results))
            {
                // Failed-run folders carry a FAILED.txt and are not real runs
                // — keep them off the Results list.
                if (File.Exists(Path.Combine(dir, "FAILED.txt"))) continue;
                var r = Json.Load<RunResult>(Path.Combine(dir, "summary.json"));
                if (r != null)
                {
                    r.Folder = dir;
                    // A start time stored as UTC is shown and sorted in local time.
                    if (r.Started.Kind == DateTimeKind.Utc) r.Started = r.Started.ToLocalTime();
                    // Re-check the captured settings without touching the folder on disk.
                    try { BenchmarkRunner.ReassessSuperResolution(r); }
                    catch (Exception ex) { Log.Warn("Couldn't re-check the settings of " + Path.GetFileName(dir) + ": " + ex.Message); }
                    // The override is applied after the re-check, so its values take precedence.
                    ApplyOverride(r, dir);
                    list.Add(r);
                }
            }
            // Newest run first.
            return list.OrderByDescending(r => r.Started).ToList();
        }

        public static void Delete(RunResult r)
        {
            // Deletes only when the folder's full path starts with the results root's full path.
            if (!string.IsNullOrEmpty(r.Folder) && Directory.Exists(r.Folder) &&
                Path.GetFullPath(r.Folder).StartsWith(Path.GetFullPath(AppPaths.Results), StringComparison.OrdinalIgnoreCase))
                Directory.Delete(r.Folder, true);
        }
    }

    public class PendingRestore
    {
        public string IniBackup { get; set; } = "";
        public string SettingsIni { get; set; } = "";
        public string SaveBackup { get; set; } = "";
        public string SaveDir { get; set; } = "";
        public string Created { get; set; } = "";
    }
}
