using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace GalriTix.Core
{
    /// <summary>One run, saved as summary.json in its folder. The heavy series live in
    /// series.json (RunSeries) and are filled in by ResultStore.LoadSeries.</summary>
    public class RunResult
    {
        public string Id { get; set; } = "";
        /// <summary>The run's folder; set by ResultStore.LoadAll, not stored.</summary>
        [ScriptIgnore]
        public string Folder { get; set; } = "";
        public string Label { get; set; } = "";
        public string Notes { get; set; } = "";
        public DateTime Started { get; set; }
        public string Route { get; set; } = "";
        public string RouteId { get; set; } = "";
        public int Repetition { get; set; }
        public int RepetitionsTotal { get; set; }
        /// <summary>The settings the game actually ran.</summary>
        public BenchConfig Settings { get; set; }
        /// <summary>The settings the run's label was made from.</summary>
        public BenchConfig LabelConfig { get; set; }
        public string SettingsSummary { get; set; } = "";
        public Dictionary<string, string> SettingsTable { get; set; } = new Dictionary<string, string>();
        public string SettingsVerification { get; set; } = "";
        public List<string> SettingsMismatches { get; set; } = new List<string>();
        public SystemInfo System { get; set; }
        public FrameStats Stats { get; set; }
        public TelemetrySummary Telemetry { get; set; }
        [ScriptIgnore]
        public List<TelemetrySample> TelemetrySamples { get; set; } = new List<TelemetrySample>();
        [ScriptIgnore]
        public List<double> FrameTimes { get; set; } = new List<double>();
        [ScriptIgnore]
        public List<double> FpsSeries { get; set; } = new List<double>();
        public List<string> CaptureWarnings { get; set; } = new List<string>();
        /// <summary>Empty for a run that completed.</summary>
        public string Error { get; set; } = "";
        public string GameBuild { get; set; } = "";
        public string ToolVersion { get; set; } = "";
        public bool Warmup { get; set; }
        public bool AfterWarmup { get; set; }
        public bool LiveOverlayDuringCapture { get; set; }
        public bool ObsRecordingDuringCapture { get; set; }
        public string ObsNote { get; set; } = "";
        public string ObsClipPath { get; set; } = "";
        /// <summary>Seconds into the OBS clip where the capture starts; -1 when none.</summary>
        public double ObsClipOffsetSec { get; set; } = -1;
        /// <summary>override.json, applied on load; not stored in summary.json.</summary>
        [ScriptIgnore]
        public RunOverride Override { get; set; }
        /// <summary>True once the series are in memory (or known to be absent).</summary>
        [ScriptIgnore]
        public bool SeriesLoaded { get; set; }

        [ScriptIgnore]
        public string DisplayName => !string.IsNullOrWhiteSpace(Label) ? Label : SettingsSummary;
    }

    /// <summary>series.json: the per-frame and per-sample series of a run.</summary>
    public class RunSeries
    {
        public List<double> FrameTimes { get; set; } = new List<double>();
        public List<double> FpsSeries { get; set; } = new List<double>();
        public List<TelemetrySample> TelemetrySamples { get; set; } = new List<TelemetrySample>();
    }

    /// <summary>override.json: display-only corrections to a run (Results → Rename).</summary>
    public class RunOverride
    {
        public string Device { get; set; } = "";
        public string Label { get; set; } = "";
        public string Display { get; set; } = "";
        public string SettingsCheck { get; set; } = "";
        public string Note { get; set; } = "";
        /// <summary>Confirmed ray tracing level; negative = not set.</summary>
        public int RayTracing { get; set; } = -1;
        /// <summary>The run's stats are on the displayed-frame basis (frame generation).</summary>
        public bool DisplayedBasis { get; set; }
    }
}
