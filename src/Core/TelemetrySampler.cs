/*
 * Samples GPU, CPU, RAM and battery-discharge readings about once a second on a background thread
 * between Start and Stop. Loop probes its sources once at thread start: NVML through Nvml when it
 * initialises, otherwise per-process GPU Engine counters, plus a CPU counter and WMI battery
 * status through Battery. Samples accumulate in a locked list that Stop copies out after
 * signalling the thread and waiting up to three seconds. Nvml keeps the chosen device in static
 * state, so Init must succeed before Read returns numbers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace GalriTix.Core;

/// <summary>
/// Background telemetry sampler, one sample per second. Every source is nullable: a machine without NVIDIA,
/// without ACPI batteries, or with locked-down performance counters must still produce a complete
/// run without a single thrown exception.
/// </summary>
public sealed class TelemetrySampler : IDisposable
{
    /// <summary>
    /// Shared by the sampling thread and Stop; every access takes its lock.
    /// </summary>
    private readonly List<TelemetrySample> _samples = new();
    private Thread? _thread;
    /// <summary>
    /// Volatile so the sampling thread sees Stop or Dispose set the flag.
    /// </summary>
    private volatile bool _stop;
    private readonly int _pid;
    private long _t0;

    // --- rolling state
    private PerformanceCounter? _cpu;
    /// <summary>
    /// GPU Engine counters for the process, keyed by instance name; disposed when the loop ends.
    /// </summary>
    private readonly Dictionary<string, PerformanceCounter> _gpuEng = new();
    private DateTime _lastEngRefresh = DateTime.MinValue;
    private DateTime _lastBattery = DateTime.MinValue;
    private double _lastBatteryW = double.NaN;

    /// <summary>
    /// Plus-joined sources found, e.g. NVML+PDH+Battery; empty before probing or when none respond.
    /// </summary>
    public string Source {get; private set;} = "";

    public TelemetrySampler(int pid) {_pid = pid;}

    public void Start()
    {
        _t0 = Qpc.Now;
        // A background thread does not keep the process alive, and below-normal priority lets it
        // yield to foreground work.
        _thread = new Thread(Loop) {IsBackground = true, Name = "Telemetry", Priority = ThreadPriority.BelowNormal};
        _thread.Start();
    }

    public List<TelemetrySample> Stop()
    {
        _stop = true;
        // Bounded wait; the loop normally notices the flag within about 100 ms.
        _thread?.Join(3000);
        // A copy, so the caller's list is independent of later additions.
        lock (_samples) return new List<TelemetrySample>(_samples);
    }

    private void Loop()
    {
        // NVML is opened on the sampling thread and shut down there when the loop exits.
        bool nvml = Nvml.Init();
        var sources = new List<string>();
        if (nvml) sources.Add("NVML");

        try
        {
            _cpu = TryCounter("Processor Information", "% Processor Utility", "_Total")
                ?? TryCounter("Processor", "% Processor Time", "_Total");
            // Rate counters return 0 on their first NextValue, so this priming read makes the
            // first sample meaningful.
            _cpu?.NextValue();
            if (_cpu != null) sources.Add("PDH");
        }
        catch {}

        bool batteryPresent = Battery.Present();
        if (batteryPresent) sources.Add("Battery");
        Source = string.Join("+", sources);

        while (!_stop)
        {
            // T is in seconds: 2500 ms since Start becomes 2.5.
            var s = new TelemetrySample {T = Qpc.ToMs(Qpc.Now - _t0)/1000.0};
            try
            {
                if (nvml)
                {
                    var (util, temp, pow, clk, vram) = Nvml.Read();
                    s.GpuUtil = util; s.GpuTempC = temp; s.GpuPowerW = pow; s.GpuClockMHz = clk; s.VramUsedMB = vram;
                }
                else
                {
                    // Without NVML only utilisation is available, from the per-process GPU Engine
                    // counters.
                    s.GpuUtil = GpuEngineUtil();
                }
            }
            catch {}
            // The utility counter can report above 100, so it is clamped.
            try {if (_cpu != null) s.CpuUtil = Math.Min(100f, _cpu.NextValue());} catch {}
            try {s.RamUsedGB = SystemInfo.UsedRamGB();} catch {}
            try
            {
                // Cache the battery reading for 5 s: a WMI BatteryStatus query on every tick is too costly.
                if (batteryPresent && !Battery.OnAc() && (DateTime.UtcNow - _lastBattery).TotalSeconds >= 5)
                {
                    _lastBatteryW = Battery.DischargeWatts();
                    _lastBattery = DateTime.UtcNow;
                }
                // Between refreshes the cached watts are reused, and a NaN refresh is cached for 5
                // s too; on AC nothing is stored.
                if (batteryPresent && !Battery.OnAc()) s.BatteryW = _lastBatteryW;
            }
            catch {}

            lock (_samples) _samples.Add(s);

            // One second per sample, checking the stop flag every 100 ms.
            for (int i = 0; i < 10 && !_stop; i++) Thread.Sleep(100);
        }

        // Counters created during the run are disposed here, on the thread that made them.
        if (nvml) Nvml.Shutdown();
        foreach (var c in _gpuEng.Values) c.Dispose();
        _cpu?.Dispose();
    }

    /// <summary>
    /// Returns null on a missing category or a throw, letting the caller chain fallbacks with ??.
    /// </summary>
    private static PerformanceCounter? TryCounter(string cat, string counter, string inst)
    {
        try
        {
            if (PerformanceCounterCategory.Exists(cat))
                return new PerformanceCounter(cat, counter, inst, readOnly: true);
        }
        catch {}
        return null;
    }

    /// <summary>Sum of "GPU Engine" 3D-engine utilisation for the game's PID.</summary>
    private double GpuEngineUtil()
    {
        if (_pid <= 0) return double.NaN;
        // Instance names are re-enumerated at most every 5 s to pick up engines the process opens
        // later.
        if ((DateTime.Now - _lastEngRefresh).TotalSeconds > 5)
        {
            _lastEngRefresh = DateTime.Now;
            try
            {
                var cat = new PerformanceCounterCategory("GPU Engine");
                // Only instances with this process's pid_ prefix and the 3D engine suffix are
                // matched.
                string pidTag = "pid_" + _pid + "_";
                foreach (var inst in cat.GetInstanceNames())
                {
                    if (inst.StartsWith(pidTag) && inst.EndsWith("engtype_3D") && !_gpuEng.ContainsKey(inst))
                    {
                        var pc = new PerformanceCounter("GPU Engine", "Utilization Percentage", inst, readOnly: true);
                        // A first read returns 0, so the counter is primed here and skipped for
                        // the rest of this tick.
                        pc.NextValue();
                        _gpuEng[inst] = pc;
                        _primedThisTick.Add(inst);
                    }
                }
            }
            catch {}
        }
        if (_gpuEng.Count == 0) return double.NaN;

        double sum = 0;
        int ok = 0;
        // Summing the 3D-engine instances can overcount, so the total is clamped to 100.
        foreach (var kv in _gpuEng.ToList())
        {
            if (_primedThisTick.Contains(kv.Key)) continue; // read eagerly at discovery
            try {sum += kv.Value.NextValue(); ok++;}
            catch {kv.Value.Dispose(); _gpuEng.Remove(kv.Key);}
        }
        _primedThisTick.Clear();
        // NaN when no counter was read this tick, including a tick where all were just discovered;
        // readings 60 and 55 give 100, not 115.
        return ok > 0 ? Math.Min(100, sum) : double.NaN;
    }

    // Instances already primed at discovery; they are not read again on the same tick.
    private readonly HashSet<string> _primedThisTick = new();

    /// <summary>
    /// Only signals the loop; unlike Stop it neither waits nor returns samples.
    /// </summary>
    public void Dispose() {_stop = true;}
}

/// <summary>
/// NVIDIA NVML, called through direct P/Invoke of nvml.dll.
/// </summary>
public static class Nvml
{
    [DllImport("nvml.dll", EntryPoint = "nvmlInit_v2")] private static extern int nvmlInit();
    [DllImport("nvml.dll", EntryPoint = "nvmlShutdown")] private static extern int nvmlShutdown();
    [DllImport("nvml.dll", EntryPoint = "nvmlDeviceGetHandleByIndex_v2")]
    private static extern int nvmlDeviceGetHandleByIndex(uint index, out IntPtr device);
    [DllImport("nvml.dll", EntryPoint = "nvmlDeviceGetCount_v2")]
    private static extern int nvmlDeviceGetCount(out uint count);
    [DllImport("nvml.dll", EntryPoint = "nvmlDeviceGetUtilizationRates")]
    private static extern int nvmlDeviceGetUtilizationRates(IntPtr device, out Utilization u);
    [DllImport("nvml.dll", EntryPoint = "nvmlDeviceGetTemperature")]
    private static extern int nvmlDeviceGetTemperature(IntPtr device, int sensor, out uint temp);
    [DllImport("nvml.dll", EntryPoint = "nvmlDeviceGetPowerUsage")]
    private static extern int nvmlDeviceGetPowerUsage(IntPtr device, out uint milliwatts);
    [DllImport("nvml.dll", EntryPoint = "nvmlDeviceGetClockInfo")]
    private static extern int nvmlDeviceGetClockInfo(IntPtr device, int clockType, out uint mhz);
    [DllImport("nvml.dll", EntryPoint = "nvmlDeviceGetMemoryInfo")]
    private static extern int nvmlDeviceGetMemoryInfo(IntPtr device, out Memory m);
    [DllImport("nvml.dll", EntryPoint = "nvmlSystemGetDriverVersion", CharSet = CharSet.Ansi)]
    private static extern int nvmlSystemGetDriverVersion(StringBuilder version, uint length);
    [DllImport("nvml.dll", EntryPoint = "nvmlDeviceGetName", CharSet = CharSet.Ansi)]
    private static extern int nvmlDeviceGetName(IntPtr device, StringBuilder name, uint length);

    private struct Memory {public ulong total, free, used;}
    private struct Utilization {public uint gpu, memory;}

    /// <summary>
    /// Handle of the device chosen by Init, used by every Read.
    /// </summary>
    private static IntPtr _dev;
    private static bool _ok;

    /// <summary>Picks the device with the most VRAM (the discrete adapter on hybrid laptops).</summary>
    public static bool Init()
    {
        try
        {
            if (nvmlInit() != 0) return false;
            uint count;
            // A false return releases the init taken above, since the caller shuts NVML down only after true.
            if (nvmlDeviceGetCount(out count) != 0 || count == 0) { nvmlShutdown(); return false; }
            ulong best = 0;
            _dev = IntPtr.Zero;
            for (uint i = 0; i < count; i++)
            {
                IntPtr d; Memory mem;
                // Devices whose handle or memory query fails are skipped; with 4 GB and 8 GB cards
                // the 8 GB one wins, and ties go to the later index.
                if (nvmlDeviceGetHandleByIndex(i, out d) == 0 && nvmlDeviceGetMemoryInfo(d, out mem) == 0 && mem.total >= best)
                {
                    best = mem.total; _dev = d;
                }
            }
            _ok = _dev != IntPtr.Zero;
            if (!_ok) nvmlShutdown();
            return _ok;
        }
        catch {return false;}
    }

    /// <summary>
    /// _ok is cleared even if the native call throws, so Read returns NaN afterwards.
    /// </summary>
    public static void Shutdown() {try {nvmlShutdown();} catch {} _ok = false;}

    public static (double util, double temp, double watts, double clock, double vram) Read()
    {
        double u = double.NaN, t = double.NaN, w = double.NaN, c = double.NaN, v = double.NaN;
        // Without an open session every value is NaN; otherwise each query fills only its own
        // value on success.
        if (!_ok) return (u, t, w, c, v);
        Utilization ut;
        if (nvmlDeviceGetUtilizationRates(_dev, out ut) == 0) u = ut.gpu;
        uint temp;
        if (nvmlDeviceGetTemperature(_dev, 0 /*NVML_TEMPERATURE_GPU*/, out temp) == 0) t = temp;
        uint mw;
        // Milliwatts to watts: 85000 becomes 85.
        if (nvmlDeviceGetPowerUsage(_dev, out mw) == 0) w = mw / 1000.0;
        uint mhz;
        if (nvmlDeviceGetClockInfo(_dev, 0 /*NVML_CLOCK_GRAPHICS*/, out mhz) == 0) c = mhz;
        Memory m;
        // Bytes to MiB: 2147483648 becomes 2048.
        if (nvmlDeviceGetMemoryInfo(_dev, out m) == 0) v = m.used / 1048576.0;
        return (u, t, w, c, v);
    }

    /// <summary>Driver version string for provenance, or null without NVIDIA.</summary>
    public static string? DriverVersion()
    {
        try
        {
            // Opens its own short session, so it does not depend on Init.
            if (nvmlInit() != 0) return null;
            var sb = new StringBuilder(96);
            string? v = nvmlSystemGetDriverVersion(sb, 96) == 0 ? sb.ToString() : null;
            nvmlShutdown();
            return v;
        }
        catch {return null;}
    }
}

