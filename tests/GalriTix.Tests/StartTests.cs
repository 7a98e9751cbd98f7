using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using GalriTix.Core;
using GalriTix.UI;
using Xunit;

namespace GalriTix.Tests
{
    /// <summary>The main window, as Program.Main opens it: its five pages, and a run's picture from Results.</summary>
    [Collection("AppFolder")]
    public class StartTests
    {
        [Fact]
        public void MainWindowOpensWithItsFivePagesLaidOut()
        {
            using var f = new MainForm();
            f.Show();
            for (int i = 0; i < 20; i++) Application.DoEvents();
            Page[] pages = { f.Bench, f.Batch, f.Results, f.Compare, f.Setup };
            Assert.Equal(new[] { "Benchmark", "Batch", "Results", "Compare", "Setup" }, pages.Select(p => p.TitleLbl.Text));
            foreach (var p in pages)
            {
                f.ShowPage(System.Array.IndexOf(pages, p));
                for (int i = 0; i < 5; i++) Application.DoEvents();
                Assert.True(p.Visible);
                // every card sits below the title and subtitle, at a height of its own
                Assert.All(p.Inner.Controls.OfType<Card>().Where(c => c.Visible), c => Assert.True(c.Height > 0 && c.Top >= p.SubLbl.Bottom));
            }
            Assert.True(File.Exists(AppPaths.LogFile));
            f.Close();
        }

        [Fact]
        public void CardRowsAreLaidOutBeforeTheWindowShows()
        {
            // The pages fill their cards while the window is built, before it is shown.
            using var f = new MainForm();
            var card = f.Bench.Inner.Controls.OfType<Card>().Single(c => c.Title == "Display");
            // Its height, set by the page's layout while hidden, still takes in all four rows.
            Assert.True(card.Height > card.Controls.Cast<Control>().Max(c => c.Bottom));
        }

        [Fact]
        public void SavedRunSavesAsAnImageWithItsBody()
        {
            var frames = Enumerable.Range(0, 600).Select(i => i % 50 == 0 ? 33.3 : 16.7).ToList();
            var run = new RunResult { Folder = ResultStore.NewFolder("Image test"), Label = "Image test", Started = DateTime.Now,
                                      Stats = FrameStats.Compute(frames), FrameTimes = frames, FpsSeries = FrameStats.FpsSeries(frames, 500) };
            run.Id = Path.GetFileName(run.Folder);
            try
            {
                ResultStore.Save(run);
                using var f = new MainForm();
                f.Show();
                f.ShowResults(run);
                for (int i = 0; i < 20; i++) Application.DoEvents();
                using var bmp = f.Results.RenderCard();
                // The body, between the branded header and footer: its tiles, charts and cards
                // give it more than the panel's one background colour.
                var colours = new HashSet<int>();
                for (int y = Theme.S(76); y < bmp.Height - Theme.S(46); y += 2)
                    for (int x = Theme.S(24); x < bmp.Width - Theme.S(24); x += 2) colours.Add(bmp.GetPixel(x, y).ToArgb());
                Assert.True(colours.Count > 1);
                f.Close();
            }
            finally { Directory.Delete(run.Folder, true); }
        }
    }
}
