using System;
using System.Linq;

namespace GalriTix.Core
{
    /// <summary>One low-rate telemetry snapshot.</summary>
    public class TelemetrySample
    {
        public double T { get; set; }            // seconds from session start
        public double GpuUtil { get; set; } = double.NaN;        // %
        public double GpuTempC { get; set; } = double.NaN;       // °C
        public double GpuPowerW { get; set; } = double.NaN;      // W
        public double GpuClockMHz { get; set; } = double.NaN;    // MHz
        public double VramUsedMB { get; set; } = double.NaN;     // MB
        public double CpuUtil { get; set; } = double.NaN;        // % (Windows processor time, like Task Manager)
        public double RamUsedGB { get; set; } = double.NaN;      // GB (physical RAM anywhere, like Task Manager)
        /// <summary>
        /// Negative values while charging pull BatteryAvgW down, and a run that mostly charges
        /// averages below zero.
        /// </summary>
        public double BatteryW { get; set; } = double.NaN;       // W drain on battery; negative while charging
    }

    /// <summary>Averages / peaks over one run, saved in the run's summary.json; average power gives
    /// fps per watt alongside the frame rate.</summary>
    public class TelemetrySummary
    {
        public double GpuUtilAvg { get; set; } = double.NaN;   // % — the whole GPU via NVML, else the game's 3D engines
        public double GpuTempAvg { get; set; } = double.NaN;   // °C
        public double GpuTempMax { get; set; } = double.NaN;   // °C
        public double GpuPowerAvg { get; set; } = double.NaN;  // W
        public double GpuPowerMax { get; set; } = double.NaN;  // W
        public double GpuClockAvg { get; set; } = double.NaN;  // MHz
        public double VramMaxMB { get; set; } = double.NaN;    // MB
        public double CpuUtilAvg { get; set; } = double.NaN;   // % (Windows processor time, like Task Manager)
        public double RamMaxGB { get; set; } = double.NaN;     // GB (physical RAM anywhere, like Task Manager)
        public double BatteryAvgW { get; set; } = double.NaN;  // W drain on battery
        public string Source { get; set; } = "";
        public string GpuUtilSource { get; set; } = "";   // what GpuUtilAvg actually measures

        /// <summary>
        /// s must not be null, since Select on null throws. An empty list gives a summary whose
        /// numbers are all NaN.
        /// </summary>
        public static TelemetrySummary From(System.Collections.Generic.List<TelemetrySample> s, string source)
        {
            return new TelemetrySummary
            {
                GpuUtilAvg = Avg(s, x => x.GpuUtil),
                GpuTempAvg = Avg(s, x => x.GpuTempC),
                GpuTempMax = Max(s, x => x.GpuTempC),
                GpuPowerAvg = Avg(s, x => x.GpuPowerW),
                GpuPowerMax = Max(s, x => x.GpuPowerW),
                GpuClockAvg = Avg(s, x => x.GpuClockMHz),
                VramMaxMB = Max(s, x => x.VramUsedMB),
                CpuUtilAvg = Avg(s, x => x.CpuUtil),
                RamMaxGB = Max(s, x => x.RamUsedGB),
                BatteryAvgW = Avg(s, x => x.BatteryW),
                Source = source,
                GpuUtilSource = (source ?? "").Contains("NVML") ? "whole GPU (NVML)" : "game 3D engine (Windows counters)"
            };
        }
        /// <summary>
        /// NaN samples, taken when a metric was unavailable at that tick, are skipped. An empty or
        /// all-NaN series gives NaN instead of 0, so missing data is never reported as zero. For
        /// example, 50, NaN and 70 average to 60.
        /// </summary>
        static double Avg(System.Collections.Generic.List<TelemetrySample> s, Func<TelemetrySample, double> f)
        {
            var v = s.Select(f).Where(x => !double.IsNaN(x)).ToArray();
            return v.Length == 0 ? double.NaN : v.Average();
        }
        static double Max(System.Collections.Generic.List<TelemetrySample> s, Func<TelemetrySample, double> f)
        {
            var v = s.Select(f).Where(x => !double.IsNaN(x)).ToArray();
            return v.Length == 0 ? double.NaN : v.Max();
        }
    }
}
