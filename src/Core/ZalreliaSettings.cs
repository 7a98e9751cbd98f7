using System;
using System.Collections.Generic;
using System.Linq;

namespace GalriTix.Core
{
    /// <summary>One graphics detail of the game's menu: its ini key, its menu label and its levels.</summary>
    public class DetailSetting
    {
        public string Key { get; set; } = "";
        public string Label { get; set; } = "";
        public string[] Options { get; set; } = new string[0];
    }

    /// <summary>
    /// The game's menu choices and how the game numbers them in GameUserSettings.ini.
    /// </summary>
    public static class ZalreliaSettings
    {
        /// <summary>
        /// Levels 0..4 are shared with every detail's option list; "Custom" (5) only appears when the
        /// details disagree.
        /// </summary>
        public static readonly string[] PresetNames = { "Low", "Medium", "High", "Very High", "Ultra", "Custom" };
        public static readonly string[] RayTracing = { "Off", "Medium", "High" };
        /// <summary>Mode 4 is native resolution (no upscaling).</summary>
        public static readonly string[] SrModes = { "Ultra Performance", "Performance", "Balanced", "Quality", "Native" };
        public static readonly string[] Upscalers = { "TSR", "DLSS", "FSR", "XeSS" };
        public static readonly string[] FrameGens = { "Off", "DLSS FG 2x", "DLSS MFG 3x", "DLSS MFG 4x", "FSR FG 2x", "XeSS FG 2x" };
        public static readonly string[] Reflex = { "Off", "On", "On + Boost", "n/a" };

        static readonly string[] Levels = PresetNames.Take(5).ToArray();

        /// <summary>The menu's graphics details; Key is the ini key in [/Script/Engine.GameUserSettings].</summary>
        public static readonly List<DetailSetting> Details = new List<DetailSetting>
        {
            new DetailSetting { Key = "gq.Ind.ViewDistanceQualityLevel", Label = "View Distance", Options = Levels },
            new DetailSetting { Key = "gq.Ind.TextureQualityLevel", Label = "Textures", Options = Levels },
            new DetailSetting { Key = "gq.Ind.ShadowQualityLevel", Label = "Shadows", Options = Levels },
            new DetailSetting { Key = "gq.Ind.GlobalIlluminationQualityLevel", Label = "Global Illumination", Options = Levels },
            new DetailSetting { Key = "gq.Ind.ReflectionQualityLevel", Label = "Reflections", Options = Levels },
            new DetailSetting { Key = "gq.Ind.PostProcessQualityLevel", Label = "Post-Processing", Options = Levels },
            new DetailSetting { Key = "gq.Ind.EffectsQualityLevel", Label = "Effects", Options = Levels },
            new DetailSetting { Key = "gq.Ind.FoliageQualityLevel", Label = "Foliage", Options = Levels },
            new DetailSetting { Key = "gq.Ind.ShadingQualityLevel", Label = "Shading", Options = Levels },
        };

        public static readonly (int W, int H)[] CommonResolutions =
        {
            (1280, 720), (1280, 800), (1600, 900), (1920, 1080), (1920, 1200),
            (2560, 1440), (2560, 1600), (3440, 1440), (3840, 2160)
        };

        /// <summary>
        /// Upscaler names of older versions that only ran at native resolution; they are judged with
        /// TSR's numbering at mode 4.
        /// </summary>
        static readonly string[] NativeOnlyNames = { "DLAA", "TAA", "Native", "Off", "None" };

        /// <summary>
        /// The game's own Super Resolution numbers, mode index -> number, for the upscalers it numbers
        /// its own way. Only these are known; the other modes' numbers aren't.
        /// </summary>
        static readonly Dictionary<string, Dictionary<int, int>> OwnNumbers =
            new Dictionary<string, Dictionary<int, int>>(StringComparer.OrdinalIgnoreCase)
            {
                ["DLSS"] = new Dictionary<int, int> { [3] = 2, [4] = 5 },
                ["FSR"] = new Dictionary<int, int> { [3] = 1, [4] = 4 },
            };

        /// <summary>"?" for a key that isn't a detail or a level outside its options.</summary>
        public static string LevelLabel(string key, int level)
        {
            var d = Details.FirstOrDefault(x => x.Key == key);
            return d != null && level >= 0 && level < d.Options.Length ? d.Options[level] : "?";
        }

