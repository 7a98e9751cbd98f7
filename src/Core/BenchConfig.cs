using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Script.Serialization;

namespace GalriTix.Core
{
    /// <summary>
    /// The game settings of a run: what it writes into GameUserSettings.ini, plus the in-game choices
    /// (upscaler, frame generation, Reflex) that live in the game's own save and are only recorded.
    /// "Keep" values (-1, or 0 for the resolution) leave the game's current value alone.
    /// </summary>
    public class BenchConfig
    {
        internal const string Section = "/Script/Engine.GameUserSettings";
        internal const string SgSection = "ScalabilityGroups";
        internal const string PresetKey = "gq.OverallQualityLevel";
        internal const string RayTracingKey = "gq.Ind.RayTracingQualityLevel";
        internal const string SrKey = "gq.Ind.ResolutionQualityLevel";
        internal const string HairKey = "gq.Ind.HighQualityHair";

        /// <summary>0..4 a level of ZalreliaSettings.PresetNames, 5 = Custom.</summary>
        public int Preset { get; set; } = 4;
        public int RayTracing { get; set; }
        /// <summary>The mode index (ZalreliaSettings.SrModes); from FromIni, the game's own number as read.</summary>
        public int SrMode { get; set; } = 4;
        /// <summary>-1 keep, 0 off, 1 on.</summary>
        public int Hair { get; set; } = -1;
        /// <summary>-1 keep, 0 fullscreen, 1 borderless, 2 windowed (Unreal's FullscreenMode).</summary>
        public int WindowMode { get; set; } = -1;
        /// <summary>-1 keep, 0 off, 1 on.</summary>
        public int VSync { get; set; } = -1;
        /// <summary>0 keeps the game's resolution.</summary>
        public int ResX { get; set; }
        public int ResY { get; set; }
        /// <summary>-1 keep, 0 off, else the cap in fps.</summary>
        public int FrameRateLimit { get; set; } = -1;
        public string Upscaler { get; set; } = "TSR";
        public string FrameGen { get; set; } = "Off";
        public string Reflex { get; set; } = "Off";
        /// <summary>Detail ini key -> level 0..4; a missing key takes the preset's level.</summary>
        public Dictionary<string, int> Details { get; set; } = new Dictionary<string, int>();

        static readonly string[] WindowModes = { "Fullscreen", "Borderless", "Windowed" };

        [ScriptIgnore]
        public string PresetName => IsCustom ? "Custom" : ZalreliaSettings.PresetNames[Clamp(Preset, 0, 4)];

        /// <summary>True when the preset is Custom or any detail disagrees with it.</summary>
        [ScriptIgnore]
        public bool IsCustom => Preset < 0 || Preset > 4 || ZalreliaSettings.Details.Any(d => LevelOf(d.Key) != Preset);

        public int LevelOf(string key)
        {
            return Details != null && Details.TryGetValue(key, out int v) ? Clamp(v, 0, 4) : Clamp(Preset, 0, 4);
        }

        /// <summary>The mode that runs: native-only upscalers always run mode 4.</summary>
        public int EffectiveSr()
        {
            return ZalreliaSettings.NativeOnly(Upscaler) ? 4 : Clamp(SrMode, 0, 4);
        }

        /// <summary>The upscaler whose numbering the Super Resolution level follows.</summary>
        string SrUpscaler => ZalreliaSettings.NativeOnly(Upscaler) ? "TSR" : Upscaler ?? "";

        public BenchConfig Clone()
        {
            var c = (BenchConfig)MemberwiseClone();
            c.Details = new Dictionary<string, int>(Details ?? new Dictionary<string, int>());
            return c;
        }

        /// <summary>The one-line label of a run, e.g. "High · TSR Native · 2560x1440 · Fullscreen · V-Sync off · uncapped".</summary>
        public string Describe()
        {
            var p = new List<string> { PresetName };
            if (RayTracing > 0) p.Add("RT " + ZalreliaSettings.RayTracing[Clamp(RayTracing, 0, 2)]);
            p.Add(ZalreliaSettings.NativeOnly(Upscaler) ? Upscaler.Trim()
                : ((Upscaler ?? "").Trim() + " " + ZalreliaSettings.ModeLabel(SrUpscaler, EffectiveSr())).Trim());
            if (ZalreliaSettings.FrameGenOn(FrameGen)) p.Add(FrameGen.Contains("FG") ? FrameGen : "FG " + FrameGen);
            if (!string.IsNullOrEmpty(Reflex) && Reflex != "Off" && Reflex != "n/a") p.Add("Reflex " + Reflex);
            if (ResX > 0 && ResY > 0) p.Add(ResX + "x" + ResY);
            if (WindowMode >= 0) p.Add(WindowModes[Clamp(WindowMode, 0, 2)]);
            if (VSync >= 0) p.Add(VSync == 1 ? "V-Sync on" : "V-Sync off");
            if (FrameRateLimit >= 0) p.Add(FrameRateLimit == 0 ? "uncapped" : FrameRateLimit + " fps cap");
            if (Hair >= 0) p.Add(Hair == 1 ? "HQ hair on" : "HQ hair off");
            return string.Join(" · ", p);
        }

