using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace GalriTix.Core
{
    /// <summary>
    /// results/sheet_summary.csv: one row per distinct configuration ever run.
    /// </summary>
    public static class SheetSummary
    {
        /// <summary>
        /// Gate serializes file writes. WorkerGate guards only the request flag and the worker, so
        /// Busy and RequestRegenerate never wait behind a rebuild.
        /// </summary>
        static readonly object Gate = new object();
        static readonly object WorkerGate = new object();
        static bool _requested;
        static Thread _worker;

        public static string MainPath { get { return Path.Combine(AppPaths.Results, "sheet_summary.csv"); } }
        public static string PendingPath { get { return Path.Combine(AppPaths.Results, "sheet_summary_pending.csv"); } }

        public static List<ConfigSummary> BuildAll()
        {
            return ConfigSummary.Build(ResultStore.LoadAll(), ResultStore.ReadFrameTimes);
        }

        /// <summary>Synchronous rebuild from disk; returns the path written and the number of configurations.</summary>
        public static string Regenerate(out int configs)
        {
            return Write(BuildAll(), out configs);
        }

        /// <summary>
        /// Same-thread write, so callers that display the row count can read it without waiting for an
        /// async event. The file is replaced only once it closes cleanly (tmp → Replace);
        /// open in Excel → pending file and a message, so a run's own bookkeeping never errors.
        /// </summary>
        public static string Write(List<ConfigSummary> groups, out int configs)
        {
            lock (Gate)
            {
                configs = groups.Count;
                var csv = ConfigSummary.ToCsv(groups);
                // The byte-order mark lets spreadsheet apps read non-ASCII text as UTF-8.
                var utf8 = new System.Text.UTF8Encoding(true);
                string tmp = MainPath + ".tmp";
                // The tmp copy is written first, so the content survives whichever path it ends up
                // on.
                File.WriteAllText(tmp, csv, utf8);
                try
                {
                    if (FileUtil.IsLocked(MainPath))
                        throw new IOException("sheet_summary.csv is open in another app");
                    // File.Replace needs an existing destination, so the first write uses Move
                    // instead.
                    if (File.Exists(MainPath)) File.Replace(tmp, MainPath, null); else File.Move(tmp, MainPath);
                    // A pending copy is stale once the main file is current, and failing to remove
                    // it is not an error.
                    try { if (File.Exists(PendingPath)) File.Delete(PendingPath); } catch { }
                    return MainPath;
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    try
                    {
                        // File.Move fails if the target exists, so the old pending copy is deleted
                        // first.
                        if (File.Exists(PendingPath)) File.Delete(PendingPath);
                        File.Move(tmp, PendingPath);
                    }
                    catch
                    {
                        File.WriteAllText(PendingPath, csv, utf8);
                        try { File.Delete(tmp); } catch { }
                    }
                    Log.Warn("sheet_summary.csv is open in another app (Excel?) — this update went to sheet_summary_pending.csv. " +
                             "Close it and press Results → Sheet summary to refresh it.");
                    return PendingPath;
                }
            }
        }

        /// <summary>
        /// Regenerate off the calling thread and coalesce bursts: a request during a rebuild queues one
        /// more pass at the end instead of starting a second one.
        /// </summary>
        public static void RequestRegenerate()
        {
            lock (WorkerGate)
            {
                _requested = true;
                if (_worker != null) return;
                _worker = new Thread(() =>
                {
                    for (;;)
                    {
                        lock (WorkerGate)
                        {
                            // The flag check and the clearing of _worker share one lock. A request
                            // that arrives after this starts a new thread, and one that arrives
                            // before it gets another pass.
                            if (!_requested) { _worker = null; break; }
                            // The flag is cleared before the rebuild, so requests made during it
                            // set it again and cause exactly one more pass.
                            _requested = false;
                        }
                        try { int n; string p = Regenerate(out n); Log.Info("Sheet summary updated: " + n + " configuration(s) → " + Path.GetFileName(p)); }
                        catch (Exception ex) { Log.Warn("Sheet summary not updated: " + ex.Message); }
                    }
                }) { IsBackground = true, Name = "SheetSummary", Priority = ThreadPriority.BelowNormal };
                _worker.Start();
            }
        }

        /// <summary>True while a rebuild is running; a request queued now is still pending.</summary>
        public static bool Busy { get { lock (WorkerGate) { return _worker != null; } } }

        /// <summary>Wait for the background worker to drain (close-app path); false if it had not by <paramref name="ms"/>.</summary>
        public static bool WaitIdle(int ms)
        {
            // This polls every 25 ms. With ms of zero or less it reports the current state at
            // once.
            var sw = System.Diagnostics.Stopwatch.StartNew();
            while (Busy && sw.ElapsedMilliseconds < ms) Thread.Sleep(25);
            return !Busy;
        }
    }
}
