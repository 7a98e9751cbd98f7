namespace GalriTix.Core
{
    /// <summary>One pass of a session: the settings to apply and how to run it.</summary>
    public class BenchJob
    {
        public BenchConfig Config { get; set; }
        public RunOptions Options { get; set; }
        public int Rep { get; set; }
        public int RepTotal { get; set; }

        /// <summary>The label typed for the run, else the description of the job's own settings.</summary>
        public string Label => !string.IsNullOrWhiteSpace(Options?.Label) ? Options.Label.Trim() : Config?.Describe() ?? "";
    }

    /// <summary>The run options of the Benchmark page.</summary>
    public class RunOptions
    {
        public RouteKind Route { get; set; } = RouteKind.Manual;
        public string RouteFile { get; set; } = "";
        public int DurationSeconds { get; set; } = 60;
        public StartTrigger Trigger { get; set; } = StartTrigger.Hotkey;
        public int Repetitions { get; set; } = 3;
        public string Label { get; set; } = "";
        public string Notes { get; set; } = "";
        public bool WarmupPass { get; set; }

        public RunOptions Clone() => (RunOptions)MemberwiseClone();
    }

    /// <summary>One value written to the game's ini, checked after the game exits.</summary>
    public class Expectation
    {
        public string Section { get; set; } = "";
        public string Key { get; set; } = "";
        public string Value { get; set; } = "";
        /// <summary>The game's own menu owns the value: what it kept is what the run ran.</summary>
        public bool Menu { get; set; }
        /// <summary>A derived value the game may adjust; a change is reported as information.</summary>
        public bool Info { get; set; }
    }

    /// <summary>What the in-game overlay shows.</summary>
    public class OverlayState
    {
        public OverlayMode Mode { get; set; }
        public string Title { get; set; } = "";
        public string Detail { get; set; } = "";
        public nint GameWindow { get; set; }
        public LiveFeed? Feed { get; set; }
        /// <summary>Capture length in seconds.</summary>
        public double Duration { get; set; }
        public long CaptureStartQpc { get; set; }
    }
}
