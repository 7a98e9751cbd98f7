namespace GalriTix.Core;

// ---------------------------------------------------------------------------
// Shared value types.
// ---------------------------------------------------------------------------

public static class AppInfo
{
    /// <summary>
    /// The application version as a compile-time constant.
    /// </summary>
    public const string Version = "1.4.1";
}

public enum RouteKind {Manual, RecordedRoute, CameraPan, WalkAndPan}

public enum StartTrigger {Hotkey, BootSequence}

public enum OverlayMode {Hidden, Status, Live, Result}

/// <summary>Phases of a benchmark run.</summary>
public enum RunPhase
{
    Idle, Preparing, Launching, WaitingForGame, WaitingForHotkey, Booting, LeadIn,
    Capturing, Analyzing, Closing, Done, Failed, Aborted
}

public enum LaunchMethod {Steam, DirectExe}

/// <summary>Close policy for the test copy.</summary>
public enum CloseMode {Graceful, Force, LeaveRunning}

/// <summary>Start-chord progress as seen by the global hotkey waiter.</summary>
public enum ChordEvent {None = 0, Armed = 1, Start = 2, Abort = 3}
