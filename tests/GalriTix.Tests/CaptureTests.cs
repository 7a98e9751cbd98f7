using System;
using System.IO;
using System.Linq;
using System.Text;
using GalriTix.Core;
using Microsoft.Win32;
using Xunit;

namespace GalriTix.Tests
{
    /// <summary>PresentMon's CSV and finding the game. The FindGameExe tests rewrite Steam's registry value,
    /// which AppConfig.Load reads, so they share its collection.</summary>
    [Collection("AppFolder")]
    public class CaptureTests : IDisposable
    {
        const string Header = "Application,ProcessID,SwapChainAddress,PresentRuntime,SyncInterval,PresentFlags,AllowsTearing,PresentMode,FrameType," +
            "CPUStartQPC,MsBetweenSimulationStart,MsPCLatency,MsBetweenPresents,MsBetweenDisplayChange,MsInPresentAPI," +
            "MsRenderPresentLatency,MsUntilDisplayed,MsCPUBusy,MsCPUWait,MsGPULatency,MsGPUTime,MsGPUBusy,MsGPUWait," +
            "MsAnimationError,AnimationTime,MsAllInputToPhotonLatency,MsClickToPhotonLatency";
        const long B = 50_000_000_000, Step = 100_000;   // 10 ms apart at 10,000,000 ticks per second

        readonly string _dir = Path.Combine(Path.GetTempPath(), "galritix-capture-" + Guid.NewGuid().ToString("N"));

        public CaptureTests() { Directory.CreateDirectory(_dir); }
        public void Dispose() { try { Directory.Delete(_dir, true); } catch { } }

        static string Row(int pid, long qpc, string frameType, string betweenDisplay) =>
            "ZALRELIA.exe," + pid + ",0x1A2B,DXGI,0,0,1,Hardware: Independent Flip," + frameType + "," + qpc +
            ",NA,NA,10.000," + betweenDisplay + ",0.500" + string.Concat(Enumerable.Repeat(",NA", 12));

        [Fact]
        public void Capture_window_of_the_game_process_feeds_frame_stats()
        {
            // Game (pid 100): presents 0..39, 10 ms apart; every present with i % 10 == 7 never reached
            // the screen (NA), every i % 4 == 0 was shown twice (the driver's generated frame).
            // Another process (pid 200) draws 10 frames inside the window.
            var sb = new StringBuilder(Header + "\r\n");
            for (int i = 0; i < 40; i++)
            {
                long q = B + i * Step;
                sb.Append(Row(100, q, "Application", i % 10 == 7 ? "NA" : "10.000") + "\r\n");
                if (i % 4 == 0) sb.Append(Row(100, q, "AMD_AFMF", "5.000") + "\r\n");
                if (i >= 10 && i < 20) sb.Append(Row(200, q + Step / 2, "Application", "10.000") + "\r\n");
            }
            string csv = Path.Combine(_dir, "frames.csv");
            File.WriteAllText(csv, sb.ToString());

            // The capture window covers presents 5..34.
            var sel = PresentMonRunner.Select(PresentMonRunner.ParseCsv(csv), B + 5 * Step, B + 34 * Step);

            Assert.Equal(30, sel.Presents.Count);
            Assert.All(sel.Presents, f => Assert.Equal(100, f.Pid));
            Assert.Equal(B + 5 * Step, sel.Presents[0].Qpc);
            Assert.Equal(B + 5 * Step + 5_000, sel.Presents[0].PresentQpc);   // + MsInPresentAPI 0.5 ms
            Assert.True(double.IsNaN(sel.Presents[2].MsBetweenDisplayChange)); // present 7: NA
            Assert.True(double.IsNaN(sel.Presents[0].MsGpuBusy));
            Assert.Equal(27 + 7, sel.DisplayRows.Count);   // 3 dropped; 7 repeats (8, 12, …, 32)
            Assert.Equal(7, sel.RepeatedRows);

            var stats = FrameStats.Compute(sel);
            Assert.Equal(30, stats.PresentedFrames);
            Assert.Equal(34, stats.DisplayedFrames);
            Assert.Equal(100.0, stats.PresentedAvgFps, 6);
            Assert.True(stats.FrameGenDetected);
            Assert.Equal(stats.PresentedAvgFps, stats.RenderedFps);
            Assert.Equal("displayed", stats.MetricBasis);
        }

