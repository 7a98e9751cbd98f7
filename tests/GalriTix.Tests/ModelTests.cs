using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GalriTix.Core;
using Xunit;

namespace GalriTix.Tests
{
    /// <summary>config.json and the run store. Both live in the app folder (the test bin folder
    /// here), so these tests share one collection with every other test that writes there.</summary>
    [Collection("AppFolder")]
    public class ModelTests
    {
        /// <summary>Runs the body with config.json put aside, restoring it afterwards.</summary>
        static void WithConfigFile(Action body)
        {
            string path = AppPaths.ConfigFile, keep = path + ".modeltests";
            if (File.Exists(path)) File.Copy(path, keep, true);
            try { body(); }
            finally
            {
                File.Delete(path);
                if (File.Exists(keep)) File.Move(keep, path);
            }
        }

        [Fact]
        public void ConfigChangesSurviveSaveAndLoad()
        {
            WithConfigFile(() =>
            {
                var c = AppConfig.Load();
                c.LeadInSeconds = 7;
                c.CloseAfterRun = CloseMode.LeaveRunning;
                c.ObsHost = "192.168.1.20";
                c.BootSequence = "wait 5\nkey ENTER\n";
                c.LastRun = new RunOptions { Route = RouteKind.CameraPan, DurationSeconds = 90, Label = "pan test" };
                c.Save();

                var back = AppConfig.Load();
                Assert.Equal(7, back.LeadInSeconds);
                Assert.Equal(CloseMode.LeaveRunning, back.CloseAfterRun);
                Assert.Equal("192.168.1.20", back.ObsHost);
                Assert.Equal("wait 5\nkey ENTER\n", back.BootSequence);
                Assert.Equal(RouteKind.CameraPan, back.LastRun.Route);
                Assert.Equal(90, back.LastRun.DurationSeconds);
                Assert.Equal("pan test", back.LastRun.Label);
            });
        }

        [Fact]
        public void CorruptConfigGivesDefaults()
        {
            WithConfigFile(() =>
            {
                // A file zero-filled by a crash mid-write.
                File.WriteAllBytes(AppPaths.ConfigFile, new byte[64]);
                var c = AppConfig.Load();
                Assert.Equal(3, c.LeadInSeconds);
                Assert.Equal(240, c.GameStartTimeoutSeconds);
                Assert.Equal("4115450", c.SteamAppId);
                Assert.Equal(4455, c.ObsPort);
                Assert.Equal(LaunchMethod.Steam, c.Launch);
                Assert.Equal(AppPaths.PresentMonDefault, c.PresentMonPath);
                Assert.Null(c.BootSequence);
            });
        }

        [Fact]
        public void SavedRunIsLoadedWithItsSeriesOverrideAndCsvRow()
        {
            var frames = Enumerable.Range(0, 600).Select(i => i % 50 == 0 ? 33.3 : 16.7).ToList();
            string label = "Model test " + Guid.NewGuid().ToString("N").Substring(0, 8);
            var run = new RunResult
            {
                Folder = ResultStore.NewFolder(label),
                Label = label,
                Started = DateTime.Now,
                Route = "Manual (10 s)",
                Repetition = 1,
                RepetitionsTotal = 1,
                System = new SystemInfo { Machine = "TESTPC", Model = "Detected model" },
                Stats = FrameStats.Compute(frames),
                FrameTimes = frames,
                FpsSeries = FrameStats.FpsSeries(frames, 500),
                TelemetrySamples = new List<TelemetrySample> { new TelemetrySample { T = 0.5, GpuUtil = 97 } },
            };
            run.Id = Path.GetFileName(run.Folder);
            try
            {
                ResultStore.Save(run);
                ResultStore.WriteOverride(new[] { run }, "My handheld", label: "Renamed run");

                var loaded = ResultStore.LoadAll().Single(r => r.Id == run.Id);
                Assert.Equal(run.Folder, loaded.Folder);
                // The series stay out of summary.json until LoadSeries reads series.json.
                Assert.False(loaded.SeriesLoaded);
                Assert.Empty(loaded.FrameTimes);
                Assert.Equal("Renamed run", loaded.Label);
                Assert.Equal("My handheld", loaded.System.Model);
                Assert.Equal("My handheld", loaded.Override.Device);
                Assert.Equal(run.Stats.Frames, loaded.Stats.Frames);

                ResultStore.LoadSeries(loaded);
                Assert.Equal(frames, loaded.FrameTimes);
                Assert.Equal(run.FpsSeries, loaded.FpsSeries);
                Assert.Equal(97, loaded.TelemetrySamples.Single().GpuUtil);

                var row = File.ReadAllLines(AppPaths.AllRunsCsv).Select(ResultStore.SplitCsv)
                              .Single(f => f.Last() == run.Folder);
                Assert.Equal(ResultStore.CsvHeader.Length, row.Count);
                Assert.Equal(label, row[1]);
                Assert.Equal(run.Stats.Frames.ToString(), row[Array.IndexOf(ResultStore.CsvHeader, "frames")]);
            }
            finally { Directory.Delete(run.Folder, true); }
        }
    }
}
