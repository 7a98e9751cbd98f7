// PresentMon.exe stand-in: a plain stand-in for Intel PresentMon 2.x (console capture tool), NOT the real
// PresentMon. It has no ETW: it reads the presents that the ZALRELIA game stand-in appends to its frame log
// ($ZALRELIA_FRAME_DIR/<pid>.frames, default /tmp/zalrelia-standin/frames) and writes them as PresentMon 2 CSV
// rows, flushed as they come. Options: --output_file F --process_id PID --timed N --terminate_after_timed
// --session_name NAME --stop_existing_session --terminate_existing_session --qpc_time --no_console_stats (it never
// prints console stats); --process_name NAME, --terminate_on_proc_exit, --qpc_time_ms, --v2_metrics and
// --no_track_input/gpu/display are accepted and ignored.
// Sessions are files <session dir>/<name>.pid; another run ends one by name through <name>.stop.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

static class PresentMonStandIn
{
    const string Header = "Application,ProcessID,SwapChainAddress,PresentRuntime,SyncInterval,PresentFlags,AllowsTearing,PresentMode,FrameType," +
        "CPUStartQPC,MsBetweenSimulationStart,MsPCLatency,MsBetweenPresents,MsBetweenDisplayChange,MsInPresentAPI," +
        "MsRenderPresentLatency,MsUntilDisplayed,MsCPUBusy,MsCPUWait,MsGPULatency,MsGPUTime,MsGPUBusy,MsGPUWait," +
        "MsAnimationError,AnimationTime,MsAllInputToPhotonLatency,MsClickToPhotonLatency";
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    static volatile bool ctrlC;

    class Source   // one game process's frame log
    {
        public int Pid; public string Path; public long Offset; public string App = "ZALRELIA.exe";
        public int VSync; public int Mode = 1; public long PrevPresent = -1, PrevDisplay = -1;
        public StringBuilder Partial = new StringBuilder();
    }

    static int Main(string[] args)
    {
        string output = null, sessionName = "PresentMon";
        int pid = 0, timed = 0;
        bool terminateAfterTimed = false, stopExisting = false, terminateExisting = false;
        for (int i = 0; i < args.Length; i++)
        {
            string a = args[i].TrimStart('-').ToLowerInvariant();
            Func<string> next = () => i + 1 < args.Length ? args[++i] : "";
            switch (a)
            {
                case "output_file": output = next(); break;
                case "process_id": int.TryParse(next(), out pid); break;
                case "process_name": next(); break;
                case "timed": int.TryParse(next(), out timed); break;
                case "session_name": sessionName = next(); break;
                case "terminate_after_timed": terminateAfterTimed = true; break;
                case "stop_existing_session": stopExisting = true; break;
                case "terminate_existing_session": terminateExisting = true; break;
                case "qpc_time": case "no_console_stats": case "terminate_on_proc_exit": case "qpc_time_ms": case "v2_metrics":
                case "no_track_input": case "no_track_gpu": case "no_track_display": break;
                default:
                    Console.Error.WriteLine("warning: " + args[i] + " is not supported by this PresentMon stand-in; ignored.");
                    if (i + 1 < args.Length && !args[i + 1].StartsWith("-")) i++;
                    break;
            }
        }

        string sessionDir = "/tmp/presentmon-standin/sessions";
        Directory.CreateDirectory(sessionDir);
        string pidFile = Path.Combine(sessionDir, sessionName + ".pid"), stopFile = Path.Combine(sessionDir, sessionName + ".stop");
        int owner = SessionOwner(pidFile);
        if (terminateExisting)
        {
            if (owner == 0) { Console.Error.WriteLine("error: no existing sessions found: " + sessionName); return 7; }
            EndSession(owner, stopFile);
            return 0;
        }
        if (owner != 0)
        {
            if (!stopExisting)
            {
                Console.Error.WriteLine("error: a trace session named \"" + sessionName + "\" is already running. Use --stop_existing_session to stop it,\n" +
                                        "       or use --session_name with a different name.");
                return 6;
            }
            EndSession(owner, stopFile);
        }
        int self = Process.GetCurrentProcess().Id;
        File.Delete(stopFile);
        File.WriteAllText(pidFile, self.ToString(Inv));

        if (string.IsNullOrEmpty(output)) output = "PresentMon-" + DateTime.Now.ToString("yyyy-MM-ddTHHmmss", Inv) + ".csv";
        string frameDir = Environment.GetEnvironmentVariable("ZALRELIA_FRAME_DIR");
        if (string.IsNullOrEmpty(frameDir)) frameDir = "/tmp/zalrelia-standin/frames";

        Console.CancelKeyPress += (s, e) => { e.Cancel = true; ctrlC = true; };
        var sources = new Dictionary<string, Source>();
        using (var csv = new StreamWriter(new FileStream(output, FileMode.Create, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete), new UTF8Encoding(false)))
        {
            csv.NewLine = "\n";
            csv.WriteLine(Header);
            csv.Flush();
            long start = Stopwatch.GetTimestamp();
            var clock = Stopwatch.StartNew();
            bool recording = true;
            Console.WriteLine("Started recording.");
            while (true)
            {
                if (ctrlC || File.Exists(stopFile)) break;
                if (recording)
                {
                    Poll(csv, sources, frameDir, pid, start);
                    csv.Flush();
                    if (timed > 0 && clock.Elapsed.TotalSeconds >= timed)
                    {
                        recording = false;
                        Console.WriteLine("Stopped recording.");
                        if (terminateAfterTimed) break;
                    }
                }
                Thread.Sleep(50);
            }
            if (recording)
            {
                Poll(csv, sources, frameDir, pid, start);
                csv.Flush();
                Console.WriteLine("Stopped recording.");
            }
        }
        if (SessionOwner(pidFile) == self) File.Delete(pidFile);
        File.Delete(stopFile);
        return 0;
    }