        [Fact]
        public void Capture_without_qpc_stamps_keeps_every_row_and_a_missing_file_reads_empty()
        {
            string csv = Path.Combine(_dir, "noqpc.csv");
            File.WriteAllText(csv, "Application,ProcessID,MsBetweenPresents\nZALRELIA.exe,100,16.6\nZALRELIA.exe,100,16.8\nother.exe,200,NA\n");

            var sel = PresentMonRunner.Select(PresentMonRunner.ParseCsv(csv), B, B + Step);

            Assert.Equal(new[] { 16.6, 16.8 }, sel.Presents.Select(f => f.MsBetweenPresents));
            Assert.Empty(PresentMonRunner.ParseCsv(Path.Combine(_dir, "absent.csv")));
        }

        /// <summary>Points Steam's registry value at a folder for the call, then puts the old value back.</summary>
        static string? WithSteamPath(string steam)
        {
            using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Valve\Steam"))
            {
                object? old = key.GetValue("SteamPath");
                try
                {
                    key.SetValue("SteamPath", steam);
                    return GameLocator.FindGameExe();
                }
                finally
                {
                    if (old != null) key.SetValue("SteamPath", old);
                    else key.DeleteValue("SteamPath", false);
                }
            }
        }

        static string MakeExe(string gameDir)
        {
            string exe = Path.Combine(gameDir, "steam", "ZALRELIA.exe");
            Directory.CreateDirectory(Path.GetDirectoryName(exe));
            File.WriteAllText(exe, "");
            return exe;
        }

        [Fact]
        public void FindGameExe_follows_libraryfolders_and_the_app_manifest()
        {
            string steam = Path.Combine(_dir, "Steam"), lib = Path.Combine(_dir, "Games Library");
            Directory.CreateDirectory(Path.Combine(steam, "steamapps"));
            Directory.CreateDirectory(Path.Combine(lib, "steamapps"));
            File.WriteAllText(Path.Combine(steam, "steamapps", "libraryfolders.vdf"),
                "\"libraryfolders\"\n{\n\t\"0\"\n\t{\n\t\t\"path\"\t\t\"" + steam + "\"\n\t\t\"apps\"\n\t\t{\n\t\t}\n\t}\n" +
                "\t\"1\"\n\t{\n\t\t\"path\"\t\t\"" + lib + "\"\n\t\t\"apps\"\n\t\t{\n\t\t\t\"4115450\"\t\t\"0\"\n\t\t}\n\t}\n}\n");
            File.WriteAllText(Path.Combine(lib, "steamapps", "appmanifest_4115450.acf"),
                "\"AppState\"\n{\n\t\"appid\"\t\t\"4115450\"\n\t\"installdir\"\t\t\"ZALRELIA Game\"\n}\n");
            // A copy in another folder of the same library is not the manifest's one.
            MakeExe(Path.Combine(lib, "steamapps", "common", "Old Copy"));
            string exe = MakeExe(Path.Combine(lib, "steamapps", "common", "ZALRELIA Game"));

            Assert.Equal(exe, WithSteamPath(steam));
        }

        [Fact]
        public void FindGameExe_without_a_manifest_takes_any_game_folder_in_steam_itself()
        {
            string steam = Path.Combine(_dir, "Steam");
            Assert.Null(WithSteamPath(steam));

            string exe = MakeExe(Path.Combine(steam, "steamapps", "common", "ZALRELIA"));
            Assert.Equal(exe, WithSteamPath(steam));
        }
    }
}
