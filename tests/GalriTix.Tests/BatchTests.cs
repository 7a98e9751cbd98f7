using System.Collections.Generic;
using System.Linq;
using GalriTix.Core;
using GalriTix.UI;
using Xunit;

namespace GalriTix.Tests
{
    /// <summary>The Batch page's session: the jobs its Start button hands to MainForm.StartSession.</summary>
    public class BatchTests
    {
        [Fact]
        public void BatchBuildsJobsInOrderAndInterleaved()
        {
            // "Low" has no label of its own, so its runs are labelled with the preset's name;
            // "High" keeps its own label, and its third pass runs alone in the last interleaved round.
            var presets = new List<BenchPreset>
            {
                new BenchPreset { Name = "Low", Bench = new BenchConfig { Preset = 1 }, Run = new RunOptions { Repetitions = 2, DurationSeconds = 30 } },
                new BenchPreset { Name = "High", Bench = new BenchConfig { Preset = 3 }, Run = new RunOptions { Repetitions = 3, DurationSeconds = 45, Label = "High RT" } },
            };

            var inOrder = BatchPage.BuildJobs(presets, false, 1920, 1080);
            var interleaved = BatchPage.BuildJobs(presets, true, 1920, 1080);

            Assert.Equal(new[] { "Low 1/2", "Low 2/2", "High RT 1/3", "High RT 2/3", "High RT 3/3" }, inOrder.Select(Key));
            Assert.Equal(new[] { "Low 1/2", "High RT 1/3", "Low 2/2", "High RT 2/3", "High RT 3/3" }, interleaved.Select(Key));
            // each job carries its own preset's settings and options, in a copy of its own
            foreach (var j in interleaved)
            {
                bool low = j.Label == "Low";
                Assert.Equal(low ? 1 : 3, j.Config.Preset);
                Assert.Equal(low ? 30 : 45, j.Options.DurationSeconds);
            }
            Assert.NotSame(interleaved[0].Config, interleaved[2].Config);
            Assert.NotSame(interleaved[0].Options, interleaved[2].Options);
        }

        static string Key(BenchJob j) => j.Label + " " + j.Rep + "/" + j.RepTotal;
    }
}