        /// <summary>The settings as shown with a result and exported (ResultStore.CsvRow, ConfigSummary.Cells, ResultsPage).</summary>
        public Dictionary<string, string> ToDisplayTable()
        {
            const string keep = "Game's current";
            return new Dictionary<string, string>
            {
                ["Quality Preset"] = PresetName,
                ["Ray Tracing"] = ZalreliaSettings.RayTracing[Clamp(RayTracing, 0, 2)],
                ["Upscaler (in-game)"] = Upscaler ?? "",
                ["Super Resolution Mode"] = ZalreliaSettings.ModeLabel(SrUpscaler, EffectiveSr()),
                ["Frame Generation (in-game)"] = FrameGen ?? "",
                ["NVIDIA Reflex (in-game)"] = Reflex ?? "",
                ["Resolution"] = ResX > 0 && ResY > 0 ? ResX + " x " + ResY : keep,
                ["Window Mode"] = WindowMode >= 0 ? WindowModes[Clamp(WindowMode, 0, 2)] : keep,
                ["V-Sync"] = VSync >= 0 ? (VSync == 1 ? "On" : "Off") : keep,
                ["Frame Rate Limit"] = FrameRateLimit > 0 ? FrameRateLimit + " fps" : FrameRateLimit == 0 ? "Off" : keep,
            };
        }

        /// <summary>
        /// Everything the run writes (not the in-game choices, which RunGrouping adds itself): equal
        /// settings give equal signatures, whether a detail is listed or taken from the preset.
        /// </summary>
        public string Signature()
        {
            var details = string.Join(",", ZalreliaSettings.Details.Select(d => LevelOf(d.Key).ToString(Fmt.Inv)));
            return string.Join("|", new[] {
                "p" + (IsCustom ? 5 : Preset), "d" + details, "rt" + Clamp(RayTracing, 0, 2), "sr" + EffectiveSr(),
                "h" + Hair, "wm" + WindowMode, "r" + ResX + "x" + ResY, "vs" + VSync, "fl" + FrameRateLimit
            });
        }

        /// <summary>
        /// Writes every non-keep value and returns what the game should keep. The ray-tracing and Super
        /// Resolution levels belong to the game's menu (Menu); values the game derives itself are Info.
        /// A Super Resolution mode whose game number isn't known is not written (its expectation has no value).
        /// </summary>
        public List<Expectation> ApplyTo(IniFile ini, bool writeScalabilityGroups)
        {
            var list = new List<Expectation>();
            void W(string section, string key, string value, bool menu = false, bool info = false)
            {
                ini.Set(section, key, value);
                list.Add(new Expectation { Section = section, Key = key, Value = value, Menu = menu, Info = info });
            }
            string I(int v) => v.ToString(Fmt.Inv);

            W(Section, PresetKey, I(IsCustom ? 5 : Preset), info: true);
            foreach (var d in ZalreliaSettings.Details) W(Section, d.Key, I(LevelOf(d.Key)));
            W(Section, RayTracingKey, I(Clamp(RayTracing, 0, 2)), menu: true);
            int sr = ZalreliaSettings.GameSrLevel(SrUpscaler, EffectiveSr());
            // An unknown number isn't written, but what the game keeps is still checked (Value null = not written).
            if (sr >= 0) W(Section, SrKey, I(sr), menu: true);
            else list.Add(new Expectation { Section = Section, Key = SrKey, Value = null, Menu = true });
            if (Hair >= 0) W(Section, HairKey, Hair == 1 ? "1" : "0");
            if (WindowMode >= 0)
            {
                W(Section, "FullscreenMode", I(Clamp(WindowMode, 0, 2)));
                W(Section, "LastConfirmedFullscreenMode", I(Clamp(WindowMode, 0, 2)), info: true);
            }
            if (ResX > 0 && ResY > 0)
            {
                // Borderless renders at the desktop size, so the game may put that back.
                bool borderless = WindowMode == 1;
                W(Section, "ResolutionSizeX", I(ResX), info: borderless);
                W(Section, "ResolutionSizeY", I(ResY), info: borderless);
                W(Section, "LastUserConfirmedResolutionSizeX", I(ResX), info: true);
                W(Section, "LastUserConfirmedResolutionSizeY", I(ResY), info: true);
            }
            if (VSync >= 0) W(Section, "bUseVSync", VSync == 1 ? "True" : "False");
            if (FrameRateLimit >= 0) W(Section, "FrameRateLimit", FrameRateLimit.ToString("0.000000", Fmt.Inv));
            if (writeScalabilityGroups)
                foreach (var d in ZalreliaSettings.Details) W(SgSection, SgKey(d.Key), I(LevelOf(d.Key)), info: true);
            return list;
        }

