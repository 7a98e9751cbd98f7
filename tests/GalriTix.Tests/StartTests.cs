using System.IO;
using System.Linq;
using System.Windows.Forms;
using GalriTix.Core;
using GalriTix.UI;
using Xunit;

namespace GalriTix.Tests
{
    /// <summary>The program's start: the main window with its five pages, as Program.Main opens it.</summary>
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
    }
}