        /// <summary>Anything other than blank, "Off" or "n/a" is on ("On (detected)" included).</summary>
        public static bool FrameGenOn(string name)
        {
            var n = (name ?? "").Trim();
            return n.Length > 0 && !n.Equals("Off", StringComparison.OrdinalIgnoreCase)
                                && !n.Equals("n/a", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Displayed frames per rendered frame, read from the "2x"/"3x"/"4x" in the name; 0 when unknown.</summary>
        public static int FrameGenFactor(string name)
        {
            if (!FrameGenOn(name)) return 0;
            var m = System.Text.RegularExpressions.Regex.Match(name, @"\b([234])x\b");
            return m.Success ? m.Groups[1].Value[0] - '0' : 0;
        }

        public static bool NativeOnly(string upscaler)
        {
            return NativeOnlyNames.Contains((upscaler ?? "").Trim(), StringComparer.OrdinalIgnoreCase);
        }

        public static bool OwnSrNumbering(string upscaler)
        {
            return OwnNumbers.ContainsKey((upscaler ?? "").Trim());
        }

        /// <summary>The number the game uses for a mode; -1 when it isn't known (or the mode is out of range).</summary>
        public static int GameSrLevel(string upscaler, int mode)
        {
            if (mode < 0 || mode >= SrModes.Length) return -1;
            if (NativeOnly(upscaler)) upscaler = "TSR";
            if (!OwnNumbers.TryGetValue((upscaler ?? "").Trim(), out var map)) return mode;   // TSR and XeSS: the index itself
            return map.TryGetValue(mode, out int level) ? level : -1;
        }

        /// <summary>The mode a game number stands for; -1 when it isn't known.</summary>
        public static int ModeFromGameLevel(string upscaler, int level)
        {
            if (NativeOnly(upscaler)) upscaler = "TSR";
            if (!OwnNumbers.TryGetValue((upscaler ?? "").Trim(), out var map))
                return level >= 0 && level < SrModes.Length ? level : -1;
            foreach (var kv in map)
                if (kv.Value == level) return kv.Key;
            return -1;
        }

        /// <summary>The menu's name for a mode: native is "DLAA" for DLSS and "Native AA" for FSR and XeSS.</summary>
        public static string ModeLabel(string upscaler, int mode)
        {
            if (mode < 0 || mode >= SrModes.Length) return "mode " + mode;
            var u = (upscaler ?? "").Trim();
            if (mode == 4 && u.Equals("DLSS", StringComparison.OrdinalIgnoreCase)) return "DLAA";
            if (mode == 4 && (u.Equals("FSR", StringComparison.OrdinalIgnoreCase) || u.Equals("XeSS", StringComparison.OrdinalIgnoreCase)))
                return "Native AA";
            return SrModes[mode];
        }

        /// <summary>The known game numbers, e.g. "known: 2 = Quality and 5 = DLAA" (no parentheses: it goes inside some).</summary>
        public static string KnownSrLevels(string upscaler)
        {
            var known = Known(upscaler);
            if (known.Count == 0) return "none of its numbers is known yet";
            return "known: " + And(known.Select(kv => kv.Value + " = " + ModeLabel(upscaler, kv.Key)));
        }

        /// <summary>The modes whose game number is known, e.g. "Quality and DLAA".</summary>
        public static string KnownSrModes(string upscaler)
        {
            var known = Known(upscaler);
            return known.Count == 0 ? "none" : And(known.Select(kv => ModeLabel(upscaler, kv.Key)));
        }

        /// <summary>Mode -> game number, in the game's number order.</summary>
        static List<KeyValuePair<int, int>> Known(string upscaler)
        {
            if (NativeOnly(upscaler)) upscaler = "TSR";
            if (!OwnNumbers.TryGetValue((upscaler ?? "").Trim(), out var map))
                return Enumerable.Range(0, SrModes.Length).Select(m => new KeyValuePair<int, int>(m, m)).ToList();
            return map.OrderBy(kv => kv.Value).ToList();
        }

        /// <summary>"A", "A and B", "A, B and C".</summary>
        static string And(IEnumerable<string> items)
        {
            var l = items.ToList();
            return l.Count <= 1 ? string.Join("", l) : string.Join(", ", l.Take(l.Count - 1)) + " and " + l[l.Count - 1];
        }
    }
}
