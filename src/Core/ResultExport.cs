/*
 * Packs saved benchmark runs into one zip for sending elsewhere. Write copies each run folder's
 * files (raw frame CSVs only on request) under Results/<folder>, adds warm-up folders under
 * Results/_warmup, the all-runs and sheet summary CSVs, and the tail of the log. It finishes with
 * export.json, built from the Index, and a README. Days and WarmupFolders help the caller choose
 * what to export, and SourceBytes/RunBytes estimate the size through the same RunFiles filter that
 * Write copies through. The zip is built as a .tmp file and is moved into place only after it has
 * closed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;

namespace GalriTix.Core
{
    public static class ResultExport
    {
        /// <summary>
        /// 2 * 1024 * 1024 = 2,097,152 bytes, the distance AddTail seeks back from the end of the
        /// log. The README line "last 2 MB" repeats this figure by hand, so change both together.
        /// </summary>
        const long LogTailBytes = 2 * 1024 * 1024; // the log is plain text; send the tail, not the whole growing file

        /// <summary>
        /// Serialized as export.json and also read by Readme. Write adds one Entry per exported
        /// run, in start order.
        /// </summary>
        public class Index
        {
            public string Tool { get; set; } = "ZALRELIA Bench " + AppInfo.Version;
            public string Exported { get; set; } = "";
            public string Device { get; set; } = "";
            public SystemInfo System { get; set; }
            public bool RawFrames { get; set; }
            public List<Entry> Runs { get; set; } = new List<Entry>();
            public List<string> WarmupPasses { get; set; } = new List<string>();
        }

        /// <summary>
        /// The FPS fields are nullable because Round turns NaN or infinity into null rather than a
        /// number.
        /// </summary>
        public class Entry
        {
            public string Folder { get; set; } = "";
            public string Label { get; set; } = "";
            public string Started { get; set; } = "";
            public string Settings { get; set; } = "";
            public string Pass { get; set; } = "";
            public double? AvgFps { get; set; }
            public double? P1Fps { get; set; }
            public string MetricBasis { get; set; } = "";
            public string FrameGen { get; set; } = "";
            public double? RenderedFps { get; set; }
            public string Verification { get; set; } = "";
            public List<string> Warnings { get; set; } = new List<string>();
        }

        /// <summary>Runs grouped by the date they were saved, most recent first.</summary>
        public static List<(DateTime Day, int Count)> Days(IEnumerable<RunResult> runs)
        {
            // Null runs are dropped and only the date part of Started is used. For example, runs
            // at 09:00 and 23:59 on one day give a single tuple with Count 2.
            return runs.Where(r => r != null).GroupBy(r => r.Started.Date)
                       .OrderByDescending(g => g.Key).Select(g => (g.Key, g.Count())).ToList();
        }

        /// <summary>
        /// Warm-up folders recorded on the exported days, so the receiving end can see the pass was run
        /// and must not count it — without the export carrying the pass's (noisy) results.
        /// </summary>
        public static List<string> WarmupFolders(IEnumerable<DateTime> days)
        {
            // Keys are yyyyMMdd strings and are matched against the first 8 characters of each
            // warm-up folder name. A folder whose name does not start with such a date is never
            // picked up.
            var dayKeys = new HashSet<string>(days.Select(d => d.ToString("yyyyMMdd", Fmt.Inv)));
            var found = new List<string>();
            // Any directory error is swallowed; the folders found before it are still returned.
            try
            {
                string root = Path.Combine(AppPaths.Results, "_warmup");
                if (!Directory.Exists(root)) return found;
                foreach (string dir in Directory.GetDirectories(root))
                {
                    string name = Path.GetFileName(dir);
                    // The length check keeps Substring from throwing on short names. A folder
                    // without summary.json is skipped.
                    if (name.Length >= 8 && dayKeys.Contains(name.Substring(0, 8)) &&
                        File.Exists(Path.Combine(dir, "summary.json")))
                        found.Add(dir);
                }
            }
            catch { }
            return found;
        }

        /// <summary>The bytes an export of these runs would write (frame CSVs excluded unless asked), for the confirm dialog.</summary>
        public static long SourceBytes(IEnumerable<RunResult> runs, bool rawFrames)
        {
            // With rawFrames false, each run's frames_presentmon.csv size is subtracted. For
            // example, a 50 MB run with a 40 MB raw CSV counts as 10 MB.
            return runs.Sum(r => { var (total, raw) = RunBytes(r); return rawFrames ? total : total - raw; });
        }

        public static (long Total, long Raw) RunBytes(RunResult r)
        {
            long total = 0, raw = 0;
            // Lists with raw frames included so that both totals come from one pass. A null run or
            // missing folder yields (0, 0).
            foreach (string f in RunFiles(r?.Folder, true))
            {
                try
                {
                    // A file that disappears or can't be read between listing and measuring is
                    // simply not counted.
                    long n = new FileInfo(f).Length;
                    total += n;
                    if (Path.GetFileName(f).Equals("frames_presentmon.csv", StringComparison.OrdinalIgnoreCase)) raw += n;
                }
                catch { }
            }
            return (total, raw);
        }

        static IEnumerable<string> RunFiles(string folder, bool rawFrames)
        {
            // Lazy iterator over the top level only; subfolders are not exported. A missing folder
            // yields nothing instead of throwing.
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) yield break;
            foreach (string f in Directory.GetFiles(folder))
            {
                string name = Path.GetFileName(f);
                if (name.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase)) continue;       // in-flight writes
                if (!rawFrames && name.Equals("frames_presentmon.csv", StringComparison.OrdinalIgnoreCase)) continue;
                yield return f;
            }
        }

        public static string DefaultPath(string device)
        {
            // Falls back to the machine name when no device name is given.
            string name = Fmt.SafeFile(string.IsNullOrWhiteSpace(device) ? Environment.MachineName : device, 40);
            string baseName = Path.Combine(AppPaths.Exports, "GalriTix_" + name + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss", Fmt.Inv));
            string p = baseName + ".zip";
            // If GalriTix_X_20240101_120000.zip exists, tries the same name with _2, then _3,
            // until a free name is found.
            int n = 2; while (File.Exists(p)) { p = baseName + "_" + n + ".zip"; n++; }
            return p;
        }

        /// <summary>Writes the zip atomically (tmp → rename) and returns its path.</summary>
        public static string Write(IList<RunResult> runs, bool rawFrames, string zipPath, IList<string> warmupFolders = null)
        {
            if (runs == null || runs.Count == 0) throw new InvalidOperationException("No runs to export.");
            Directory.CreateDirectory(Path.GetDirectoryName(zipPath));
            // Every entry sits under a folder named after the zip, so extracting it gives one
            // folder.
            string root = Path.GetFileNameWithoutExtension(zipPath) + "/";
            // The earliest run's system info stands for the whole export. Device uses Model when
            // it is set, otherwise Machine.
            var first = runs.OrderBy(r => r.Started).First();
            var sys = first.System ?? new SystemInfo();

            var index = new Index
            {
                Exported = DateTime.Now.ToString("yyyy-MM-dd HH:mm", Fmt.Inv),
                Device = string.IsNullOrEmpty(sys.Model) ? sys.Machine : sys.Model,
                System = sys,
                RawFrames = rawFrames
            };

            string tmp = zipPath + ".tmp";
            // Removes a leftover .tmp from an earlier export that failed partway.
            if (File.Exists(tmp)) File.Delete(tmp);
            using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.ReadWrite))
            using (var zip = new ZipArchive(fs, ZipArchiveMode.Create))
            {
                foreach (var r in runs.OrderBy(x => x.Started))
                {
                    // Trailing separators are trimmed so GetFileName returns the folder name
                    // rather than an empty string.
                    string folderName = Path.GetFileName((r.Folder ?? "").TrimEnd('\\', '/'));
                    foreach (string f in RunFiles(r.Folder, rawFrames))
                        AddFile(zip, root + "Results/" + folderName + "/" + Path.GetFileName(f), f);

                    // A run without stats still gets an Entry, carrying default FrameStats values.
                    var s = r.Stats ?? new FrameStats();
                    index.Runs.Add(new Entry
                    {
                        Folder = folderName,
                        Label = r.DisplayName,
                        Started = r.Started.ToString("yyyy-MM-dd HH:mm:ss", Fmt.Inv),
                        Settings = r.SettingsSummary,
                        Pass = r.Repetition + "/" + r.RepetitionsTotal,
                        AvgFps = Round(s.AvgFps),
                        P1Fps = Round(s.P1Fps),
                        MetricBasis = s.MetricBasis,
                        FrameGen = s.FrameGenDetected ? "detected: " + s.FrameGenEvidence : (s.FrameGenDeclared ? "set, not detected" : "off"),
                        RenderedFps = Round(s.RenderedFps),
                        Verification = r.SettingsVerification,
                        Warnings = r.CaptureWarnings ?? new List<string>()
                    });
                }

                // Warm-up passes' folders, so the receiving end sees the pass happened and must not count it.
                foreach (string d in warmupFolders ?? new List<string>())
                {
                    // Warm-up files get only a folder name in WarmupPasses, never an Entry, so
                    // their results are absent from the index.
                    string folderName = Path.GetFileName(d.TrimEnd('\\', '/'));
                    foreach (string f in RunFiles(d, rawFrames))
                        AddFile(zip, root + "Results/_warmup/" + folderName + "/" + Path.GetFileName(f), f);
                    index.WarmupPasses.Add(folderName);
                }

                // Context: everything the tool knows, not just this run.
                foreach (string p in new[] { AppPaths.AllRunsCsv, SheetSummary.MainPath })
                    if (File.Exists(p)) AddFile(zip, root + Path.GetFileName(p), p);
                // Only the last LogTailBytes of the log are copied.
                if (File.Exists(AppPaths.LogFile)) AddTail(zip, root + "GalriTix.log", AppPaths.LogFile, LogTailBytes);

                // Written last because the loops above fill index.Runs and index.WarmupPasses.
                AddText(zip, root + "export.json", Json.Serialize(index));
                AddText(zip, root + "README.txt", Readme(index));
            }
            // Checked after the zip has closed. An existing file is left untouched, and the
            // finished .tmp stays on disk under the name given in the message.
            if (File.Exists(zipPath))
                throw new System.IO.IOException(Path.GetFileName(zipPath) + " already exists — nothing was replaced (the new zip is " + Path.GetFileName(tmp) + ").");
            File.Move(tmp, zipPath);
            Log.Info("Exported " + runs.Count + " run(s)" + (rawFrames ? " with raw frames" : "") + " to " + zipPath);
            return zipPath;
        }

        /// <summary>
        /// Example: 59.996 becomes 60. NaN or infinity becomes null, so the JSON carries no invalid
        /// number.
        /// </summary>
        static double? Round(double v) { return double.IsNaN(v) || double.IsInfinity(v) ? (double?)null : Math.Round(v, 2); }

        static void AddFile(ZipArchive zip, string entry, string path)
        {
            var e = zip.CreateEntry(entry, CompressionLevel.Optimal);
            // Keeps the source file's timestamp on the zip entry.
            e.LastWriteTime = File.GetLastWriteTime(path);
            // The share flags let a file be read while another process still has it open for
            // writing or deletion.
            using (var src = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var dst = e.Open()) src.CopyTo(dst);
        }

        static void AddTail(ZipArchive zip, string entry, string path, long bytes)
        {
            var e = zip.CreateEntry(entry, CompressionLevel.Optimal);
            using (var src = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var dst = e.Open())
            {
                // For example, a 5 MB log is copied from 3 MB in; the first line copied may be cut
                // partway.
                if (src.Length > bytes) src.Seek(-bytes, SeekOrigin.End);
                src.CopyTo(dst);
            }
        }

        static void AddText(ZipArchive zip, string entry, string text)
        {
            var e = zip.CreateEntry(entry, CompressionLevel.Optimal);
            using (var dst = e.Open())
            {
                // UTF-8 without a byte-order mark.
                byte[] b = new UTF8Encoding(false).GetBytes(text);
                dst.Write(b, 0, b.Length);
            }
        }

        /// <summary>
        /// One decimal place, invariant culture; a missing value prints as a dash.
        /// </summary>
        static string F(double? v) { return v.HasValue ? v.Value.ToString("0.0", Fmt.Inv) : "—"; }

        static string Readme(Index idx)
        {
            var sb = new StringBuilder();
            sb.AppendLine("ZALRELIA Bench export — " + idx.Tool + ", " + idx.Exported);
            // System details are appended only when System is set. PowerMode is added only when it
            // is non-empty.
            sb.AppendLine("Device: " + idx.Device +
                          (idx.System == null ? "" : "  ·  " + idx.System.ShortLine() + "  ·  " + idx.System.Display + "  ·  " + idx.System.PowerSource +
                              (string.IsNullOrEmpty(idx.System.PowerMode) ? "" : " / " + idx.System.PowerMode)));
            sb.AppendLine();
            sb.AppendLine("Runs (" + idx.Runs.Count + "):");
            foreach (var e in idx.Runs)
                sb.AppendLine("  " + e.Started + "  " + e.Label + "  (pass " + e.Pass + ")  avg " + F(e.AvgFps) + " · 1% low " + F(e.P1Fps) + " fps  [" + e.MetricBasis + "]" +
                              (e.RenderedFps.HasValue ? "  rendered " + F(e.RenderedFps) : "") + "  ·  " + e.Verification);
            if (idx.WarmupPasses.Count > 0)
                sb.AppendLine("Warm-up passes (not counted): " + string.Join(", ", idx.WarmupPasses));
            sb.AppendLine();
            sb.AppendLine("Files:");
            sb.AppendLine("  Results/<run>/summary.json      every figure ZALRELIA Bench computed, the settings, the system and the verification");
            sb.AppendLine("  Results/<run>/series.json       frame times (ms) on the run's metric basis, FPS per 0.5 s, telemetry samples");
            sb.AppendLine("  Results/<run>/frames_presentmon.csv  PresentMon's raw rows" + (idx.RawFrames ? "" : " (left out of this export)"));
            sb.AppendLine("  Results/<run>/telemetry.csv     GPU/CPU/battery samples; presentmon_log.txt: PresentMon's console output");
            sb.AppendLine("  Results/<run>/override.json     display-only corrections (device name, label, settings check), if any");
            sb.AppendLine("  all_runs.csv · sheet_summary.csv  every saved run / one row per configuration on this device");
            sb.AppendLine("  GalriTix.log                    the tool's log (last 2 MB)");
            sb.AppendLine();
            sb.AppendLine("Metric basis: 'displayed' = frames that reached the screen (used when frame generation is on); 'presented' = the game's presents.");
            return sb.ToString();
        }
    }
}