    static bool Alive(int pid) { return Directory.Exists("/proc/" + pid.ToString(Inv)); }

    static int SessionOwner(string pidFile)
    {
        int p;
        try
        {   // the process must still be a PresentMon (the id may have been reused)
            if (int.TryParse(File.ReadAllText(pidFile).Trim(), out p) && p > 0 && Alive(p)
                && File.ReadAllText("/proc/" + p.ToString(Inv) + "/cmdline").Contains("PresentMon")) return p;
        }
        catch { }
        return 0;
    }

    // Asks the session's process to end (it polls for the stop file) and waits up to 10 s for it.
    static void EndSession(int owner, string stopFile)
    {
        File.WriteAllText(stopFile, "stop");
        for (int i = 0; i < 200 && Alive(owner); i++) Thread.Sleep(50);
    }

    static void Poll(StreamWriter csv, Dictionary<string, Source> sources, string frameDir, int pid, long start)
    {
        string[] files;
        try { files = pid > 0 ? new[] { Path.Combine(frameDir, pid.ToString(Inv) + ".frames") } : Directory.GetFiles(frameDir, "*.frames"); }
        catch { return; }
        foreach (var f in files)
        {
            Source src;
            if (!sources.TryGetValue(f, out src))
            {
                int p;
                if (!File.Exists(f) || !int.TryParse(Path.GetFileNameWithoutExtension(f), out p) || !Alive(p)) continue;
                src = new Source { Pid = p, Path = f };
                sources[f] = src;
            }
            Read(csv, src, start);
        }
    }

    static void Read(StreamWriter csv, Source src, long start)
    {
        try
        {
            using (var fs = new FileStream(src.Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                if (fs.Length <= src.Offset) return;
                fs.Seek(src.Offset, SeekOrigin.Begin);
                var buf = new byte[fs.Length - src.Offset];
                int n = fs.Read(buf, 0, buf.Length);
                src.Offset += n;
                src.Partial.Append(Encoding.ASCII.GetString(buf, 0, n));
            }
        }
        catch { return; }
        string text = src.Partial.ToString();
        int end = text.LastIndexOf('\n');
        if (end < 0) return;
        src.Partial.Clear().Append(text.Substring(end + 1));
        foreach (var line in text.Substring(0, end).Split('\n'))
        {
            if (line.StartsWith("#"))
            {   // "# ZALRELIA.exe pid=N vsync=V mode=M"
                var parts = line.Substring(1).Trim().Split(' ');
                if (parts.Length > 0 && parts[0].Length > 0) src.App = parts[0];
                foreach (var kv in parts.Skip(1).Select(x => x.Split('=')).Where(x => x.Length == 2))
                {
                    if (kv[0] == "vsync") int.TryParse(kv[1], out src.VSync);
                    if (kv[0] == "mode") int.TryParse(kv[1], out src.Mode);
                }
                continue;
            }
            var v = line.Split(' ');
            long cpuStart, presentStart, presentEnd; double gpu, cpu;
            if (v.Length < 5 || !long.TryParse(v[0], out cpuStart) || !long.TryParse(v[1], out presentStart) || !long.TryParse(v[2], out presentEnd)
                || !double.TryParse(v[3], NumberStyles.Float, Inv, out gpu) || !double.TryParse(v[4], NumberStyles.Float, Inv, out cpu)) continue;
            long display = presentEnd + 5000;   // scanned out 0.5 ms after Present returns
            long prevPresent = src.PrevPresent, prevDisplay = src.PrevDisplay;
            src.PrevPresent = presentStart; src.PrevDisplay = display;
            // Presents from before the session started are not reported; the first present seen has no interval.
            if (presentStart < start || prevPresent < 0) continue;
            double inPresent = Ms(presentEnd - presentStart);
            var row = new string[] {
                src.App, src.Pid.ToString(Inv), "0x" + (0x1F0A3B20000L + src.Pid * 0x1000L).ToString("X16"), "DXGI",
                src.VSync != 0 ? "1" : "0", "0", src.VSync != 0 ? "0" : "1",
                src.Mode == 2 ? "Composed: Flip" : "Hardware: Independent Flip", "Application",
                cpuStart.ToString(Inv), "NA", "NA",
                F(Ms(presentStart - prevPresent)), F(Ms(display - prevDisplay)), F(inPresent),
                F(inPresent + 0.2), F(inPresent + 0.5),
                F(Ms(presentStart - cpuStart)), F(inPresent), F(cpu * 0.6), F(gpu), F(gpu), F(0),
                "NA", "NA", "NA", "NA" };
            csv.WriteLine(string.Join(",", row));
        }
    }

    static double Ms(long ticks) { return ticks / 10000.0; }
    static string F(double v) { return v.ToString("0.0000", Inv); }
}
