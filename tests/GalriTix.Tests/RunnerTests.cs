using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using GalriTix.Core;
using Xunit;

namespace GalriTix.Tests
{
    /// <summary>A benchmark session as Start runs it, on the stand-ins that build.sh puts in out/: the game
    /// (started directly, with its settings in a temp folder) and PresentMon. F9 is pressed as soon as a
    /// run waits for it.</summary>
    [Collection("AppFolder")]
    public class RunnerTests : IDisposable
    {
        static readonly string Out = Path.GetFullPath(Path.Combine(AppPaths.Root, "..", "..", "..", "..", "out"));
        readonly string _data = Path.Combine(Path.GetTempPath(), "galritix-runner-" + Guid.NewGuid().ToString("N"));
        readonly string _oldData = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        readonly List<RunResult> _runs = new List<RunResult>();

        public RunnerTests()
        {
            // The game stand-in keeps its settings under $XDG_DATA_HOME.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", _data);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", _oldData);
            foreach (var r in _runs.Where(r => r.Folder != null)) try { Directory.Delete(r.Folder, true); } catch { }
            try { Directory.Delete(_data, true); } catch { }
        }

        [Fact]
        public void EachGameInstanceVerifiesOnlyItsOwnRuns()
        {
            string ini = Path.Combine(_data, "ZALRELIA", "Saved", "Config", "Windows", "GameUserSettings.ini");
            Directory.CreateDirectory(Path.GetDirectoryName(ini));
            File.WriteAllText(ini, "[/Script/Engine.GameUserSettings]\r\n");
            var cfg = new AppConfig
            {
                SettingsIni = ini, GameExe = Path.Combine(Out, "stubs", "steam", "steamapps", "common", "ZALRELIA", "steam", "ZALRELIA.exe"),
                Launch = LaunchMethod.DirectExe, PresentMonPath = Path.Combine(Out, "tools", "PresentMon.exe"),
                LeadInSeconds = 1, GameStartTimeoutSeconds = 30, BeepCues = false, StatusOverlay = false,
            };
            BenchJob Job(int preset) => new BenchJob
            {
                Config = new BenchConfig { Preset = preset }, Rep = 1, RepTotal = 1,
                Options = new RunOptions { DurationSeconds = 2, Repetitions = 1, Trigger = StartTrigger.Hotkey },
            };

            var runner = new BenchmarkRunner();
            var done = new ManualResetEventSlim();
            runner.Status += st => { if (st.Phase == RunPhase.WaitingForHotkey) runner.SignalStart(); };
            runner.RunCompleted += r =>
            {
                if (_runs.Contains(r)) return;
                _runs.Add(r);
                if (_runs.Count > 1) return;
                // The first game crashes once its run is in: it never writes its settings back.
                foreach (var p in GameLocator.AllGameProcesses()) { p.Kill(); while (!p.HasExited) Thread.Sleep(50); }
            };
            runner.SessionFinished += (list, msg) => done.Set();
            runner.StartSession(new List<BenchJob> { Job(4), Job(1) }, cfg);
            Assert.True(done.Wait(TimeSpan.FromSeconds(150)));

            Assert.Equal(2, _runs.Count);
            Assert.All(_runs, r => Assert.Empty(r.Error));
            // The crashed instance can't confirm its run; the second instance rewrote its own settings.
            Assert.StartsWith("Unconfirmed", _runs[0].SettingsVerification);
            Assert.Equal("Verified", _runs[1].SettingsVerification);
        }
    }
}
