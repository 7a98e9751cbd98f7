/*
 * Runs benchmark sessions on a background thread. It checks prerequisites and backs up the game's
 * settings file, plus its saves when the start-position lock is on. Then, for each job, it writes
 * the job's settings, launches or reuses the game, waits for a hotkey or runs a boot script, and
 * captures and analyses frames with PresentMon. UI updates flow through the Status, Overlay,
 * RunCompleted and SessionFinished events, all raised from worker threads. When a game instance
 * exits, FinishInstance reads the settings back to verify that instance's runs, and LabelFromGame
 * reconciles the menu-owned keys. Backups are restored at the end, or by a waiter thread once a
 * game left running is quit.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace GalriTix.Core
{
    /// <summary>
    /// Snapshot of the runner's state handed to Status listeners. Report builds a new instance for
    /// each update and carries Job and JobCount over from the previous one.
    /// </summary>
    public class RunnerStatus
    {
        public RunPhase Phase { get; set; }
        public string Title { get; set; } = "";
        public string Detail { get; set; } = "";
        /// <summary>
        /// Job is the 1-based index of the current job and JobCount is the session's total. Session
        /// sets both, and Report copies them forward.
        /// </summary>
        public int Job { get; set; }
        public int JobCount { get; set; }
        /// <summary>0..1 while capturing, else -1 (indeterminate).</summary>
        public double Progress { get; set; } = -1;
    }
    
    /// <summary>Drives one benchmark: apply settings → launch → boot → capture with PresentMon → close.</summary>
    public class BenchmarkRunner
    {
        /// <summary>
        /// Set by Abort and cleared by StartSession. It is volatile because the session, progress
        /// and waiter threads poll it while other threads set it.
        /// </summary>
        private volatile bool _abort;
        /// <summary>
        /// The session worker; Busy counts the runner as busy while this thread is alive.
        /// </summary>
        private Thread? _thread;
        /// <summary>
        /// The game process being benchmarked. GameAlive and RunOne may replace it when a different
        /// game process ID is found, and Session sets it to null after each close.
        /// </summary>
        private Process? _game;
        /// <summary>
        /// Settings read back from the ini after the last write, with the job's keep values
        /// resolved. EffectiveFor uses it while its signature still matches the job.
        /// </summary>
        private BenchConfig? _effective;
        /// <summary>
        /// Waits for a game left running to exit, then verifies and restores; while alive it keeps
        /// Busy true after the session thread has ended.
        /// </summary>
        private Thread? _waiter;
        /// <summary>
        /// True while a capture window is open. The progress thread loops on it, and RunOne clears
        /// it on every exit path.
        /// </summary>
        private volatile bool _capturing;
        /// <summary>
        /// Released by SignalStart or Abort to end the hotkey wait in RunOne. RunOne resets it
        /// before each wait, so an earlier press can't start a later run.
        /// </summary>
        private readonly ManualResetEventSlim _startSignal = new ManualResetEventSlim(false);
        /// <summary>
        /// Telemetry source name of the last stopped sampler, passed to TelemetrySummary with the
        /// samples.
        /// </summary>
        private string _lastTeleSource = "";
        /// <summary>
        /// Write time of the settings file right after the runner saved it. FinishInstance accepts
        /// a write more than 500 ms later as the game's own rewrite on exit.
        /// </summary>
        private DateTime _iniWrittenUtc = DateTime.MinValue;
        /// <summary>
        /// Build string of the game executable, read once per session and stamped on every result.
        /// </summary>
        private string _gameBuild = "";
        /// <summary>
        /// Current status. Report replaces it rather than mutating it, except for Job and JobCount,
        /// which Session sets directly.
        /// </summary>
        private RunnerStatus _st = new RunnerStatus();

        /// <summary>
        /// Raised on every Report call from whichever thread reported, including the capture
        /// progress thread; exceptions from handlers are swallowed.
        /// </summary>
        public event Action<RunnerStatus>? Status;
        /// <summary>
        /// Also raised again for a run whenever its verdict, label or warnings change, so listeners
        /// should treat each call as an update of that run, not as a new run.
        /// </summary>
        public event Action<RunResult>? RunCompleted;                 // per run, on the worker thread
        public event Action<List<RunResult>, string>? SessionFinished; // on the worker thread
        /// <summary>
        /// Raised through Ov to show, update or hide the in-game overlay.
        /// </summary>
        public event Action<OverlayState>? Overlay;
        /// <summary>
        /// Builds one OverlayState per call; q0 is the QPC timestamp of the capture start, which
        /// the live overlay uses together with duration. Listener exceptions are swallowed so an
        /// overlay failure never stops a run.
        /// </summary>
        void Ov(OverlayMode mode, string title = "", string detail = "", nint hwnd = 0, LiveFeed? feed = null, double duration = 0, long q0 = 0)
        {
            try
            {
                Overlay?.Invoke(new OverlayState
                {
                    Mode = mode,
                    Title = title,
                    Detail = detail,
                    GameWindow = hwnd,
                    Feed = feed,
                    Duration = duration,
                    CaptureStartQpc = q0,
                });
            }
            catch { }
        }

        /// <summary>
        /// The || joins two &amp;&amp; pairs, so the runner is busy while either the session thread
        /// or the restore waiter is alive. A finished session whose waiter is still watching the
        /// game therefore makes StartSession refuse to start.
        /// </summary>
        public bool Busy => _thread != null && _thread.IsAlive || _waiter != null && _waiter.IsAlive;
        /// <summary>True while a finished session is waiting for its game to be closed so the settings can be restored.</summary>
        public bool WaitingToRestore => _waiter != null && _waiter.IsAlive && (_thread == null || !_thread.IsAlive);
        /// <summary>
        /// Last phase passed to Report; Session also sets it directly to Idle when it returns.
        /// </summary>
        public RunPhase Phase { get; private set; } = RunPhase.Idle;

        /// <summary>Called from the hotkey/controller thread (or the UI).</summary>
        public void SignalStart()
        {
            // Presses outside the hotkey wait are dropped, so a stray press during lead-in or
            // capture has no effect.
            if (Phase == RunPhase.WaitingForHotkey) _startSignal.Set();
        }

        public void Abort()
        {
            // Setting the signal as well lets a pending hotkey wait return at once instead of at
            // its next 250 ms poll.
            _abort = true;
            _startSignal.Set();
        }

        public void StartSession(List<BenchJob> jobs, AppConfig cfg)
        {
            // Only one session or restore waiter may run at a time.
            if (Busy) throw new InvalidOperationException("A benchmark is already running.");
            // Clears any abort left over from the previous session before the new thread starts.
            _abort = false;
            _thread = new Thread(() => Session(jobs, cfg)) { IsBackground = true, Name = "BenchmarkSession" };
            // The apartment state has to be set before Start; the session thread runs as a
            // single-threaded apartment.
            _thread.SetApartmentState(ApartmentState.STA);
            _thread.Start();
        }

        /// <summary>
        /// Updates Phase and publishes a new RunnerStatus. Progress stays -1 except during capture,
        /// where the progress thread passes elapsed/duration.
        /// </summary>
        void Report(RunPhase phase, string title, string detail = "", double progress = -1)
        {
            Phase = phase;
            // A fresh object per call means a listener that kept an older status still sees its
            // old values.
            _st = new RunnerStatus { Phase = phase, Title = title, Detail = detail, Job = _st.Job, JobCount = _st.JobCount, Progress = progress };
            try
            {
                Status?.Invoke(_st);
            }
            catch { }
        }
        /// <summary>
        /// Each tuple is a frequency in hertz and a duration in milliseconds for Console.Beep. The
        /// tones play in order on a thread-pool thread, so the caller is not held up for their
        /// length. Nothing plays when BeepCues is off.
        /// </summary>
        static void Beep(AppConfig cfg, params (int f, int d)[] tones)
        {
            if (!cfg.BeepCues) return;
            ThreadPool.QueueUserWorkItem(_ =>
            {
                foreach (var (f, d) in tones)
                {
                    // A tone that throws is skipped, and the remaining tones still play.
                    try { Console.Beep(f, d); } catch { }
                }
            });
        }
        /// <summary>
        /// Passed as the cancellation callback to BootScript.Run and
        /// PresentMonRunner.WaitForFrames.
        /// </summary>
        bool Cancelled() => _abort;

        // ---------------------------------------------------------------------

        void Session(List<BenchJob> jobs, AppConfig cfg)
        {
            // Every job's result, successful or failed, in job order; used for the final message,
            // the trend check and SessionFinished.
            var completed = new List<RunResult>();
            var warmups = new List<string>();   // one entry per warm-up pass
            // Runs still waiting for FinishInstance, which verifies them and then clears this list
            // when their game instance ends.
            var attempted = new List<RunResult>(); // runs of the current game instance (for post-run verification)
            // Keys and values written for the current instance. It stays null until settings are
            // first applied, and FinishInstance then reports Not checked.
            List<Expectation>? expectedInstance = null;
            string? iniBackup = null, saveBackup = null;
            // Signature of the config the live game was launched with. It is reset to null once
            // that game is closed, so no later job can reuse it.
            string? lastLaunchedSig = null;
            // Counts failures back to back: a failed job adds one and a successful one resets it
            // to zero. Two in a row end the session.
            int consecutiveFailures = 0;
            _st.JobCount = jobs.Count;

            // Assigned on every path out of the try below and passed to SessionFinished.
            string message;
            try
            {
                Report(RunPhase.Preparing, "Preparing", "Checking tools and paths");
                // Each missing prerequisite throws, which goes straight to the Failed report below
                // before any backup or settings file is touched.
                if (!PresentMonRunner.Available(cfg.PresentMonPath))
                    throw new Exception("PresentMon.exe not found at " + cfg.PresentMonPath);
                if (!File.Exists(cfg.SettingsIni))
                    throw new Exception("Game settings file not found: " + cfg.SettingsIni + "\nLaunch the game once so it creates it.");
                if (cfg.Launch == LaunchMethod.DirectExe && !File.Exists(cfg.GameExe))
                    throw new Exception("Game exe not found: " + cfg.GameExe);
                if (cfg.UseSaveAnchor && !Backups.AnchorExists)
                    throw new Exception("Start-position lock is on, but no start position has been captured yet (Setup → Start position).");

                // Settings can't be applied while the game runs, because it rewrites its settings
                // file on exit. WaitNoGame honours an abort only for waits over 100 s, so this 300
                // s wait can be aborted.
                if (GameLocator.IsRunning())
                {
                    Report(RunPhase.Preparing, "Close Phantom Blade Zero", "The game is running. Quit it (or press 'Close game') so settings can be applied. Waiting…");
                    if (!WaitNoGame(300)) throw new Exception(_abort ? "Aborted." : "The game is still running.");
                }

                // ----- A close that never finished last time leaves your real settings in the backup; take it instead.
                var pending = Backups.ReadPending();
                // The pending record is used only when its backup file still exists and it was
                // made for the same settings path, compared case-insensitively; otherwise a fresh
                // backup is taken.
                if (pending != null && File.Exists(pending.IniBackup) &&
                    string.Equals(pending.SettingsIni, cfg.SettingsIni, StringComparison.OrdinalIgnoreCase))
                {
                    iniBackup = pending.IniBackup;
                    // The old save backup is reused only if its folder still exists; otherwise,
                    // with the lock on, a new one is taken below.
                    if (!string.IsNullOrEmpty(pending.SaveBackup) && Directory.Exists(pending.SaveBackup))
                        saveBackup = pending.SaveBackup;
                    Log.Warn("The previous session didn't restore your settings — using its backup from " + pending.Created + " as your real settings.");
                }
                else
                {
                    iniBackup = Backups.BackupIni(cfg.SettingsIni, "before_session");
                    Log.Info("Backed up game settings to " + Path.GetFileName(iniBackup));
                }
                // Saves are backed up only when the start-position lock is on, since only then
                // does ApplyAnchor overwrite them.
                if (cfg.UseSaveAnchor && saveBackup == null) saveBackup = Backups.BackupSaves(cfg.SaveGamesDir);
                // Record the backup BEFORE the game is launched, so if ZALRELIA Bench is killed while the game is running
                // the next start restores YOUR settings rather than overwriting the backup with the staged ones.
                Backups.WritePending(new PendingRestore
                {
                    IniBackup = iniBackup, SettingsIni = cfg.SettingsIni,
                    SaveBackup = saveBackup ?? "", SaveDir = cfg.SaveGamesDir ?? "",
                    Created = DateTime.Now.ToString("yyyy-MM-dd HH:mm", Fmt.Inv),
                });

                SystemInfo sys;
                // If collecting system info fails, the session still runs and results carry only
                // the machine name.
                try { sys = SystemInfo.Collect(); }
                catch (Exception ex) { Log.Warn("System info: " + ex.Message); sys = new SystemInfo { Machine = Environment.MachineName }; }
                if (!string.IsNullOrWhiteSpace(cfg.DeviceName)) sys.Model = cfg.DeviceName.Trim();   // "Device name" in Setup overrides the auto-detected model
                // An empty build string means it couldn't be read, and it is then simply not
                // logged.
                _gameBuild = GameLocator.GameBuild(cfg.GameExe);
                if (_gameBuild.Length > 0) Log.Info("Game build: " + _gameBuild);
                if (!string.IsNullOrEmpty(sys.Display)) Log.Info("Display: " + sys.Display);

                // ----------------------------------------------------------

                for (int jobIndex = 0; jobIndex < jobs.Count && !_abort; jobIndex++)
                {
                    // Jobs run in order until the list ends or an abort is seen. Each iteration
                    // either reuses the running game, or closes it, writes the job's settings and
                    // relaunches.
                    var job = jobs[jobIndex];
                    _st.Job = jobIndex + 1;
                    // Jobs with equal signatures ask for the same settings, which is what allows
                    // the running game to be reused.
                    var sig = job.Config.Signature();

                    // GameAlive may swap _game for a newly found game process if the tracked one
                    // has exited.
                    bool alive = _game != null && GameAlive();
                    // Reuse needs a live game launched with the same signature, the hotkey trigger
                    // and no save anchor. Every other job relaunches, so boot-sequence jobs and
                    // anchored jobs always start from a fresh launch.
                    bool canReuse = alive && sig == lastLaunchedSig && job.Options.Trigger == StartTrigger.Hotkey && !cfg.UseSaveAnchor;

                    try
                    {
                        if (!canReuse)
                        {
                            if (alive)
                            {
                                // Force is kept only when the user chose it. Every other close
                                // mode, including leave-running, closes gracefully here so the
                                // game can write its settings for verification.
                                bool graceful = CloseGame(_game!, cfg.CloseAfterRun == CloseMode.Force ? CloseMode.Force : CloseMode.Graceful);
                                // Verification has to happen before the next job's settings
                                // overwrite the file the game just wrote.
                                FinishInstance(cfg, attempted, expectedInstance, graceful);
                                _game = null;
                            }
                            // An instance that closed or crashed by itself is verified before the next one's settings are written.
                            else FinishInstance(cfg, attempted, expectedInstance, gracefulExit:true);
                            // Ninety seconds is below WaitNoGame's 100 s abort threshold, so this
                            // wait runs to completion or timeout even after an abort.
                            if (!WaitNoGame(90)) throw new Exception("The game did not exit.");

                            Report(RunPhase.Preparing, "Applying settings", job.Config.Describe());
                            // The whole file is loaded, changed and saved, so keys the job doesn't
                            // set keep the values the game last wrote.
                            var ini = IniFile.Load(cfg.SettingsIni);
                            // ApplyTo returns what was written; FinishInstance later compares this
                            // with what the game kept.
                            expectedInstance = job.Config.ApplyTo(ini, cfg.WriteScalabilityGroups);
                            ini.Save(cfg.SettingsIni);
                            // Job keep values are resolved against what the saved file now holds.
                            _effective = job.Config.ResolveKeeps(BenchConfig.FromIni(ini));
                            // Taken after Save, so only a later write by the game itself counts as
                            // a rewrite.
                            _iniWrittenUtc = File.GetLastWriteTimeUtc(cfg.SettingsIni);
                            Log.Info("Applied settings: " + job.Config.Describe());

                            if (cfg.UseSaveAnchor)
                            {
                                // The anchor save is applied before each launch, so every launch
                                // starts from the captured position.
                                Backups.ApplyAnchor(cfg.SaveGamesDir);
                                Log.Info("Applied start-position save");
                            }

                            Report(RunPhase.Launching, "Launching Phantom Blade Zero", cfg.Launch == LaunchMethod.Steam ? "via Steam" : cfg.GameExe);
                            // Launch only requests the start; WaitForGame then polls for the
                            // process.
                            Launch(cfg);
                            Report(RunPhase.WaitingForGame, "Waiting for the game to start", "Denuvo and shader checks can take a minute");
                            _game = WaitForGame(cfg.GameStartTimeoutSeconds);
                            // A null from WaitForGame means a timeout or an abort, and the message
                            // tells which one.
                            if (_game == null) throw new Exception(_abort ? "Aborted." : "The game did not start within " + cfg.GameStartTimeoutSeconds + " s.");
                            Log.Info("Game process " + _game.Id + " detected");

                            // Recorded only once the game is found, so a failed launch never marks
                            // a signature as reusable.
                            lastLaunchedSig = sig;

                            // ----- Warm-up pass: loads the level and shaders once; saved separately and not counted.
                            if (job.Options.WarmupPass)
                            {
                                // The warm-up waits for the start hotkey like a counted pass, so
                                // it is skipped under the other trigger.
                                if (job.Options.Trigger != StartTrigger.Hotkey)
                                    Log.Warn("Warm-up pass skipped: it needs the F9 start trigger.");
                                else
                                    try
                                    {
                                        // RunOne saves the warm-up to its own folder, but it is
                                        // kept out of completed and attempted. It therefore never
                                        // enters verification, trend checks or the failure count.
                                        var warm = RunOne(job, cfg, sys, warmup:true);
                                        warmups.Add(Fmt.F1(warm.Stats?.AvgFps ?? double.NaN) + " fps");
                                        Log.Info("Warm-up pass: avg " + Fmt.F1(warm.Stats?.AvgFps ?? double.NaN) + " fps (not counted) — saved in Results\\_warmup");
                                    }
                                    catch (Exception exw) when (!_abort)
                                    {
                                        // A failed warm-up is tolerated while the game is alive:
                                        // only the first line of its message is logged, and the
                                        // counted passes go on.
                                        warmups.Add("didn't complete");
                                        Log.Warn("Warm-up pass didn't complete (" + exw.Message.Split('\n')[0] + ") — going on with the counted passes.");
                                        // If the game has gone, this throw lands in the job's
                                        // catch and counts as this job's failure.
                                        if (!GameAlive()) throw new Exception("The game closed during the warm-up pass.");
                                    }
                            }
                        }

                        // Reached both after a fresh launch and when the running game is reused.
                        var result = RunOne(job, cfg, sys);
                        // Overwrites whatever verdict RunOne left; FinishInstance replaces Pending
                        // once the instance exits.
                        result.SettingsVerification = "Pending";   // verified AFTER the game has saved its settings on exit
                        completed.Add(result);
                        attempted.Add(result);
                        // RunOne reports failures by throwing, so this normally resets the count;
                        // a result that still carried an Error would add one.
                        consecutiveFailures = string.IsNullOrEmpty(result.Error) ? 0 : consecutiveFailures + 1;
                        try { RunCompleted?.Invoke(result); } catch { }
                    }
                    catch (Exception ex)
                    {
                        // An abort leaves the job loop without recording a failed row.
                        if (_abort) break;
                        consecutiveFailures++;
                        Log.Error("Run " + (jobIndex + 1) + " failed: " + ex.Message);
                        // The failed row has no folder or stats. It is reported and kept in
                        // completed but not added to attempted, so FinishInstance never touches
                        // it.
                        var r = new RunResult
                        {
                            Label = job.Label,
                            Started = DateTime.Now,
                            Error = ex.Message,
                            Settings = job.Config,
                            SettingsSummary = job.Config.Describe(),
                            System = sys,
                            ToolVersion = AppInfo.Version,
                        };
                        completed.Add(r);
                        try { RunCompleted?.Invoke(r); } catch { }
                        Beep(cfg, (300, 500));
                        // A failed run closes a still-running game gracefully so its settings can
                        // be verified. It also clears the signature, so the next job relaunches
                        // instead of reusing the game.
                        if (_game != null && !SafeHasExited(_game))
                        {
                            bool graceful = CloseGame(_game, CloseMode.Graceful);
                            FinishInstance(cfg, attempted, expectedInstance, graceful);
                            _game = null;
                            lastLaunchedSig = null;
                        }
                        // Example: jobs 1 and 2 fail, the count reaches 2 and the session stops.
                        // If job 1 fails, job 2 succeeds and job 3 fails, the count is 1 and the
                        // session goes on.
                        if (consecutiveFailures >= 2)
                        {
                            Log.Error("Two runs in a row failed — stopping the session.");
                            break;
                        }
                    }

                    // Close the game between jobs unless the next job reuses this instance.
                    bool nextReuse = jobIndex + 1 < jobs.Count && jobs[jobIndex + 1].Config.Signature() == lastLaunchedSig
                                     && jobs[jobIndex + 1].Options.Trigger == StartTrigger.Hotkey && !cfg.UseSaveAnchor;
                    // Together with nextReuse, which applies canReuse's test to the next job and
                    // the current signature; after a failure closed the game the signature is
                    // null, so reuse is ruled out.
                    bool lastJob = jobIndex + 1 >= jobs.Count;
                    // The game stays open only when the next job can reuse it, or after the last
                    // job when the user chose to leave it running.
                    if (_game != null && !SafeHasExited(_game) && !nextReuse)
                    {
                        if (!lastJob || cfg.CloseAfterRun != CloseMode.LeaveRunning)
                        {
                            Report(RunPhase.Closing, "Closing the game");
                            bool graceful = CloseGame(_game, cfg.CloseAfterRun == CloseMode.Force ? CloseMode.Force : CloseMode.Graceful);
                            FinishInstance(cfg, attempted, expectedInstance, graceful);
                            _game = null;
                            lastLaunchedSig = null;
                        }
                    }
                }

                // Only error-free rows are counted, while the total is the job count. Example: 3
                // jobs with one failure gives "2 of 3 run(s) completed."
                int okCount = completed.Count(r => string.IsNullOrEmpty(r.Error));
                message = _abort ? "Aborted after " + okCount + " completed run(s)." : okCount + " of " + jobs.Count + " run(s) completed.";
                Report(_abort ? RunPhase.Aborted : RunPhase.Done, _abort ? "Aborted" : "Benchmark complete", message);

                // ----------------------------------------------------------

                if (!_abort)
                {
                    Beep(cfg, (880, 120), (1175, 120), (1568, 250));   // done — distinctive up-chirp
                }
            }
            catch (Exception ex)
            {
                // Only failures outside a job's own try reach here, such as a missing
                // prerequisite, a game that won't close at the start, or a backup error.
                message = ex.Message;
                Log.Error(ex.Message);
                Report(_abort ? RunPhase.Aborted : RunPhase.Failed, _abort ? "Aborted" : "Benchmark failed", ex.Message);
                Beep(cfg, (300, 600));   // failed or aborted — low tone
            }

            // The overlay is hidden before the potentially long close, verify and restore steps.
            Ov(OverlayMode.Hidden);
            // Restore the user's settings AFTER the game has finished exiting (it rewrites its ini/saves at exit).
            try
            {
                // A game still running at the end is either handed to the waiter thread or closed
                // here; otherwise the last instance is verified as a graceful exit.
                if (_game != null && !SafeHasExited(_game))
                {
                    // Leaving the game running is honoured only when the session wasn't aborted.
                    if (cfg.CloseAfterRun == CloseMode.LeaveRunning && !_abort)
                    {
                        // Don't kill the user's game (or restore while it's running). Watch for it to quit, then restore & count.
                        var rest = new List<RunResult>(attempted);
                        // The waiter captures copies of the lists and the current references, so
                        // it keeps working on this session's state after Session returns and a new
                        // session reassigns _game.
                        var exp = expectedInstance; var leftGame = _game; var iniToRestore = iniBackup; var savesToRestore = saveBackup;
                        var allRows = new List<RunResult>(completed);
                        _waiter = new Thread(() =>
                        {
                            // Polls every 500 ms until the left-running process exits, giving up
                            // after 12 hours; an exception also ends the poll.
                            try { for (var w = Stopwatch.StartNew(); !SafeHasExited(leftGame) && w.Elapsed.TotalHours < 12;) Thread.Sleep(500); } catch { }
                            // Then waits up to 120 s for every game process to be gone, a wait
                            // that an abort can cut short.
                            WaitNoGame(120);
                            FinishInstance(cfg, rest, exp, gracefulExit:true, leftRunning:true);   // verify first (files must be final), then restore
                            try { CheckTrends(allRows); } catch (Exception ex) { Log.Warn("Pass trend check: " + ex.Message); }
                            Restore(cfg, iniToRestore, savesToRestore);
                            // Results are regenerated only here, after verification has updated
                            // the rows.
                            SheetSummary.RequestRegenerate();
                        })
                        { IsBackground = true, Name = "RestoreWaiter" };
                        _waiter.Start();
                        Log.Info("Game left running — your settings will be restored when you quit it.");
                        // Phase returns to Idle while the waiter still runs; Busy and
                        // WaitingToRestore report the waiter instead.
                        Phase = RunPhase.Idle;
                        // SessionFinished is raised before the waiter verifies, so these rows
                        // still read Pending. RunCompleted fires again for each row once
                        // FinishInstance runs.
                        try { SessionFinished?.Invoke(completed, message + " Game left running; your settings are restored when you quit it."); } catch { }
                        return;
                    }
                    bool graceful = CloseGame(_game, _abort ? CloseMode.Force : CloseMode.Graceful);   // don't hang 60 s on exit during an abort
                    FinishInstance(cfg, attempted, expectedInstance, graceful);
                }
                else FinishInstance(cfg, attempted, expectedInstance, gracefulExit:true);
                // Restore runs after verification, so the check reads the game's own file before
                // the backup overwrites it.
                Restore(cfg, iniBackup, saveBackup);
            }
            catch (Exception ex) { Log.Error("Restore failed: " + ex.Message); }

            try
            {
                // CheckTrends skips rows still marked Pending, so it runs only after
                // FinishInstance has given them verdicts.
                string warn = CheckTrends(completed);
                if (warn.Length > 0) message += " " + warn;
            }
            catch (Exception ex) { Log.Warn("Pass trend check: " + ex.Message); }

            // Example: two warm-ups that gave "61.2 fps" and "didn't complete" append " Warm-up
            // passes: 61.2 fps, didn't complete (not counted)."
            if (warmups.Count > 0)
                message += " Warm-up pass" + (warmups.Count > 1 ? "es" : "") + ": " + string.Join(", ", warmups) + " (not counted).";

            // Summary sheets are regenerated only when at least one run succeeded.
            if (completed.Any(r => string.IsNullOrEmpty(r.Error)))
                SheetSummary.RequestRegenerate();
            try { SessionFinished?.Invoke(completed, message); } catch { }
            // Set after SessionFinished, so listeners still see the final Done, Aborted or Failed
            // phase while they handle it.
            Phase = RunPhase.Idle;
        }

        /// <summary>
        /// Copies a backup back only when its Restore option is on and the backup exists. Each
        /// restore first waits up to 60 s for the game to be gone, and an abort doesn't shorten
        /// that wait. The pending record is cleared only if nothing was skipped.
        /// </summary>
        void Restore(AppConfig cfg, string? iniBackup, string? saveBackup)
        {
            bool ok = true;
            if (cfg.RestoreSettingsAfterSession && iniBackup != null)
            {
                if (WaitNoGame(60)) Backups.RestoreIni(iniBackup, cfg.SettingsIni);
                else { ok = false; Log.Warn("Game still running — settings were not restored. They'll be restored next time (or Setup → Restore last session backup)."); }
            }
            // Saves are restored only when the start-position lock was in use, since only then
            // were they changed.
            if (cfg.UseSaveAnchor && cfg.RestoreSavesAfterSession && saveBackup != null)
            {
                if (WaitNoGame(60)) Backups.RestoreSaves(saveBackup, cfg.SaveGamesDir);
                else ok = false;
            }
            // Only once everything is back; otherwise the backup must survive for next time.
            if (ok) Backups.ClearPending();
        }

        /// <summary>
        /// Reconcile a game instance's runs against the game's own settings file now that it has closed
        /// (the game rewrites that file on a graceful exit). All runs of an instance share one verdict;
        /// keys owned by the game's menu are judged per run by <see cref="LabelFromGame"/>.
        /// <paramref name="leftRunning"/>: the game was still running and got closed later rather than by the runner.
        /// </summary>
        void FinishInstance(AppConfig cfg, List<RunResult> rows, List<Expectation>? expected, bool gracefulExit, bool leftRunning = false)
        {
            // An empty list means the instance had no counted runs or was already reconciled, so
            // nothing is read or logged.
            if (rows.Count == 0) return;

            // One verdict is computed for the whole instance; any per-run difference comes only
            // from LabelFromGame.
            string verdict;
            var changes = new List<string>();
            var knownGame = new Dictionary<string, string>();
            var notBack = new List<string>();
            // No expectations means settings were never applied for this instance.
            if (expected == null)
            {
                verdict = "Not checked";
            }
            else if (!gracefulExit)
            {
                // A forced close gives the game no chance to write its settings, so the file can't
                // show what it ran.
                verdict = "Not verified (game was force-closed)";
            }
            else
            {
                Thread.Sleep(1500);   // let the game flush its ini after quit
                try
                {
                    // If the file's write time is not more than 500 ms past the runner's own
                    // write, the game didn't save it. This throws the InvalidOperationException
                    // that becomes an Unconfirmed verdict.
                    if (!(File.GetLastWriteTimeUtc(cfg.SettingsIni) > _iniWrittenUtc.AddMilliseconds(500)))
                        throw new InvalidOperationException("the game didn't rewrite its settings file on exit, so this can't be confirmed");
                    var ini = IniFile.Load(cfg.SettingsIni);
                    int mismatched = 0, informational = 0;
                    // Menu-owned keys are collected for LabelFromGame instead of being compared:
                    // present values go to knownGame and missing ones to notBack.
                    foreach (var e in expected)
                    {
                        var got = ini.Get(e.Section, e.Key);
                        if (e.Menu)   // owned by the game's own menu: what it kept is what the run ran
                        {
                            if (got == null) notBack.Add(e.Key);
                            else knownGame[e.Key] = got.Trim();
                            continue;
                        }
                        // Values match when the texts are equal ignoring case, with the game's
                        // value trimmed, or when both parse as numbers within 1e-6. So "1.0" kept
                        // for "1" written matches, while an unparsable value gives NaN, which
                        // never falls within the tolerance.
                        bool same = got != null && (string.Equals(got.Trim(), e.Value, StringComparison.OrdinalIgnoreCase)
                            || Math.Abs(Fmt.ParseD(got, double.NaN) - Fmt.ParseD(e.Value, double.NaN)) < 1e-6);
                        if (!same)
                        {
                            var msg = e.Key + ": wrote " + e.Value + ", game " + (got == null ? "removed it" : "kept " + got);
                            // Info expectations are derived values the game may adjust; they get
                            // an (info) prefix and don't fail verification.
                            if (e.Info) { informational++; changes.Add("(info) " + msg); }
                            else { mismatched++; changes.Add(msg); }
                        }
                    }
                    // Example: 0 mismatches and 2 info changes give "Verified (game adjusted 2
                    // derived value(s))"; 3 mismatches give "Game changed 3 setting(s)" whatever
                    // the info count.
                    verdict = mismatched == 0
                        ? informational == 0 ? "Verified" : "Verified (game adjusted " + informational + " derived value(s))"
                        : "Game changed " + mismatched + " setting(s)";
                }
                catch (InvalidOperationException ex)
                {
                    verdict = "Unconfirmed — " + ex.Message;
                }
                catch (Exception ex)
                {
                    // Any other failure, such as the ini failing to load, becomes Not verified
                    // with its message.
                    verdict = "Not verified (" + ex.Message + ")";
                }
            }

            // Failed rows are skipped. Each successful row gets its own copy of the change list,
            // because LabelFromGame appends to it.
            foreach (var r in rows.Where(x => string.IsNullOrEmpty(x.Error)))
            {
                var notes = new List<string>(changes);
                // Maps each menu key to the last value written for it, for comparison with what
                // the game kept.
                var written = expected == null ? new Dictionary<string, string>()
                    : expected.Where(e => e.Menu).GroupBy(e => e.Key).ToDictionary(g => g.Key, g => g.Last().Value);
                // LabelFromGame is consulted only after a graceful exit whose file was read and
                // held, or lacked, a menu key; otherwise the shared verdict stands.
                r.SettingsVerification = expected != null && gracefulExit && (knownGame.Count > 0 || notBack.Count > 0)
                    ? LabelFromGame(r, written, knownGame, notBack, notes, verdict, leftRunning)
                    : verdict;
                r.SettingsMismatches = notes;
                // Each row is saved and re-announced, which is how Pending turns into the final
                // verdict for listeners.
                try { ResultStore.Save(r); } catch (Exception ex) { Log.Error("Saving result failed: " + ex.Message); }
                try { RunCompleted?.Invoke(r); } catch { }
            }
            // The log line reflects the first successful row; with no successful rows, the
            // instance verdict and its change list are used.
            var first = rows.FirstOrDefault(x => string.IsNullOrEmpty(x.Error));
            var rowsVerify = first?.SettingsVerification ?? verdict;
            var rowsNotes = first?.SettingsMismatches ?? changes;
            if (rowsVerify.StartsWith("Game changed")) Log.Warn("Settings check: " + string.Join("; ", rowsNotes));
            else if (rowsVerify.StartsWith("Verified")) Log.Info("Settings check: " + rowsVerify + (rowsNotes.Count > 0 ? " (" + string.Join("; ", rowsNotes) + ")" : "."));
            else Log.Warn("Settings check: " + rowsVerify + (rowsNotes.Count > 0 ? " (" + string.Join("; ", rowsNotes) + ")" : ""));
            // Clearing the caller's list marks these runs as done, so a later call for the next
            // instance doesn't check them again.
            rows.Clear();
        }

        /// <summary>
        /// Reconcile a run's settings with what the game's own menu kept: ray tracing and the Super Resolution level.
        /// A ray-tracing level the game's menu changed becomes the run's setting (and, where possible, its label);
        /// a Super Resolution level the game changed counts as a changed setting. <paramref name="notes"/> is the
        /// run's own settings-check lines and is extended in place.
        /// </summary>
        public static string LabelFromGame(RunResult r, Dictionary<string, string> written,
            Dictionary<string, string> kept, List<string> notBack, List<string> notes,
            string verdict, bool leftRunning = false)
        {
            // Maps a level to its ray-tracing name after clamping it to 0..2, so 5 reads as level
            // 2 and -1 as level 0.
            static string Rt(int level) => ZalreliaSettings.RayTracing[Math.Max(0, Math.Min(2, level))];

            // Without the run's settings there is nothing to reconcile, and the instance verdict
            // is returned unchanged.
            if (r.Settings == null) return verdict;
            // Changes go to a clone, so the stored settings are replaced only if the menu actually
            // changed ray tracing.
            var ranConfig = r.Settings.Clone();                // the settings identity of what the game actually runs
            bool menuChanged = false;
            int newDivergences = 0;
            var extra = new List<string>();
            // Upscaler name used for Super Resolution level numbering: a native-only choice reads
            // as TSR, and null becomes an empty string.
            string upscaler = ZalreliaSettings.NativeOnly(ranConfig.Upscaler) ? "TSR" : ranConfig.Upscaler ?? "";

            // ---- The menu holds ray tracing and the Super Resolution level. ----
            if (kept.TryGetValue("gq.Ind.RayTracingQualityLevel", out var rtv))
            {
                // Only an integer from 0 to 2 counts as a level; anything else is flagged as
                // unconfirmed and isn't taken as the run's setting.
                bool ok = int.TryParse(rtv, out int rtLevel) && rtLevel >= 0 && rtLevel <= 2;
                if (!ok)
                    extra.Add("ray tracing came back as level " + rtv);
                else if (rtLevel != Math.Max(0, Math.Min(2, r.Settings.RayTracing)))
                {
                    // If the user kept playing after the session, the file may hold a later menu
                    // change, so the difference is only flagged and the run's settings are left
                    // alone.
                    if (leftRunning)
                        extra.Add("ray tracing came back as " + Rt(rtLevel) + ", but the game kept running after " +
                                  "the session, so it may have been changed since");
                    else
                    {
                        // Otherwise the menu value is what ran: the note records both levels and
                        // the run's config takes the kept level.
                        notes.Add("(menu) ray tracing: ZALRELIA Bench set " + Rt(r.Settings.RayTracing) + ", the game ran " +
                                  Rt(rtLevel) + " (its own menu setting)");
                        ranConfig.RayTracing = rtLevel;
                        menuChanged = true;
                    }
                }
            }
            // The kept text is compared with the written text ordinally, with only the written
            // side trimmed. A missing written value means the picked mode had no known game number
            // and was not written.
            if (kept.TryGetValue("gq.Ind.ResolutionQualityLevel", out var srv))
            {
                written.TryGetValue("gq.Ind.ResolutionQualityLevel", out var wrote);
                if (wrote == null || !string.Equals(srv, wrote.Trim(), StringComparison.Ordinal))
                {
                    // srLevel is the mode index for the game's level number, or -1 when the text
                    // isn't an integer or the level maps to no known mode.
                    int srLevel = int.TryParse(srv, out int v) ? ZalreliaSettings.ModeFromGameLevel(upscaler, v) : -1;
                    var picked = upscaler + " " + ZalreliaSettings.ModeLabel(upscaler, ranConfig.EffectiveSr());
                    // Nothing written plus a level that can't be named is not counted as a
                    // divergence: the run keeps the picked mode and the verdict turns Unconfirmed.
                    if (wrote == null && srLevel < 0)
                    {
                        extra.Add(upscaler + " Super Resolution came back as level " + srv + " (the game numbers " +
                                  upscaler + " modes its own way; " + ZalreliaSettings.KnownSrLevels(upscaler) + ")");
                        notes.Add("(menu) Super Resolution: the game ran " + upscaler + " level " + srv + ", which ZALRELIA Bench " +
                                  "can't name yet — the run keeps the mode you picked (" + picked + ")");
                    }
                    else
                    {
                        // Any other difference counts as one changed setting for this run, on top
                        // of the instance count.
                        newDivergences++;
                        var meaning = srLevel < 0
                            ? "a number ZALRELIA Bench can't name for " + upscaler
                            : "that's " + upscaler + " " + ZalreliaSettings.ModeLabel(upscaler, srLevel) +
                              " if the game's upscaler is " + upscaler;
                        notes.Add("gq.Ind.ResolutionQualityLevel: " + (wrote != null ? "wrote " + wrote + " (" + picked + ")" : "set " + picked +
                            " (not written: the game's number for it isn't known)") + ", game kept " + srv + " — " + meaning +
                            ". The game's menu wins: check the method and mode there (Results → Rename can record what you find).");
                    }
                }
            }

            // Each menu key missing from the rewritten file makes the result Unconfirmed. The two
            // known keys get readable names, and any other key is shown as it is.
            foreach (var key in notBack)
            {
                extra.Add((key == "gq.Ind.RayTracingQualityLevel" ? "ray tracing" : key == "gq.Ind.ResolutionQualityLevel" ? "Super Resolution Mode" : key)
                          + " wasn't written back by the game");
            }

            // Only a ray-tracing change taken from the menu rewrites the run's summary, table,
            // label and settings.
            if (menuChanged)
            {
                r.SettingsSummary = ranConfig.Describe();
                r.SettingsTable = ranConfig.ToDisplayTable();
                // Typed label text is never replaced: Relabel only renames what the label's own settings produced.
                if (r.LabelConfig != null)
                {
                    // The label config gets only the new ray-tracing level; Relabel then swaps the
                    // old generated description for the new one inside the label text.
                    var after = r.LabelConfig.Clone();
                    after.RayTracing = ranConfig.RayTracing;
                    var labelBefore = r.Label;
                    r.Label = BenchConfig.Relabel(r.Label, r.LabelConfig.Describe(), after.Describe());
                    // An unchanged, non-empty label means Relabel found nothing generated to
                    // replace.
                    if (r.Label == labelBefore && !string.IsNullOrEmpty(labelBefore))
                        notes.Add("Your label was kept as you typed it; the settings line shows what the game ran.");
                    r.LabelConfig = after;
                }
                r.Settings = ranConfig;   // the run's record now holds what the game actually ran
            }

            // A divergence for this run's OWN record is added to the count the instance verdict already carried.
            var changed = Regex.Match(verdict ?? "", @"^Game changed (\d+) setting");
            // Example: an instance verdict of "Game changed 2 setting(s)" plus one Super
            // Resolution divergence returns "Game changed 3 setting(s)".
            if (changed.Success)
                return "Game changed " + (int.Parse(changed.Groups[1].Value) + newDivergences) + " setting(s)";
            // Unconfirmed and Not verified verdicts pass through unchanged, even though the notes
            // and settings above have still been updated.
            if (!(verdict ?? "").StartsWith("Verified")) return verdict;

            // From a Verified instance verdict the order of precedence is divergences, then
            // unconfirmed items, then a ray-tracing change from the menu. With none of these, the
            // original Verified text is kept.
            if (newDivergences > 0)
                return "Game changed " + newDivergences + " setting(s)";
            if (extra.Count > 0)
                return "Unconfirmed — " + string.Join("; ", extra) + " — check it in the game menu (everything else verified)";
            if (menuChanged)
                return "Verified — ray tracing from the game's menu";
            return verdict;
        }

        /// <summary>
        /// Re-judges a stored run's Super Resolution check with the game's own level numbering.
        /// Returns true when the run's verdict or notes were changed.
        /// </summary>
        public static bool ReassessSuperResolution(RunResult r)
        {
            // Rows without settings or a verdict are left alone, and so are upscalers for which
            // OwnSrNumbering is false; these return false.
            if (r?.Settings == null || string.IsNullOrEmpty(r.SettingsVerification)) return false;
            var settings = r.Settings;
            string ups = ZalreliaSettings.NativeOnly(settings.Upscaler) ? "TSR" : settings.Upscaler ?? "";
            if (!ZalreliaSettings.OwnSrNumbering(ups)) return false;
            // The mode index the user picked; picked is its display text, the upscaler name
            // followed by the mode label.
            int pickedMode = settings.EffectiveSr();
            string picked = ups + " " + ZalreliaSettings.ModeLabel(ups, pickedMode);
            // Null notes are dropped so the prefix checks below can't fail on them.
            var notes = (r.SettingsMismatches ?? new List<string>()).Where(x => x != null).ToList();

            bool Has(string prefix) => notes.Any(x => x.StartsWith(prefix, StringComparison.Ordinal));

            // Rebuilds a Verified verdict from the note lines in the same precedence LabelFromGame
            // uses: a menu ray-tracing note first, then the count of (info) lines, else plain
            // Verified.
            string Verified(List<string> lines)
            {
                if (lines.Any(x => x.StartsWith("(menu) ray tracing: ZALRELIA Bench set", StringComparison.Ordinal)))
                    return "Verified — ray tracing from the game's menu";
                int adjusted = lines.Count(x => x.StartsWith("(info)", StringComparison.Ordinal));
                if (adjusted != 0) return "Verified (game adjusted " + adjusted + " derived value(s))";
                return "Verified";
            }

            // Uses the wording LabelFromGame uses for a game level, so reassessed notes read like
            // fresh ones.
            string Meaning(int level)
            {
                int mode = ZalreliaSettings.ModeFromGameLevel(ups, level);
                if (mode < 0) return "a number ZALRELIA Bench can't name for " + ups;
                return "that's " + ups + " " + ZalreliaSettings.ModeLabel(ups, mode) + " if the game's upscaler is " + ups;
            }

            // First case: the Unconfirmed text LabelFromGame produces when the game kept a level
            // that couldn't be named. The captured upscaler must match the current one, ignoring
            // case.
            var unconfirmed = Regex.Match(r.SettingsVerification,
                @"^Unconfirmed — (\S+) Super Resolution came back as level (\d+) \([^)]*\) — check it in the game menu \(everything else verified\)$");
            if (unconfirmed.Success && string.Equals(unconfirmed.Groups[1].Value, ups, StringComparison.OrdinalIgnoreCase))
            {
                // NumberStyles.None accepts digits only. A level that still maps to no mode leaves
                // the row unchanged and returns false.
                if (!int.TryParse(unconfirmed.Groups[2].Value, NumberStyles.None, Fmt.Inv, out int level)) return false;
                int mode = ZalreliaSettings.ModeFromGameLevel(ups, level);
                if (mode < 0) return false;
                // Earlier "(menu) Super Resolution:" notes are replaced by the new one.
                var lines = notes.Where(x => !x.StartsWith("(menu) Super Resolution:", StringComparison.Ordinal)).ToList();
                // A level now known to mean the picked mode turns the row Verified; a different
                // mode makes it one changed setting.
                if (mode == pickedMode)
                {
                    lines.Add("(menu) Super Resolution: the game ran " + ups + " level " + level + " = " + ZalreliaSettings.ModeLabel(ups, mode) + ", the mode picked");
                    r.SettingsVerification = Verified(lines);
                }
                else
                {
                    lines.Add("gq.Ind.ResolutionQualityLevel: set " + picked + ", game kept " + level + " — " + Meaning(level) +
                              ". The game's menu wins: check the method and mode there (Results → Rename can record what you find).");
                    r.SettingsVerification = "Game changed 1 setting(s)";
                }
                r.SettingsMismatches = lines;
                return true;
            }

            // Second case: the only strict mismatch is on the Super Resolution key, and its kept
            // level maps to the picked mode. That is not a real change, so it becomes a menu note
            // and the verdict is rebuilt.
            if (r.SettingsVerification == "Game changed 1 setting(s)")
            {
                // Info and menu lines are ignored, so "Game changed 1" has to rest on exactly one
                // other line.
                var strict = notes.Where(x => !x.StartsWith("(info)", StringComparison.Ordinal) && !x.StartsWith("(menu)", StringComparison.Ordinal)).ToList();
                if (strict.Count != 1) return false;
                // The line must have the plain "key: wrote X, game kept Y" form that
                // FinishInstance writes, with both values made of digits only.
                var m = Regex.Match(strict[0], "^" + Regex.Escape("gq.Ind.ResolutionQualityLevel") + @": wrote (\d+), game kept (\d+)$");
                if (!m.Success || !int.TryParse(m.Groups[2].Value, NumberStyles.None, Fmt.Inv, out int keptLevel)) return false;
                if (ZalreliaSettings.ModeFromGameLevel(ups, keptLevel) != pickedMode) return false;
                var lines = notes.Where(x => x != strict[0]).ToList();
                lines.Add("(menu) Super Resolution: the game ran " + ups + " level " + keptLevel + " = " + ZalreliaSettings.ModeLabel(ups, pickedMode) +
                          ", the mode picked (ZALRELIA Bench before 1.4 wrote its own number, " + m.Groups[1].Value + ")");
                r.SettingsVerification = Verified(lines);
                r.SettingsMismatches = lines;
                return true;
            }

            // Third case: a row from a version that WroteOwnSrNumber reports as old, verified,
            // with no Super Resolution note. Such a row is taken to have written the picked mode
            // index itself, and the game to have kept that index as its level.
            if (WroteOwnSrNumber(r.ToolVersion) && r.SettingsVerification.StartsWith("Verified", StringComparison.Ordinal)
                && !Has("(menu) Super Resolution:") && !Has("gq.Ind.ResolutionQualityLevel:"))
            {
                int ownNumber = pickedMode;
                int gameNumber = ZalreliaSettings.GameSrLevel(ups, pickedMode);
                // If the game's number for the picked mode is that same index, the row was already
                // right and is left alone.
                if (gameNumber >= 0 && ownNumber == gameNumber) return false;
                // ranMode reads the written index as a game level, giving the mode the game would
                // have run.
                int ranMode = ZalreliaSettings.ModeFromGameLevel(ups, ownNumber);
                var lines = new List<string>(notes);
                // Example: picked mode 2, which the game numbers 3, while level 2 names another
                // known mode; the note names that mode and the verdict becomes "Game changed 1
                // setting(s)". If neither number can be named, the row turns Unconfirmed instead.
                if (gameNumber < 0 && ranMode < 0)
                {
                    lines.Add("(menu) Super Resolution: the game ran " + ups + " level " + ownNumber + " (ZALRELIA Bench before 1.4 wrote its own number for " +
                              picked + " and the game kept it), which ZALRELIA Bench can't name yet — the run keeps the mode you picked (" + picked + ")");
                    r.SettingsVerification = "Unconfirmed — " + ups + " Super Resolution came back as level " + ownNumber + " (the game numbers " + ups +
                                             " modes its own way; " + ZalreliaSettings.KnownSrLevels(ups) + ") — check it in the game menu (everything else verified)";
                }
                else
                {
                    lines.Add("gq.Ind.ResolutionQualityLevel: ZALRELIA Bench before 1.4 wrote its own number for " + picked + ", " + ownNumber +
                              ", and the game kept it — " + (gameNumber >= 0 ? "but the game numbers " + picked + " " + gameNumber + ", and " : "") +
                              ownNumber + " is " + (ranMode >= 0 ? ups + " " + ZalreliaSettings.ModeLabel(ups, ranMode) + " if the game's upscaler is " + ups
                                                                 : "a number ZALRELIA Bench can't name for " + ups) +
                              ". The game's menu wins: check the method and mode there (Results → Rename can record what you find).");
                    r.SettingsVerification = "Game changed 1 setting(s)";
                }
                r.SettingsMismatches = lines;
                return true;
            }
            return false;
        }

        /// <summary>True for tool versions before 1.4 (or unknown), which wrote their own Super Resolution number.</summary>
        public static bool WroteOwnSrNumber(string toolVersion)
        {
            // A blank version counts as old. For example, "1.3.2" gives major 1 and minor 3, so
            // the result is true. "1.4" and "2.0" give false. "v1.3" fails digit-only parsing,
            // which also gives false.
            if (string.IsNullOrWhiteSpace(toolVersion)) return true;
            var parts = toolVersion.Trim().Split('.');
            if (parts.Length < 2 || !int.TryParse(parts[0], NumberStyles.None, Fmt.Inv, out int major)
                || !int.TryParse(parts[1], NumberStyles.None, Fmt.Inv, out int minor))
                return false;
            return major < 1 || major == 1 && minor < 4;
        }

        string CheckTrends(List<RunResult> results)
        {
            var summary = new List<string>();
            // Only successful rows with stats and a final verdict take part; warm-ups never reach
            // this list from Session.
            var done = results.Where(r => r != null && string.IsNullOrEmpty(r.Error) && r.Stats != null && r.SettingsVerification != "Pending").ToList();
            // Passes are grouped by RunGrouping.Key and ordered by start time, so PassTrend sees
            // average FPS in the order the passes ran.
            foreach (var group in done.GroupBy(r => RunGrouping.Key(r)))
            {
                var passes = group.OrderBy(r => r.Started).ToList();
                string trend = PassTrend.Describe(passes.Select(r => r.Stats.AvgFps).ToList());
                // An empty description means there is no trend to report for this group.
                if (trend.Length == 0) continue;
                // The advice depends on whether any pass in the group followed a warm-up.
                string warning = "Passes " + trend + " — " + PassTrend.Advice(trend, passes.Any(r => r.AfterWarmup));
                foreach (var run in passes)
                {
                    var existing = run.CaptureWarnings ?? new List<string>();
                    // A run that already carries this exact warning is skipped, so repeating the
                    // check adds nothing; otherwise a new list with the warning appended is
                    // assigned.
                    if (existing.Contains(warning)) continue;
                    run.CaptureWarnings = new List<string>(existing) { warning };
                    // Each updated run is saved and re-announced through RunCompleted.
                    try { ResultStore.Save(run); } catch (Exception ex) { Log.Error("Saving result failed: " + ex.Message); }
                    try { RunCompleted?.Invoke(run); } catch { }
                }
                Log.Warn(passes[0].DisplayName + ": " + warning);
                // Splits the trend at its first colon and joins the part before it to the part
                // after ": " with a comma, so "A: B" becomes "passes A, B.".
                summary.Add(passes[0].DisplayName + ": passes " + trend.Substring(0, trend.IndexOf(':')) + ", " + trend.Substring(trend.IndexOf(':') + 2) + ".");
            }
            return string.Join(" ", summary);
        }

        RunResult RunOne(BenchJob job, AppConfig cfg, SystemInfo sys, bool warmup = false)
        {
            // Runs one pass against the already-running game: start trigger, capture window,
            // analysis and result files. Every failure throws, and the caller records it.
            var opt = job.Options;
            Route? route = null;
            // With no route kind matched, route stays null and the capture is a plain timed window
            // while the user plays.
            switch (opt.Route)
            {
                case RouteKind.RecordedRoute:
                    if (string.IsNullOrEmpty(opt.RouteFile) || !File.Exists(opt.RouteFile))
                        throw new Exception("Recorded route not found: " + opt.RouteFile);
                    route = Route.Load(opt.RouteFile);
                    break;
                case RouteKind.CameraPan:
                    // The last argument adds walking to the panning; both pan routes are generated
                    // from the duration and the configured pan rate.
                    route = Route.Pan(opt.DurationSeconds, cfg.PanCountsPerSecond, false);
                    break;
                case RouteKind.WalkAndPan:
                    route = Route.Pan(opt.DurationSeconds, cfg.PanCountsPerSecond, true);
                    break;
            }
            // A route's own length sets the capture window, so a recorded route ignores
            // DurationSeconds.
            double duration = route != null ? route.LengthMs / 1000.0 : opt.DurationSeconds;
            string routeName = route == null ? "Manual (" + opt.DurationSeconds + " s)" : route.Name;
            // Identifies what was played. A recorded route is identified by FileUtil.Hash8 of its
            // file, and the other kinds by duration and pan rate; for example, 30 s with a rate of
            // 500 gives "pan:30s@500".
            string routeId = opt.Route == RouteKind.RecordedRoute ? "rec:" + FileUtil.Hash8(opt.RouteFile)
                : opt.Route == RouteKind.CameraPan ? "pan:" + opt.DurationSeconds + "s@" + cfg.PanCountsPerSecond
                : opt.Route == RouteKind.WalkAndPan ? "walkpan:" + opt.DurationSeconds + "s@" + cfg.PanCountsPerSecond
                : "manual:" + opt.DurationSeconds + "s";
            // Suffix for status titles: the warm-up note, "pass n/N" when a job has several
            // repetitions, or nothing.
            string repTxt = warmup ? "  ·  warm-up (not counted)" : job.RepTotal > 1 ? "  ·  pass " + job.Rep + "/" + job.RepTotal : "";

            nint GameWindow()
            {
                // Refresh makes Process read MainWindowHandle again instead of returning a cached
                // value. Any failure, including a null process, yields zero.
                try { _game!.Refresh(); return _game.MainWindowHandle; }
                catch { return IntPtr.Zero; }
            }
            int GamePid()
            {
                try { return _game?.Id ?? 0; }
                catch { return 0; }
            }
            // Tells RoutePlayer to stop on abort or once the game has exited.
            bool StopRoute() => _abort || SafeHasExited(_game);
            // Route input continues only while the game's process owns the foreground window.
            bool GameFocused() => Win32Input.IsForegroundPid(GamePid());

            if (opt.Trigger == StartTrigger.Hotkey)
            {
                // Clears any press made before this wait.
                _startSignal.Reset();
                string chord = GamepadChords.Short(cfg.GamepadChord);
                Report(RunPhase.WaitingForHotkey, "Press F9 in the game to start" + repTxt,
                    (warmup ? "Warm-up: play the route once so shaders and assets load; it isn't counted. Then go back to the start spot for pass 1.  " : "")
                    + (route == null ? "Get to your start spot. The capture runs " + opt.DurationSeconds + " s — play your route."
                                     : "Stand at the route's start spot, camera as recorded. The route then plays by itself.")
                    + "  F10 aborts."
                    + (chord.Length > 0 ? "  Controller: hold " + chord + " until the beep, then let go = start; keep holding 3 s = abort." : ""));
                // The status overlay repeats the same instructions inside the game window.
                if (cfg.StatusOverlay)
                    Ov(OverlayMode.Status,
                        "Press F9 to start" + (warmup ? "  (warm-up, not counted)" : job.RepTotal > 1 ? "  (pass " + job.Rep + "/" + job.RepTotal + ")" : ""),
                        (route == null ? "Manual · " + opt.DurationSeconds + " s" : routeName + " · plays itself") + "  ·  F10 aborts"
                        + (chord.Length > 0 ? "\nController: hold " + chord + " to the beep, let go = start  ·  3 s = abort" : ""),
                        GameWindow());
                // A single low tone signals that the runner is waiting for the start.
                Beep(cfg, (660, 150));
                // Polls every 250 ms so a game that closes while waiting fails the run instead of
                // hanging; an abort whose signal the Reset above cleared still ends the wait.
                while (!_abort && !_startSignal.Wait(250))
                {
                    if (!GameAlive()) throw new Exception("The game closed before the run started.");
                }
                // An abort ends the wait loop and fails the pass here.
                if (_abort) throw new Exception("Aborted.");
            }
            else
            {
                Report(RunPhase.Booting, "Boot sequence" + repTxt, "Driving the title screen");
                // BootScript gets window and process callbacks that always resolve the current
                // _game, plus Cancelled for aborts; its status text goes to Report.
                BootScript.Run(cfg.BootSequence, GameWindow, GamePid, Cancelled, s => Report(RunPhase.Booting, "Boot sequence" + repTxt, s));
                if (_abort) throw new Exception("Aborted.");
                if (!GameAlive()) throw new Exception("The game closed during the boot sequence.");
            }

            // Warm-ups go to their own folder with a _warmup suffix, and counted passes get _p
            // plus the repetition number only when the job has several.
            string folder = warmup ? ResultStore.NewFolder(job.Label, "_warmup", AppPaths.Warmups)
                                   : ResultStore.NewFolder(job.Label, job.RepTotal > 1 ? "_p" + job.Rep : "", null);
            string csv = Path.Combine(folder, "frames_presentmon.csv");
            // At least one second of lead-in, so the countdown always runs once.
            int leadIn = Math.Max(1, cfg.LeadInSeconds);
            // Settings recorded for the run: read back from the ini when they still match the job,
            // otherwise the job's own config.
            var effective = EffectiveFor(job);
            // Repetition is 0 for a warm-up. AfterWarmup is true only when a warm-up was requested
            // and the hotkey trigger let it run. LabelConfig keeps the job's config so a later
            // relabel can find its generated text.
            var result = new RunResult
            {
                Id = Path.GetFileName(folder),
                Folder = folder,
                Label = job.Label,
                Notes = warmup ? "Warm-up pass (not counted)" : opt.Notes,
                Started = DateTime.Now,
                Route = routeName,
                Repetition = warmup ? 0 : job.Rep,
                RepetitionsTotal = job.RepTotal,
                Settings = effective,
                SettingsSummary = effective.Describe(),
                SettingsTable = effective.ToDisplayTable(),
                System = sys,
                LiveOverlayDuringCapture = cfg.LiveOverlay,
                RouteId = routeId,
                GameBuild = _gameBuild ?? "",
                LabelConfig = job.Config.Clone(),
                Warmup = warmup,
                ToolVersion = AppInfo.Version,
                AfterWarmup = !warmup && job.Options.WarmupPass && job.Options.Trigger == StartTrigger.Hotkey,
            };
            // Warm-ups get a fixed verdict at once, because they are never passed to
            // FinishInstance.
            if (warmup) result.SettingsVerification = "Warm-up pass (not counted)";

            if (!GameAlive()) throw new Exception("The game is not running.");
            // If the locator now finds a different game process ID, it is adopted so PresentMon
            // watches that process.
            var current = GameLocator.FindGameProcess();
            if (current != null && current.Id != _game!.Id)
            {
                Log.Info("Game process changed " + _game.Id + " → " + current.Id);
                _game = current;
            }

            ObsClient? obs = null;
            bool obsRecording = false;
            long obsStartQpc = 0;
            LiveFeed? feed = null;
            TelemetrySampler? sampler = null;

            // The using block disposes the PresentMon runner on every exit path, including a
            // throw.
            using (var pm = new PresentMonRunner(cfg.PresentMonPath))
            {
                try
                {
                    Report(RunPhase.LeadIn, "Starting capture" + repTxt, "Connecting PresentMon to the game");
                    // The second argument is the capture length plus lead-in plus post-roll plus
                    // 300, rounded up; a 60 s capture, 3 s lead-in and 5 s post-roll give 368.
                    pm.Start(csv, (int)Math.Ceiling(duration + leadIn + cfg.ObsPostRollSeconds + 300), cfg.PresentMonExtraArgs, _game!.Id);
                    // The capture can't start until PresentMon reports frames from the game. The
                    // failure message adds the last 600 characters of its console output, or a
                    // hint when it printed nothing.
                    if (!pm.WaitForFrames(15000, 5, Cancelled))
                    {
                        if (_abort) throw new Exception("Aborted.");
                        string output = pm.ConsoleOutput.Trim();
                        throw new Exception("PresentMon saw no frames from the game (process " + _game.Id + ")." +
                                            (output.Length > 0 ? "\n" + Last(output, 600) : " Is the game window visible and not minimised?"));
                    }
                    if (cfg.LiveOverlay)
                    {
                        // The live feed is built from PresentMon's header and then receives each
                        // row as it arrives.
                        feed = new LiveFeed(pm.Header);
                        pm.RowReceived += feed.AddRow;
                    }

                    // OBS problems never fail the pass: they are written to ObsNote, and OBS is
                    // dropped for this pass.
                    if (cfg.ObsEnabled)
                    {
                        try
                        {
                            obs = new ObsClient(cfg.ObsHost, cfg.ObsPort, ObsClient.Unprotect(cfg.ObsPasswordProtected));
                            obs.Connect(4000);
                            // A recording already in progress is left alone. obsRecording stays
                            // false, so neither the post-roll stop nor the finally block stops it.
                            if (obs.IsRecording())
                            {
                                result.ObsNote = "OBS was already recording — left it running";
                                result.ObsRecordingDuringCapture = true;
                                Log.Warn(result.ObsNote);
                            }
                            else
                            {
                                obs.StartRecord();
                                // QPC timestamp used below to work out where the capture starts
                                // inside the clip.
                                obsStartQpc = Qpc.Now;
                                obsRecording = true;
                                result.ObsRecordingDuringCapture = true;
                                result.ObsNote = "Recorded with OBS " + obs.ObsVersion;
                                Log.Info("OBS recording started");
                            }
                        }
                        catch (Exception ex)
                        {
                            result.ObsNote = "OBS not recording: " + ex.Message;
                            Log.Warn(result.ObsNote);
                            obs?.Dispose();
                            obs = null;
                        }
                    }

                    // Counts down one second per step; an abort stops the countdown and fails the
                    // pass.
                    for (int s = leadIn; s > 0 && !_abort; s--)
                    {
                        Report(RunPhase.LeadIn, "Capture starts in " + s + repTxt, routeName);
                        if (cfg.StatusOverlay)
                        {
                            // The status overlay shows the count until the last second, then gives
                            // way to the live overlay or hides.
                            if (s > 1) Ov(OverlayMode.Status, "Capture in " + s, routeName, GameWindow());
                            else if (!cfg.LiveOverlay) Ov(OverlayMode.Hidden);
                        }
                        Thread.Sleep(1000);
                    }
                    if (_abort) throw new Exception("Aborted.");

                    // Routes send input to the foreground window, so the game gets one focus
                    // attempt and 250 ms to take it. If it still isn't in front, the pass fails
                    // and no keys are sent.
                    if (route != null && !Win32Input.IsForegroundPid(GamePid()))
                    {
                        Win32Input.Focus(GameWindow());
                        Thread.Sleep(250);
                    }
                    if (route != null && !Win32Input.IsForegroundPid(GamePid()))
                        throw new Exception("Couldn't bring the game to the front, so the route was not played.");

                    // Two rising tones signal that the capture is starting.
                    Beep(cfg, (988, 90), (1319, 140));
                    sampler = new TelemetrySampler(_game.Id);
                    sampler.Start();
                    // q0 and q1 bound the capture window in QPC ticks; frame selection and all gap
                    // and coverage checks use them.
                    long q0 = Qpc.Now;
                    feed?.MarkCaptureStart(q0);
                    if (cfg.LiveOverlay) Ov(OverlayMode.Live, job.Label, "", GameWindow(), feed, duration, q0);
                    else Ov(OverlayMode.Hidden);
                    if (obs != null && obsRecording)
                    {
                        // Seconds from the start of the OBS recording to the capture start,
                        // rounded to 2 places; 3.4567 s becomes 3.46.
                        result.ObsClipOffsetSec = Math.Round(Qpc.ToMs(q0 - obsStartQpc) / 1000.0, 2);
                        if (cfg.ObsChapters)
                        {
                            var client = obs;
                            string label = job.Label;
                            // The chapter marker is sent in the background so it doesn't delay the
                            // capture window.
                            Task.Run(() => client.TryChapter("Capture start · " + label));
                        }
                    }

                    var sw = Stopwatch.StartNew();
                    string? routeError = null;
                    _capturing = true;
                    // Reports remaining time and the progress fraction about every 250 ms, as five
                    // 50 ms sleeps that each recheck the flag. Example: a 60 s window at 12.3 s
                    // elapsed shows "48 s left" with progress 0.205.
                    var progress = new Thread(() =>
                    {
                        while (_capturing)
                        {
                            double elapsed = sw.Elapsed.TotalSeconds;
                            Report(RunPhase.Capturing, "Capturing" + repTxt,
                                Math.Max(0, Math.Ceiling(duration - elapsed)) + " s left  ·  " + routeName,
                                Math.Min(1, elapsed / duration));
                            for (int k = 0; k < 5 && _capturing; k++) Thread.Sleep(50);
                        }
                    })
                    { IsBackground = true, Name = "CaptureProgress", Priority = ThreadPriority.BelowNormal };
                    progress.Start();
                    try
                    {
                        if (route != null)
                        {
                            // Play returns false when it stops early. Only a stop that wasn't
                            // caused by an abort or the game exiting is blamed on lost focus.
                            if (!new RoutePlayer().Play(route, StopRoute, GameFocused))
                                routeError = _abort || SafeHasExited(_game) ? null
                                    : "The game lost focus, so the route was stopped (no keys were sent to other apps).";
                        }
                        else
                        {
                            // A manual capture waits the full duration, checking every 50 ms for
                            // an abort or a game exit.
                            while (!_abort && sw.Elapsed.TotalSeconds < duration && !SafeHasExited(_game))
                                Thread.Sleep(50);
                        }
                    }
                    finally
                    {
                        // Stops the progress thread whether the capture ended normally or threw,
                        // waiting at most a second for it.
                        _capturing = false;
                        progress.Join(1000);
                    }

                    long q1 = Qpc.Now;
                    // Telemetry stops as soon as the window closes; sampler is then set to null so
                    // the finally block doesn't stop it again.
                    var telemetry = sampler.Stop();
                    _lastTeleSource = sampler.Source;
                    sampler = null;
                    Beep(cfg, (1319, 90), (988, 220));
                    // The checks come in a fixed order: abort first, then game exit, then a
                    // lost-focus route error.
                    if (_abort) throw new Exception("Aborted.");
                    if (SafeHasExited(_game)) throw new Exception("The game closed during the capture.");
                    if (routeError != null) throw new Exception(routeError);

                    if (cfg.StatusOverlay) Ov(OverlayMode.Status, "Capture complete", "Analysing " + routeName, GameWindow());
                    else Ov(OverlayMode.Hidden);

                    if (obs != null && obsRecording)
                    {
                        if (cfg.ObsChapters) obs.TryChapter("Capture end");
                        // OBS keeps recording for the post-roll seconds before StopRecord is
                        // called; the clip path may come back empty.
                        Thread.Sleep(Math.Max(0, cfg.ObsPostRollSeconds) * 1000);
                        try
                        {
                            result.ObsClipPath = obs.StopRecord(15000) ?? "";
                            // Cleared only when the stop succeeds, so a failed stop is tried once
                            // more in the finally block.
                            obsRecording = false;
                            Log.Info("OBS clip: " + (result.ObsClipPath.Length > 0 ? result.ObsClipPath : "(path not reported)"));
                        }
                        catch (Exception ex)
                        {
                            result.ObsNote = "OBS stop failed: " + ex.Message;
                            Log.Warn(result.ObsNote);
                        }
                    }

                    Report(RunPhase.Analyzing, "Analyzing frames" + repTxt);
                    double sinceEnd = Qpc.ToMs(Qpc.Now - q1);
                    // PresentMon runs for at least 1.5 s past q1 before it is stopped; if 0.4 s
                    // have already passed, this sleeps 1.1 s.
                    if (sinceEnd < 1500) Thread.Sleep((int)(1500 - sinceEnd));
                    pm.StopGracefully(20000);
                    // PresentMon's console output is kept next to the CSV, and failing to write it
                    // doesn't fail the pass.
                    try { File.WriteAllText(Path.Combine(folder, "presentmon_log.txt"), pm.ConsoleOutput); } catch { }

                    // Only presents inside the q0..q1 window are analysed.
                    var selection = PresentMonRunner.Select(PresentMonRunner.ParseCsv(csv), q0, q1);
                    var presents = selection.Presents;
                    // Fewer than 20 frames fails the pass.
                    if (presents.Count < 20)
                        throw new Exception("Too few frames captured (" + presents.Count + "). Is the game minimised or paused?");
                    // Frame-generation handling follows the run's recorded setting and falls back
                    // to the job's.
                    string frameGen = result.Settings?.FrameGen ?? job.Config.FrameGen;
                    result.Stats = FrameStats.Compute(selection, ZalreliaSettings.FrameGenOn(frameGen), ZalreliaSettings.FrameGenFactor(frameGen));

                    double windowMs = Qpc.ToMs(q1 - q0);
                    double leadGap = Qpc.ToMs(presents[0].Qpc - q0);
                    double tailGap = Qpc.ToMs(q1 - presents[presents.Count - 1].Qpc);
                    // A gap counts once it exceeds five median frames or 250 ms, whichever is
                    // larger. A 16.7 ms median gives 83.5 ms, so the 250 ms floor applies, and an
                    // 80 ms median gives 400 ms.
                    double gapLimit = Math.Max(250, 5 * result.Stats.MedianFrameTimeMs);
                    // Coverage is the span from the first frame to the last divided by the window;
                    // when the first frame has no timestamp (Qpc 0), the stats' duration is used
                    // instead. Example: 53.4 s of frames in a 60 s window gives 0.89, which is
                    // below 0.9, so the pass fails as truncated.
                    double coverage = (presents[0].Qpc > 0 ? Qpc.ToMs(presents[presents.Count - 1].Qpc - presents[0].Qpc) : result.Stats.DurationSec * 1000)
                                      / Math.Max(1, windowMs);
                    if (coverage < 0.9)
                        throw new Exception(string.Format("Capture truncated: frames cover only {0:0}% of the {1:0.0} s window (PresentMon stopped early or the game stalled).",
                            coverage * 100, windowMs / 1000));
                    // Lead and tail gaps only add warnings, and only when frames carry timestamps.
                    if (presents[0].Qpc > 0 && leadGap > gapLimit)
                        result.CaptureWarnings.Add(string.Format("No frames for the first {0:0.00} s of the window", leadGap / 1000));
                    if (presents[0].Qpc > 0 && tailGap > gapLimit)
                        result.CaptureWarnings.Add(string.Format("No frames for the last {0:0.00} s of the window", tailGap / 1000));
                    foreach (var w in pm.Warnings())
                        result.CaptureWarnings.Add("PresentMon: " + w);
                    // Warns when the 1% low rests on fewer frames than FrameStats.ReliableTail.
                    if (result.Stats.Tail1Frames < FrameStats.ReliableTail)
                        result.CaptureWarnings.Add(string.Format("Only {0} frames — the 1% low rests on {1} frame(s) (≥ {2} needs {3} frames); use a longer capture",
                            result.Stats.Frames, result.Stats.Tail1Frames, FrameStats.ReliableTail, FrameStats.FramesNeeded(0.01).ToString("N0", Fmt.Inv)));

                    if (result.Stats.FrameGenDetected)
                    {
                        Log.Info("Frame generation: " + result.Stats.FrameGenEvidence + " — FPS and lows use displayed frames; presented avg " +
                                 Fmt.F1(result.Stats.PresentedAvgFps) +
                                 (double.IsNaN(result.Stats.RenderedFps) ? "" : ", rendered " + Fmt.F1(result.Stats.RenderedFps) + " fps (" + result.Stats.RenderedFpsSource + ")"));
                        // Frame generation was seen while the run was set to off, so the settings,
                        // summary, table and label config are switched to "On (detected)".
                        if (result.Settings != null && !ZalreliaSettings.FrameGenOn(result.Settings.FrameGen))
                        {
                            result.CaptureWarnings.Add("Frame generation was ON in the game (" + result.Stats.FrameGenEvidence +
                                ") but the run was set to 'Off' — relabelled 'On (detected)'; FPS and lows use displayed frames. Match the Frame Generation setting next time.");
                            string? oldLabel = result.LabelConfig?.Describe();
                            result.Settings.FrameGen = "On (detected)";
                            result.SettingsSummary = result.Settings.Describe();
                            result.SettingsTable = result.Settings.ToDisplayTable();
                            if (result.LabelConfig != null)
                            {
                                result.LabelConfig.FrameGen = "On (detected)";
                                // Relabel replaces the old generated description with the new one
                                // inside the label.
                                result.Label = BenchConfig.Relabel(result.Label, oldLabel, result.LabelConfig.Describe());
                            }
                        }
                    }
                    else if (result.Stats.FrameGenDeclared)
                    {
                        // Frame generation was declared but not detected, which adds a warning
                        // only; the stats stand.
                        result.CaptureWarnings.Add("Frame generation is set to '" + frameGen + "' but no generated frames were seen (presents neither pair up nor alternate) — check it's on in the game menu. " +
                            (result.Stats.MetricBasis == "displayed"
                                ? "FPS and lows use displayed frames, which match the presented ones when nothing is generated."
                                : "FPS and lows use presented frames (the capture has no displayed-frame data)."));
                    }

                    var ran = result.Settings ?? job.Config;
                    // A CPU-limited verdict is reworded when a frame limiter or V-Sync is set.
                    // Failing that, it is also reworded when Reflex is set to anything other than
                    // Off or n/a.
                    if (result.Stats.Bottleneck == "CPU-limited" && (ran.FrameRateLimit > 0 || ran.VSync == 1))
                        result.Stats.Bottleneck = "Frame-capped (limiter / V-Sync)";
                    else if (result.Stats.Bottleneck == "CPU-limited" && !string.IsNullOrEmpty(ran.Reflex) && ran.Reflex != "Off" && ran.Reflex != "n/a")
                        result.Stats.Bottleneck = "CPU-limited or Reflex-paced";

                    foreach (var w in result.CaptureWarnings) Log.Warn("Capture: " + w);

                    // Stored frame times follow the metric basis: display-change intervals,
                    // without NaN or non-positive values, for the displayed basis, and present
                    // intervals otherwise. Each is rounded to 3 decimals.
                    result.FrameTimes = (result.Stats.MetricBasis == "displayed"
                            ? selection.DisplayRows.Select(f => f.MsBetweenDisplayChange).Where(v => !double.IsNaN(v) && v > 0)
                            : presents.Select(f => f.MsBetweenPresents))
                        .Select(v => Math.Round(v, 3)).ToList();
                    // The FPS series comes from those same frame times, rounded to 2 decimals.
                    result.FpsSeries = FrameStats.FpsSeries(result.FrameTimes, 500).Select(v => Math.Round(v, 2)).ToList();
                    result.TelemetrySamples = telemetry;
                    result.Telemetry = TelemetrySummary.From(telemetry, _lastTeleSource);
                    // Files are written now; FinishInstance and CheckTrends later save the run
                    // again with ResultStore.Save when its verdict or warnings change.
                    ResultStore.SaveFiles(result);
                    Log.Info(string.Format("{0}: {1} — avg {2} fps, 1% low {3} fps ({4} frames)",
                        warmup ? "Warm-up done" : "Run done", result.DisplayName, Fmt.F1(result.Stats.AvgFps), Fmt.F1(result.Stats.P1Fps), result.Stats.Frames));

                    if (cfg.StatusOverlay)
                    {
                        // The reliability note appears only when it isn't OK, together with the
                        // 0.2% tail frame count.
                        string reliability = FrameStats.Reliability(result.Stats.Tail02Frames);
                        Ov(OverlayMode.Result,
                            (warmup ? "Warm-up: " : "") + Fmt.F1(result.Stats.AvgFps) + " FPS average" + (warmup ? " (not counted)" : ""),
                            "1% low " + Fmt.F1(result.Stats.P1Fps) + "  ·  0.2% low " + Fmt.F1(result.Stats.P02Fps)
                            + (reliability == "OK" ? "" : " (" + reliability + ", " + result.Stats.Tail02Frames + " frames)")
                            + (result.Stats.MetricBasis == "displayed" ? "  ·  displayed frames" : "")
                            + "  ·  " + Fmt.F2(result.Stats.AvgFrameTimeMs) + " ms",
                            GameWindow());
                        // Leaves the result on screen for 3 s before the finally block hides the
                        // overlay.
                        Thread.Sleep(3000);
                    }
                }
                catch
                {
                    // On any failure, a FAILED.txt marker is left in the run folder and the
                    // exception is rethrown to the caller.
                    _capturing = false;
                    try { File.WriteAllText(Path.Combine(folder, "FAILED.txt"), DateTime.Now + " — this run did not complete; see GalriTix.log."); } catch { }
                    throw;
                }
                finally
                {
                    // Runs on every exit: it clears the progress flag and stops a sampler still
                    // running, disposes the live feed, stops any OBS recording this pass started,
                    // and hides the overlay.
                    _capturing = false;
                    try { sampler?.Stop(); } catch { }
                    feed?.Dispose();
                    if (obs != null)
                    {
                        if (obsRecording)
                        {
                            try { result.ObsClipPath = obs.StopRecord(15000) ?? ""; } catch { }
                        }
                        obs.Dispose();
                    }
                    Ov(OverlayMode.Hidden);
                }
            }
            return result;
        }

        BenchConfig EffectiveFor(BenchJob job)
        {
            // The read-back settings are used only when resolving the job's keep values against
            // them reproduces their signature exactly; otherwise the job's config is cloned.
            var effective = _effective != null && _effective.Signature() == job.Config.ResolveKeeps(_effective).Signature()
                ? _effective.Clone()
                : job.Config.Clone();
            // Upscaler, frame generation and Reflex always come from the job, whichever config was
            // chosen.
            effective.Upscaler = job.Config.Upscaler;
            effective.FrameGen = job.Config.FrameGen;
            effective.Reflex = job.Config.Reflex;
            return effective;
        }

        /// <summary>
        /// Keeps the last n characters with a leading ellipsis, so 1000 characters with n = 600
        /// become "…" plus the final 600.
        /// </summary>
        static string Last(string s, int n) => s.Length > n ? "…" + s.Substring(s.Length - n) : s;

        bool GameAlive()
        {
            // A live tracked process is enough. Otherwise GameLocator is asked for a current game
            // process, which becomes _game, so callers may find _game replaced.
            if (!SafeHasExited(_game)) return true;
            var found = GameLocator.FindGameProcess();
            if (found == null) return false;
            if (_game != null && found.Id != _game.Id)
                Log.Info("Game process changed " + _game.Id + " → " + found.Id);
            _game = found;
            return true;
        }

        static bool SafeHasExited(Process? p)
        {
            // A null process, or one whose state can't be read, counts as exited.
            try { return p == null || p.HasExited; }
            catch { return true; }
        }

        void Launch(AppConfig cfg)
        {
            if (cfg.Launch == LaunchMethod.Steam)
            {
                string uri = string.IsNullOrWhiteSpace(cfg.LaunchArgs)
                    ? "steam://rungameid/" + cfg.SteamAppId
                    : "steam://run/" + cfg.SteamAppId + "//" + Uri.EscapeDataString(cfg.LaunchArgs.Trim()) + "/";
                Process.Start(new ProcessStartInfo("explorer.exe", "\"" + uri + "\"") { UseShellExecute = false });
                return;
            }
            // A direct launch uses shell execute with the exe's folder as the working directory.
            Process.Start(new ProcessStartInfo(cfg.GameExe, cfg.LaunchArgs ?? "")
            {
                UseShellExecute = true,
                WorkingDirectory = Path.GetDirectoryName(cfg.GameExe),
            });
        }

        Process? WaitForGame(int timeoutSec)
        {
            // Polls every 500 ms until the game is accepted or the timeout or an abort ends the
            // wait; null means none was accepted.
            var sw = Stopwatch.StartNew();
            Process? seen = null;
            double seenAt = 0;
            while (!_abort && sw.Elapsed.TotalSeconds < timeoutSec)
            {
                var p = GameLocator.FindGameProcess();
                if (p != null)
                {
                    string path = "";
                    // Reading MainModule can throw; the path then stays empty and only the window
                    // rule below applies.
                    try { path = p.MainModule?.FileName ?? ""; } catch { }
                    // A process whose main module path contains a folder named platform is
                    // accepted at once.
                    if (path.IndexOf("\\platform\\", StringComparison.OrdinalIgnoreCase) >= 0) return p;
                    // A new process ID restarts the 8 s settle timer.
                    if (seen == null || seen.Id != p.Id)
                    {
                        seen = p;
                        seenAt = sw.Elapsed.TotalSeconds;
                    }
                    try
                    {
                        p.Refresh();
                        // Otherwise the process needs a main window and must have been seen for
                        // over 8 s; one first seen at 3 s is accepted on the first poll after 11 s
                        // that finds a window.
                        if (p.MainWindowHandle != IntPtr.Zero && sw.Elapsed.TotalSeconds - seenAt > 8) return p;
                    }
                    catch { }
                }
                Thread.Sleep(500);
            }
            return null;
        }

        bool WaitNoGame(int timeoutSec)
        {
            var sw = Stopwatch.StartNew();
            // Returns true only after two checks 1.5 s apart both find no game running.
            while (sw.Elapsed.TotalSeconds < timeoutSec)
            {
                if (!GameLocator.IsRunning())
                {
                    Thread.Sleep(1500);
                    if (!GameLocator.IsRunning()) return true;
                }
                // An abort cuts the wait short only for timeouts over 100 s, such as the 300 s and
                // 120 s waits; shorter waits run on.
                if (_abort && timeoutSec > 100) return false;
                Thread.Sleep(500);
            }
            // After the timeout, one last check decides the result.
            return !GameLocator.IsRunning();
        }

        /// <summary>Closes the game (gracefully first unless forced), kills any leftovers, and returns true for a clean exit.</summary>
        public static bool CloseGame(Process game, CloseMode mode)
        {
            bool graceful = false;
            try
            {
                // A graceful close asks the main window to close and then waits up to 25 s for the
                // exit; Force skips straight to killing.
                if (game != null && !game.HasExited && mode == CloseMode.Graceful)
                {
                    game.Refresh();
                    // graceful becomes true only if CloseMainWindow succeeded and the process
                    // exited within that wait.
                    if (game.CloseMainWindow() && SpinWait.SpinUntil(() => SafeHasExited(game), 25000)) graceful = true;
                }
            }
            catch { }
            // Whatever happened above, every remaining game process is killed, with up to 10 s for
            // each to exit, so no game process is left running either way.
            foreach (var p in GameLocator.AllGameProcesses())
            {
                try
                {
                    if (!p.HasExited)
                    {
                        p.Kill();
                        p.WaitForExit(10000);
                    }
                }
                catch { }
            }
            Log.Info(graceful ? "Game closed cleanly" : "Game force-closed");
            return graceful;
        }
    }
}
