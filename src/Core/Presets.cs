using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;

namespace GalriTix.Core
{
    /// <summary>Everything on the Benchmark page under one name: settings, route, length and passes.</summary>
    public class BenchPreset
    {
        public string Name { get; set; } = "";
        public string Note { get; set; } = "";
        public BenchConfig Bench { get; set; } = new BenchConfig();
        public RunOptions Run { get; set; } = new RunOptions();
        /// <summary>The resolution is the loading PC's desktop size (Bench holds 0 x 0).</summary>
        public bool DesktopResolution { get; set; }
        [ScriptIgnore]
        public bool BuiltIn { get; set; }
        /// <summary>The user preset's file; empty for a built-in one.</summary>
        [ScriptIgnore]
        public string FilePath { get; set; } = "";

        /// <summary>A copy of the settings; a desktop-resolution preset takes deskW x deskH when known.</summary>
        public BenchConfig Resolve(int deskW, int deskH)
        {
            var c = (Bench ?? new BenchConfig()).Clone();
            if (DesktopResolution && deskW > 0 && deskH > 0) { c.ResX = deskW; c.ResY = deskH; }
            return c;
        }

        /// <summary>A copy of the run options; a relative route file is taken from beside GalriTix.exe.</summary>
        public RunOptions ResolveRun()
        {
            var r = (Run ?? new RunOptions()).Clone();
            if (!string.IsNullOrEmpty(r.RouteFile) && !Path.IsPathRooted(r.RouteFile))
                r.RouteFile = Path.Combine(AppPaths.Root, r.RouteFile);
            return r;
        }

        public override string ToString() => Name;
    }

    /// <summary>The built-in presets (the project's passes) and the user's own, Presets\&lt;name&gt;.json.</summary>
    public static class Presets
    {
        /// <summary>The built-in presets first, then the user's, sorted by name.</summary>
        public static List<BenchPreset> LoadAll()
        {
            var list = BuiltIns();
            var mine = new List<BenchPreset>();
            foreach (var f in Directory.GetFiles(AppPaths.Presets, "*.json"))
            {
                var p = Json.Load<BenchPreset>(f);   // an unreadable file is logged and skipped
                if (p == null) continue;
                if (string.IsNullOrWhiteSpace(p.Name)) p.Name = Path.GetFileNameWithoutExtension(f);
                p.BuiltIn = false;
                p.FilePath = f;
                mine.Add(p);
            }
            list.AddRange(mine.OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase));
            return list;
        }

        public static string PathFor(string name) => Path.Combine(AppPaths.Presets, Fmt.SafeFile(name) + ".json");

        public static void Save(BenchPreset p)
        {
            var file = PathFor(p.Name);
            Json.Save(file, p);
            p.FilePath = file;
        }

        /// <summary>User presets only: deletes the preset's file.</summary>
        public static void Delete(BenchPreset p)
        {
            var file = string.IsNullOrEmpty(p.FilePath) ? PathFor(p.Name) : p.FilePath;
            if (File.Exists(file)) File.Delete(file);
        }

        /// <summary>
        /// The project's passes: same route, length and pass count, so their results line up; each takes
        /// the PC's desktop resolution in fullscreen, uncapped, V-Sync off.
        /// </summary>
        static List<BenchPreset> BuiltIns()
        {
            BenchPreset Pass(string name, string note, int preset, int rt, int sr, int hair) => new BenchPreset
            {
                Name = name, Note = note, BuiltIn = true, DesktopResolution = true,
                Bench = new BenchConfig
                {
                    Preset = preset, RayTracing = rt, SrMode = sr, Hair = hair, WindowMode = 0, VSync = 0,
                    FrameRateLimit = 0, Upscaler = "TSR", FrameGen = "Off", Reflex = "Off"
                },
                Run = new RunOptions { Route = RouteKind.Manual, DurationSeconds = 80, Repetitions = 3, Trigger = StartTrigger.Hotkey, WarmupPass = true },
            };
            return new List<BenchPreset>
            {
                Pass("Pass A — High · TSR Native · 80 s × 3",
                     "Set in the game menu: TSR, Frame Generation Off, Reflex Off", 2, 0, 4, 0),
                Pass("Pass B — Low · TSR Performance · 80 s × 3",
                     "Handhelds and low-end PCs. Set in the game menu: TSR Performance, Frame Generation Off", 0, 0, 1, 0),
                Pass("Pass C — Ultra · RT High · TSR Quality · 80 s × 3",
                     "Set in the game menu: TSR Quality, Ray Tracing High, Frame Generation Off", 4, 2, 3, 1),
            };
        }
    }
}
