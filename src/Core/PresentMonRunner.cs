using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace GalriTix.Core
{
    /// <summary>
    /// Runs PresentMon (2.x command line) against one process and reads its CSV while it grows.
    /// The CSV carries QPC time stamps (--qpc_time), so its rows compare with Qpc.Now.
    /// </summary>
    public sealed class PresentMonRunner : IDisposable
    {
        /// <summary>
        /// A session name of our own: a session left behind by a crashed run is stopped by the next
        /// start (--stop_existing_session), and StopGracefully ends exactly this one.
        /// </summary>
        const string SessionName = "GalriTixCapture";

        private readonly string _exe;
        private Process? _proc;
        private Thread? _tail;
        private volatile bool _stopTail;
        private int _rows;
        /// <summary>stdout and stderr of PresentMon, in arrival order; every access locks it.</summary>
        private readonly StringBuilder _output = new StringBuilder();

        /// <summary>The CSV's header line, "" until PresentMon has written it.</summary>
        public string Header { get; private set; } = "";

        /// <summary>Fired on the reader thread with each CSV row line after the header.</summary>
        public event Action<string>? RowReceived;

        public string ConsoleOutput { get { lock (_output) return _output.ToString(); } }

        public PresentMonRunner(string exe) { _exe = exe; }

        public static bool Available(string path) => !string.IsNullOrWhiteSpace(path) && File.Exists(path);

        /// <summary>Starts the capture of process pid into csvPath; PresentMon stops by itself after timeoutSeconds.</summary>
        public void Start(string csvPath, int timeoutSeconds, string extraArgs, int pid)
        {
            // A CSV left from an earlier attempt would be read as this capture's rows.
            if (File.Exists(csvPath)) File.Delete(csvPath);
            string args = "--output_file \"" + csvPath + "\" --process_id " + pid +
                          " --timed " + Math.Max(1, timeoutSeconds) + " --terminate_after_timed" +
                          " --session_name " + SessionName + " --stop_existing_session --qpc_time --no_console_stats";
            if (!string.IsNullOrWhiteSpace(extraArgs)) args += " " + extraArgs.Trim();
            Log.Info("PresentMon " + args);

            var psi = new ProcessStartInfo(_exe, args)
            {
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardOutput = true, RedirectStandardError = true,
                WorkingDirectory = Path.GetDirectoryName(_exe),
            };
            var p = new Process { StartInfo = psi };
            p.OutputDataReceived += (s, e) => { if (e.Data != null) lock (_output) _output.AppendLine(e.Data); };
            p.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (_output) _output.AppendLine(e.Data); };
            p.Start();
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
            _proc = p;

            _stopTail = false;
            _tail = new Thread(() => Tail(csvPath)) { IsBackground = true, Name = "PresentMonCsv" };
            _tail.Start();
        }

        /// <summary>
        /// Follows the CSV as PresentMon appends to it: the first line is the header, every later
        /// complete line is a row. A line without its newline yet waits for the next read.
        /// </summary>
        void Tail(string csvPath)
        {
            FileStream? fs = null;
            try
            {
                var pending = new StringBuilder();
                var buf = new char[65536];
                StreamReader? reader = null;
                while (true)
                {
                    // The stop flag is read before the last read, so rows written just before the stop
                    // are still delivered.
                    bool last = _stopTail;
                    if (reader == null && File.Exists(csvPath))
                    {
                        try
                        {
                            fs = new FileStream(csvPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                            reader = new StreamReader(fs, Encoding.UTF8);
                        }
                        catch (IOException) { }
                    }
                    if (reader != null)
                    {
                        int n;
                        while ((n = reader.Read(buf, 0, buf.Length)) > 0)
                        {
                            pending.Append(buf, 0, n);
                            string text = pending.ToString();
                            int start = 0, nl;
                            while ((nl = text.IndexOf('\n', start)) >= 0)
                            {
                                Line(text.Substring(start, nl - start).TrimEnd('\r'));
                                start = nl + 1;
                            }
                            pending.Remove(0, start);
                        }
                    }
                    if (last) break;
                    Thread.Sleep(50);
                }
            }
            catch (Exception ex) { Log.Warn("Reading the PresentMon CSV: " + ex.Message); }
            finally { fs?.Dispose(); }
        }

        void Line(string line)
        {
            if (line.Length == 0) return;
            if (Header.Length == 0) { Header = line; return; }
            Interlocked.Increment(ref _rows);
            try { RowReceived?.Invoke(line); } catch { }
        }

        /// <summary>True once minRows rows have arrived; false on timeout or as soon as cancelled() is true.</summary>
        public bool WaitForFrames(int timeoutMs, int minRows, Func<bool> cancelled)
        {
            var sw = Stopwatch.StartNew();
            while (true)
            {
                if (Volatile.Read(ref _rows) >= minRows) return true;
                if ((cancelled != null && cancelled()) || sw.ElapsedMilliseconds >= timeoutMs) return false;
                Thread.Sleep(100);
            }
        }

        /// <summary>Lines of PresentMon's output that report a problem (lost events, dropped frames, errors), each once.</summary>
        public List<string> Warnings()
        {
            string[] marks = { "lost", "dropped", "missed", "warning", "error", "failed" };
            return ConsoleOutput.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(l => l.Trim())
                .Where(l => marks.Any(m => l.IndexOf(m, StringComparison.OrdinalIgnoreCase) >= 0))
                .Distinct()
                .ToList();
        }

        /// <summary>
        /// Ends the capture: asks PresentMon to terminate our session (it then finishes the CSV and
        /// exits), waits up to timeoutMs, then kills it. The CSV is read to its end before returning.
        /// </summary>
        public void StopGracefully(int timeoutMs)
        {
            var p = _proc;
            if (p != null && !HasExited(p))
            {
                var sw = Stopwatch.StartNew();
                try
                {
                    var psi = new ProcessStartInfo(_exe, "--session_name " + SessionName + " --terminate_existing_session")
                    {
                        UseShellExecute = false, CreateNoWindow = true,
                        RedirectStandardOutput = true, RedirectStandardError = true,
                        WorkingDirectory = Path.GetDirectoryName(_exe),
                    };
                    using (var stop = Process.Start(psi))
                    {
                        // Both streams are drained so a chatty stop call can't block on a full pipe.
                        stop.OutputDataReceived += (s, e) => { };
                        stop.ErrorDataReceived += (s, e) => { };
                        stop.BeginOutputReadLine();
                        stop.BeginErrorReadLine();
                        if (!stop.WaitForExit(Math.Max(1000, timeoutMs / 2))) try { stop.Kill(); } catch { }
                    }
                }
                catch (Exception ex) { Log.Warn("PresentMon stop call: " + ex.Message); }
                int left = (int)Math.Max(0, timeoutMs - sw.ElapsedMilliseconds);
                try
                {
                    if (!p.WaitForExit(left))
                    {
                        Log.Warn("PresentMon did not stop within " + timeoutMs / 1000 + " s — killed");
                        p.Kill();
                        p.WaitForExit(5000);
                    }
                }
                catch { }
            }
            // The parameterless wait also lets the redirected output finish arriving.
            try { if (p != null && HasExited(p)) p.WaitForExit(); } catch { }
            StopTail();
        }

        void StopTail()
        {
            _stopTail = true;
            _tail?.Join(5000);
            _tail = null;
        }

        static bool HasExited(Process p)
        {
            try { return p.HasExited; }
            catch { return true; }
        }

        public void Dispose()
        {
            if (_proc != null && !HasExited(_proc)) StopGracefully(5000);
            StopTail();
            _proc?.Dispose();
            _proc = null;
        }

        // ---------------------------------------------------------------------

        /// <summary>
        /// Reads a PresentMon CSV, locating the columns by their header names. "NA" and blank cells stay
        /// NaN (0 for the QPC and integer columns); a missing or unreadable file gives an empty list.
        /// </summary>
        public static List<FrameRecord> ParseCsv(string path)
        {
            var list = new List<FrameRecord>();
            string[] lines;
            try
            {
                if (!File.Exists(path)) return list;
                // PresentMon may still hold the file open for writing.
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (var r = new StreamReader(fs))
                    lines = r.ReadToEnd().Split('\n');
            }
            catch (Exception ex) { Log.Warn("PresentMon CSV " + path + ": " + ex.Message); return list; }
            if (lines.Length == 0) return list;

            var col = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var head = lines[0].TrimEnd('\r').Split(',');
            for (int i = 0; i < head.Length; i++) if (!col.ContainsKey(head[i].Trim())) col[head[i].Trim()] = i;
            // PresentMon 1.x metrics (--v1_metrics in the extra options) stamp rows with TimeInQPC instead.
            string qpcCol = col.ContainsKey("CPUStartQPC") ? "CPUStartQPC" : "TimeInQPC";

            for (int li = 1; li < lines.Length; li++)
            {
                string line = lines[li].TrimEnd('\r');
                if (line.Trim().Length == 0) continue;
                var c = line.Split(',');
                string S(string name) => col.TryGetValue(name, out int i) && i < c.Length ? c[i].Trim() : "";
                double D(string name) => Fmt.ParseD(S(name));
                long.TryParse(S(qpcCol), out long qpc);
                int.TryParse(S("ProcessID"), out int pid);
                int.TryParse(S("SyncInterval"), out int sync);
                double inPresent = D("MsInPresentAPI");
                list.Add(new FrameRecord
                {
                    Pid = pid,
                    SwapChain = S("SwapChainAddress"),
                    Qpc = qpc,
                    // Ms to ticks: 0.5 ms at a 10,000,000 Hz counter is 5,000 ticks.
                    PresentQpc = qpc > 0 && !double.IsNaN(inPresent) ? qpc + (long)Math.Round(inPresent * Stopwatch.Frequency / 1000.0) : qpc,
                    MsBetweenPresents = D("MsBetweenPresents"),
                    PresentMode = S("PresentMode"),
                    FrameType = S("FrameType"),
                    SyncInterval = sync,
                    AllowsTearing = S("AllowsTearing") == "1",
                    Runtime = S("PresentRuntime"),
                    MsBetweenDisplayChange = D("MsBetweenDisplayChange"),
                    MsCpuBusy = D("MsCPUBusy"),
                    MsGpuBusy = D("MsGPUBusy"),
                    MsGpuTime = D("MsGPUTime"),
                    MsPcLatency = D("MsPCLatency"),
                    MsInputToPhoton = D("MsAllInputToPhotonLatency"),
                    MsBetweenSimStart = D("MsBetweenSimulationStart"),
                });
            }
            return list;
        }

        /// <summary>
        /// The rows inside the capture window [q0, q1] of the process with most rows there. A present
        /// that reached the screen more than once (the driver's generated frames) is written by
        /// PresentMon as one row per display with the same swap chain and CPUStartQPC: its first row
        /// is the game's present, every later one a repeated display row. A capture without QPC stamps
        /// can't be windowed, so all its rows count.
        /// </summary>
        public static CaptureSelection Select(List<FrameRecord> records, long q0, long q1)
        {
            var sel = new CaptureSelection();
            bool timed = records.Any(r => r.Qpc > 0);
            var inside = records.Where(r => !timed || (r.Qpc >= q0 && r.Qpc <= q1)).ToList();
            if (inside.Count == 0) return sel;
            // On a tie the process seen first wins.
            int pid = inside.GroupBy(r => r.Pid).OrderByDescending(g => g.Count()).First().Key;

            var seen = new HashSet<string>();
            foreach (var r in inside.Where(r => r.Pid == pid))
            {
                bool repeat = timed && !seen.Add(r.SwapChain + "|" + r.Qpc);
                bool displayed = !double.IsNaN(r.MsBetweenDisplayChange);
                if (!repeat) sel.Presents.Add(r);
                if (displayed) sel.DisplayRows.Add(r);
                if (displayed && repeat) sel.RepeatedRows++;
            }
            return sel;
        }
    }
}
