/*
 * Builds synthetic runs tagged with a fresh machine name and saves them through ResultStore into
 * the real Results folder. Every test reads back only the runs with that machine name, so other
 * runs in the shared folder never affect the results. The tests cover deleting a run, the all-runs
 * CSV, a failed export reported in the UI, the per-configuration sheet summary, the zip export,
 * Compare's grouping and the pass-trend text. Dispose deletes every folder a test made and the
 * export files named after the machine.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using GalriTix.Core;
using GalriTix.UI;
using Xunit;

namespace GalriTix.Tests
{
    /// <summary>The Results and Compare pages' jobs on runs saved in the app folder's Results, each test's
    /// runs on a machine of their own; they are removed after the test.</summary>
    [Collection("AppFolder")]
    public class ResultsTests : IDisposable
    {
        /// <summary>
        /// The unique machine name filters this instance's runs and names its export files.
        /// </summary>
        readonly string _pc = "TEST-" + Guid.NewGuid().ToString("N").Substring(0, 8);
        readonly List<string> _made = new List<string>();

        public void Dispose()
        {
            // xUnit creates a new instance for each test, so this cleanup runs after every test.
            foreach (var d in _made) if (Directory.Exists(d)) Directory.Delete(d, true);
            foreach (var ext in new[] { ".csv", ".zip" }) File.Delete(Path.Combine(AppPaths.Exports, _pc + ext));
        }

        /// <summary>A pass of the given preset, minute minutes into today, with every 40th frame twice as long.</summary>
        RunResult Run(int minute, int preset, double frameMs)
        {
            // 400 frames, where i = 0, 40, …, 360 take twice frameMs: ten slow frames in all.
            var frames = Enumerable.Range(0, 400).Select(i => i % 40 == 0 ? 2 * frameMs : frameMs).ToList();
            var cfg = new BenchConfig { Preset = preset };
            return new RunResult
            {
                Label = cfg.Describe(), Started = DateTime.Today.AddMinutes(minute), Route = "Camera pan",
                Settings = cfg, System = new SystemInfo { Machine = _pc }, Stats = FrameStats.Compute(frames), FrameTimes = frames,
            };
        }

        /// <summary>Saves the pass as the runner does.</summary>
        RunResult Save(int minute, int preset, double frameMs)
        {
            var r = Run(minute, preset, frameMs);
            // The folder comes from the label, and the Id is its last path segment, as the runner
            // sets them.
            _made.Add(r.Folder = ResultStore.NewFolder(r.Label));
            r.Id = Path.GetFileName(r.Folder);
            ResultStore.Save(r);
            return r;
        }

        List<RunResult> Mine() => ResultStore.LoadAll().Where(r => r.System.Machine == _pc).ToList();

        [Fact]
        public void DeletedRunLeavesItsFolderAndTheList()
        {
            var keep = Save(0, 1, 16.7);
            var gone = Save(1, 1, 16.7);

            // The run is deleted through the reloaded copy, not the one held in memory.
            ResultStore.Delete(Mine().Single(r => r.Id == gone.Id));
            Assert.False(Directory.Exists(gone.Folder));
            Assert.Equal(new[] { keep.Id }, Mine().Select(r => r.Id));
        }

        [Fact]
        public void ExportAllWritesTheHeaderAndOneRowARunOldestFirst()
        {
            // The later run is saved first, so the oldest-first order must come from the sort, not
            // from the save order.
            Save(5, 1, 16.7);
            Save(2, 3, 25);
            // As Results → Export all hands them over: oldest first.
            var runs = Mine().OrderBy(r => r.Started).ToList();
            string path = Path.Combine(AppPaths.Exports, _pc + ".csv");
            ResultStore.ExportCsv(runs, path);

            var lines = File.ReadAllLines(path);
            Assert.Equal(string.Join(",", ResultStore.CsvHeader), lines[0]);
            // The last CSV field of each row is the run's folder, and the rows follow the order of
            // the list handed over.
            Assert.Equal(runs.Select(r => r.Folder), lines.Skip(1).Select(l => ResultStore.SplitCsv(l).Last()));
        }

        [Fact]
        public void ExportAllToAFileThatCantBeWrittenSaysSoInTheStatus()
        {
            using var f = new MainForm();
            f.Show();
            f.ShowPage(2);
            // The save dialog is answered as a user would: a name in a folder nothing may write to, then Save.
            using var answer = new Timer { Interval = 200 };
            // A modal dialog keeps pumping messages, so this timer still fires while the save
            // dialog blocks. It waits until a visible form other than the main form appears, then
            // stops itself so it answers only once.
            answer.Tick += (s, e) =>
            {
                var dlg = Application.OpenForms.Cast<Form>().FirstOrDefault(x => x != f && x.Visible);
                if (dlg == null) return;
                answer.Stop();
                dlg.ActiveControl.Text = "/proc/" + _pc + ".csv";
                // The ampersand is stripped because it marks a mnemonic in button text.
                All(dlg).OfType<Button>().First(b => b.Text.Replace("&", "") == "Save").PerformClick();
            };
            answer.Start();
            // A click on the page's button, as the mouse gives it.
            var export = All(f.Results).OfType<FlatButton>().Single(b => b.Text == "Export all runs");
            // The protected OnClick is reached by reflection so the button's Click handlers run as
            // they would for a mouse click.
            typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(export, new object[] { EventArgs.Empty });
            // The failure must show up as a status label anywhere on the form, not as an
            // exception.
            Assert.Contains(All(f).OfType<Label>(), l => l.Text == "Export failed");
            f.Close();
        }

        /// <summary>
        /// Depth-first walk yielding every descendant control, each parent before its children.
        /// </summary>
        static IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(k => new[] { k }.Concat(All(k)));

        [Fact]
        public void SheetSummaryPoolsThePassesOfAConfigurationIntoOneRow()
        {
            // Two passes of preset 1 pool into one row (2 passes, 2×400 = 800 frames); preset 3
            // gives one row of 400 frames.
            Save(0, 1, 16.7);
            Save(1, 1, 18);
            Save(2, 3, 25);

            string path = SheetSummary.Write(SheetSummary.BuildAll(), out _);
            // Column 2 of the sheet holds the machine name, which picks out this test's rows.
            var rows = File.ReadAllLines(path).Select(ResultStore.SplitCsv).Where(f => f[2] == _pc).ToList();
            // Looks up each column by its header name rather than a fixed index.
            Func<string, IEnumerable<string>> col = name => rows.Select(f => f[Array.IndexOf(ConfigSummary.Header, name)]);
            Assert.Equal(new[] { "2", "1" }, col("passes"));
            Assert.Equal(new[] { "800", "400" }, col("frames_total"));
            Assert.Equal(new[] { "pooled frames of 2 passes", "pooled frames of 1 pass" }, col("lows_basis"));
        }

        [Fact]
        public void ExportForClaudeZipsTheRunsTheSheetsAndTheLogWithoutRawFrames()
        {
            var runs = new[] { Save(0, 1, 16.7), Save(1, 3, 25) };
            // A raw PresentMon file is written beside the first run to check that the zip leaves
            // it out.
            File.WriteAllText(Path.Combine(runs[0].Folder, "frames_presentmon.csv"), "Application,ProcessID\n");
            // The sheet is regenerated and a line is logged so that both files exist to be zipped.
            SheetSummary.Regenerate(out _);
            Log.Info("Export test");

            string zip = ResultExport.Write(runs, false, Path.Combine(AppPaths.Exports, _pc + ".zip"));
            using (var z = new ZipArchive(File.OpenRead(zip)))
            {
                var names = z.Entries.Select(e => e.FullName).ToList();
                string root = _pc + "/";
                foreach (var r in runs)
                {
                    string dir = root + "Results/" + r.Id + "/";
                    // Each run's folder in the zip must hold exactly series.json and summary.json.
                    Assert.Equal(new[] { "series.json", "summary.json" }, names.Where(n => n.StartsWith(dir)).Select(n => n.Substring(dir.Length)).OrderBy(n => n));
                }
                Assert.Contains(root + "all_runs.csv", names);
                Assert.Contains(root + "sheet_summary.csv", names);
                Assert.Contains(root + "GalriTix.log", names);
            }
        }

        [Fact]
        public void CompareCombinesThePassesOfOneSetting()
        {
            // Compare's "Combine passes of the same configuration" groups the picked runs by this key.
            var groups = new[] { Run(0, 1, 16.7), Run(1, 1, 18), Run(2, 3, 25) }.GroupBy(RunGrouping.Key);
            // The two preset-1 runs share a key despite different frame times; the preset-3 run
            // stands alone.
            Assert.Equal(new[] { 2, 1 }, groups.Select(g => g.Count()));
        }

        [Fact]
        public void PassTrendNamesRisingPassesOnly()
        {
            // The three values rise each time, and (245.6 − 231.0) / 231.0 ≈ 6.3% shows as +6%.
            Assert.Equal("rising: 231.0 → 238.1 → 245.6 fps (+6%)", PassTrend.Describe(new[] { 231.0, 238.1, 245.6 }));
            // A steady rise of under 1% in all is expected to give no text, and so are two passes
            // even with a 6% rise.
            Assert.Equal("", PassTrend.Describe(new[] { 240.0, 241.2, 242.0 }));
            Assert.Equal("", PassTrend.Describe(new[] { 231.0, 245.6 }));
        }
    }
}
