/*
 * Round-trips a user preset through Presets: it saves one, loads the full list, checks the saved
 * settings and run options come back intact, then deletes it. The test also checks that the user
 * preset sits after the built-ins in the list. Because it has a desktop resolution, it takes the
 * screen size it is handed. The finally block removes the file even when an assertion fails first.
 */
using System;
using System.IO;
using System.Linq;
using GalriTix.Core;
using Xunit;

namespace GalriTix.Tests
{
    /// <summary>Presets live in the app folder's Presets (the test bin folder here).</summary>
    [Collection("AppFolder")]
    public class PresetsTests
    {
        [Fact]
        public void UserPresetSavesLoadsAndDeletesBesideTheBuiltIns()
        {
            // A random suffix keeps the name from matching any preset already in the folder, and
            // so from clashing with a built-in.
            string name = "Zz handheld " + Guid.NewGuid().ToString("N").Substring(0, 8);
            var bench = new BenchConfig { Preset = 1, RayTracing = 0, SrMode = 1, Upscaler = "FSR", FrameRateLimit = 40 };
            bench.Details["gq.Ind.TextureQualityLevel"] = 3;
            var p = new BenchPreset
            {
                Name = name, Note = "FSR Performance in the menu", Bench = bench, DesktopResolution = true,
                Run = new RunOptions { Route = RouteKind.CameraPan, DurationSeconds = 45, Repetitions = 2 },
            };
            try
            {
                Presets.Save(p);
                var all = Presets.LoadAll();
                int builtIns = all.Count(x => x.BuiltIn);
                Assert.True(builtIns > 0);
                // All of the first builtIns entries are built-in, so the built-ins come first in
                // the list and user presets follow them.
                Assert.All(all.Take(builtIns), x => Assert.True(x.BuiltIn));
                var back = all.Single(x => x.Name == name);
                Assert.False(back.BuiltIn);
                Assert.Equal(Presets.PathFor(name), back.FilePath);
                // Both the signature and the description are compared, so the saved Details entry
                // and upscaler settings must survive the round trip.
                Assert.Equal(bench.Signature(), back.Bench.Signature());
                Assert.Equal(bench.Describe(), back.Bench.Describe());
                Assert.Equal(RouteKind.CameraPan, back.ResolveRun().Route);
                // With DesktopResolution set, resolving against a 1280×800 screen must yield
                // exactly those dimensions.
                var onThisPc = back.Resolve(1280, 800);
                Assert.Equal(1280, onThisPc.ResX);
                Assert.Equal(800, onThisPc.ResY);

                Presets.Delete(back);
                // After Delete, both the file and the list entry must be gone.
                Assert.False(File.Exists(back.FilePath));
                Assert.DoesNotContain(Presets.LoadAll(), x => x.Name == name);
            }
            finally { File.Delete(Presets.PathFor(name)); }
        }
    }
}