/// <summary>Battery discharge telemetry. Absent on desktops: every call degrades to false or NaN.</summary>
public static class Battery
{
    public static bool Present()
    {
        try
        {
            using var s = new ManagementObjectSearcher(@"root\WMI", "SELECT * FROM BatteryStatus");
            // True when WMI lists at least one BatteryStatus instance; a failed query counts as no
            // battery.
            return s.Get().Count > 0;
        }
        catch {return false;}
    }

    /// <summary>Discharge power in watts, or NaN on AC / no data. DischargeRate is mW.</summary>
    public static double DischargeWatts()
    {
        try
        {
            using var s = new ManagementObjectSearcher(@"root\WMI", "SELECT DischargeRate, PowerOnline FROM BatteryStatus");
            double sum = 0;
            bool any = false;
            foreach (ManagementObject mo in s.Get())
            {
                // Any battery reporting external power makes the whole reading NaN.
                if (mo["PowerOnline"] is bool online && online) return double.NaN;
                // Rates from several batteries are summed in watts: 12000 and 8000 mW give 20.
                if (mo["DischargeRate"] != null) {sum += Convert.ToDouble(mo["DischargeRate"]) / 1000.0; any = true;}
            }
            return any ? sum : double.NaN;
        }
        catch {return double.NaN;}
    }

    public static bool OnAc()
    {
        // Only a confirmed Offline status counts as battery power; an unknown status or a failed
        // query is treated as AC, which suppresses discharge sampling.
        try {return SystemInformation.PowerStatus.PowerLineStatus != PowerLineStatus.Offline;} catch {return true;}
    }
}