        /// <summary>"gq.Ind.ShadowQualityLevel" -> "sg.ShadowQuality".</summary>
        static string SgKey(string detailKey)
        {
            var k = detailKey.StartsWith("gq.Ind.") ? detailKey.Substring(7) : detailKey;
            return "sg." + (k.EndsWith("Level") ? k.Substring(0, k.Length - 5) : k);
        }

        /// <summary>
        /// The settings the ini holds. SrMode is the game's number as read (map it with
        /// ZalreliaSettings.ModeFromGameLevel); values the ini lacks stay "keep". The in-game choices
        /// aren't in the ini and keep their defaults.
        /// </summary>
        public static BenchConfig FromIni(IniFile ini)
        {
            int Int(string key, int fallback) =>
                int.TryParse((ini.Get(Section, key) ?? "").Trim(), System.Globalization.NumberStyles.Integer, Fmt.Inv, out int v) ? v : fallback;

            var c = new BenchConfig();
            foreach (var d in ZalreliaSettings.Details)
            {
                int v = Int(d.Key, -1);
                if (v >= 0) c.Details[d.Key] = Clamp(v, 0, 4);
            }
            int preset = Int(PresetKey, -1);
            if (preset >= 0 && preset <= 4) c.Preset = preset;
            else
            {
                // Custom or no usable overall level: all details alike give that level, otherwise Custom.
                var levels = c.Details.Values.Distinct().ToList();
                c.Preset = levels.Count == 1 ? levels[0] : levels.Count == 0 ? 4 : 5;
            }
            c.RayTracing = Clamp(Int(RayTracingKey, 0), 0, 2);
            c.SrMode = Int(SrKey, 4);
            int hair = Int(HairKey, -1);
            c.Hair = hair == 0 || hair == 1 ? hair : -1;
            int wm = Int("FullscreenMode", -1);
            c.WindowMode = wm >= 0 && wm <= 2 ? wm : -1;
            int rx = Int("ResolutionSizeX", 0), ry = Int("ResolutionSizeY", 0);
            if (rx > 0 && ry > 0) { c.ResX = rx; c.ResY = ry; }
            var vs = (ini.Get(Section, "bUseVSync") ?? "").Trim();
            c.VSync = vs.Equals("True", StringComparison.OrdinalIgnoreCase) ? 1 : vs.Equals("False", StringComparison.OrdinalIgnoreCase) ? 0 : -1;
            double fl = Fmt.ParseD(ini.Get(Section, "FrameRateLimit"), double.NaN);
            c.FrameRateLimit = double.IsNaN(fl) ? -1 : Math.Max(0, (int)Math.Round(fl));
            return c;
        }

        /// <summary>A copy whose keep values take the ini's (fromIni: FromIni's result).</summary>
        public BenchConfig ResolveKeeps(BenchConfig fromIni)
        {
            var c = Clone();
            if (fromIni == null) return c;
            if (c.Hair < 0) c.Hair = fromIni.Hair;
            if (c.WindowMode < 0) c.WindowMode = fromIni.WindowMode;
            if (c.VSync < 0) c.VSync = fromIni.VSync;
            if (c.ResX <= 0 || c.ResY <= 0) { c.ResX = fromIni.ResX; c.ResY = fromIni.ResY; }
            if (c.FrameRateLimit < 0) c.FrameRateLimit = fromIni.FrameRateLimit;
            return c;
        }

        /// <summary>
        /// Replaces the part of a label that its own settings produced (oldDescription) with
        /// newDescription. Text the user typed stays: a label without that description is returned as is.
        /// </summary>
        public static string Relabel(string label, string oldDescription, string newDescription)
        {
            if (string.IsNullOrEmpty(label) || string.IsNullOrEmpty(oldDescription) || newDescription == null) return label;
            if (label == oldDescription) return newDescription;
            // Only a whole description counts, not a word that happens to start or end one.
            int i = label.LastIndexOf(oldDescription, StringComparison.Ordinal);
            if (i < 0) return label;
            int end = i + oldDescription.Length;
            bool startOk = i == 0 || char.IsWhiteSpace(label[i - 1]) || label[i - 1] == '(';
            bool endOk = end == label.Length || char.IsWhiteSpace(label[end]) || label[end] == ')';
            return startOk && endOk ? label.Substring(0, i) + newDescription + label.Substring(end) : label;
        }

        static int Clamp(int v, int lo, int hi) => Math.Max(lo, Math.Min(hi, v));
    }
}
