using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GalriTix.Core;
using Xunit;

namespace GalriTix.Tests
{
    /// <summary>The game settings a run writes into GameUserSettings.ini, reads back and verifies.</summary>
    public class SettingsTests
    {
        const string Gus = "/Script/Engine.GameUserSettings";
        const string RtKey = "gq.Ind.RayTracingQualityLevel", SrKey = "gq.Ind.ResolutionQualityLevel";

        static readonly string GameIni = string.Join("\r\n",
            "[/Script/Engine.GameUserSettings]",
            "bUseVSync=True",
            "ResolutionSizeX=1920",
            "ResolutionSizeY=1080",
            "FrameRateLimit=60.000000",
            "gq.Ind.HighQualityHair=1",
            "gq.Ind.RayTracingQualityLevel=0",
            "gq.Ind.ResolutionQualityLevel=2",
            "AudioQualityLevel=0",
            "",
            "[ScalabilityGroups]",
            "sg.ResolutionQuality=100",
            "",
            "[/Script/Engine.Other]",
            "Foo=Bar",
            "");

        /// <summary>A fresh copy of the game's ini in a temp file.</summary>
        static string TempIni()
        {
            string path = Path.Combine(Path.GetTempPath(), "GalriTix-settings-" + Guid.NewGuid().ToString("N") + ".ini");
            File.WriteAllText(path, GameIni);
            return path;
        }

        static IniFile LoadGameIni()
        {
            string path = TempIni();
            try { return IniFile.Load(path); }
            finally { File.Delete(path); }
        }

        static BenchConfig Dlss(int mode, int rt = 0) =>
            new BenchConfig { Preset = 2, RayTracing = rt, SrMode = mode, Upscaler = "DLSS", FrameGen = "Off", Reflex = "Off" };

        /// <summary>
        /// The runner's path for one run: write the settings, let the game keep its own menu values, then
        /// judge the menu keys the way FinishInstance collects them.
        /// </summary>
        static string Verify(RunResult r, string gameRt, string gameSr, List<string> notes)
        {
            var ini = LoadGameIni();
            var expected = r.LabelConfig.ApplyTo(ini, false);
            ini.Set(Gus, RtKey, gameRt);
            ini.Set(Gus, SrKey, gameSr);
            var written = expected.Where(e => e.Menu).GroupBy(e => e.Key).ToDictionary(g => g.Key, g => g.Last().Value);
            var kept = expected.Where(e => e.Menu).ToDictionary(e => e.Key, e => ini.Get(e.Section, e.Key).Trim());
            return BenchmarkRunner.LabelFromGame(r, written, kept, new List<string>(), notes, "Verified");
        }

        static RunResult Run(BenchConfig cfg, string typedLabel = "") => new RunResult
        {
            Label = typedLabel.Length > 0 ? typedLabel : cfg.Describe(),
            Settings = cfg.Clone(), LabelConfig = cfg.Clone(), SettingsSummary = cfg.Describe(), ToolVersion = AppInfo.Version,
        };

        [Fact]
        public void ApplyToThenFromIniRestoresTheSettings()
        {
            string path = TempIni();
            try
            {
                var cfg = new BenchConfig { Preset = 2, RayTracing = 1, SrMode = 3, WindowMode = 0, FrameRateLimit = 0, Upscaler = "TSR" };
                cfg.Details["gq.Ind.ShadowQualityLevel"] = 0;   // Custom
                var ini = IniFile.Load(path);
                cfg.ApplyTo(ini, true);
                ini.Save(path);
                var back = BenchConfig.FromIni(IniFile.Load(path));
                Assert.Equal(cfg.ResolveKeeps(back).Signature(), back.Signature());
                Assert.True(back.IsCustom);
                Assert.Equal(0, back.LevelOf("gq.Ind.ShadowQualityLevel"));
                Assert.Equal(3, back.SrMode);
                // The keep values are the game's own ones, untouched.
                Assert.Equal(1, back.VSync);
                Assert.Equal(1920, back.ResX);
                Assert.Equal(1, back.Hair);
                string text = File.ReadAllText(path);
                Assert.Contains("FrameRateLimit=0.000000\r\n", text);
                Assert.Contains("AudioQualityLevel=0\r\n", text);
                Assert.Contains("\r\n\r\n[ScalabilityGroups]\r\nsg.ResolutionQuality=100\r\n", text);
                Assert.Contains("sg.ShadowQuality=0", text);
                Assert.EndsWith("\r\n[/Script/Engine.Other]\r\nFoo=Bar\r\n", text);
            }
            finally { File.Delete(path); }
        }

        [Fact]
        public void EqualSettingsGiveEqualSignatures()
        {
            var fromPreset = new BenchConfig { Preset = 3 };
            var listed = new BenchConfig { Preset = 3, Details = ZalreliaSettings.Details.ToDictionary(d => d.Key, d => 3) };
            Assert.Equal(fromPreset.Signature(), listed.Signature());
            listed.Details["gq.Ind.FoliageQualityLevel"] = 1;
            Assert.NotEqual(fromPreset.Signature(), listed.Signature());
        }

        [Fact]
        public void VerificationFollowsTheGamesSrNumbering()
        {
            // DLSS Quality has a known number (2): the game keeping it verifies the run.
            var notes = new List<string>();
            Assert.Equal("Verified", Verify(Run(Dlss(3)), "0", "2", notes));
            Assert.Empty(notes);

            // DLSS Balanced has none: nothing is written, and an unknown number coming back is unconfirmed,
            // which a later re-judge with the same numbering leaves alone.
            var balanced = Run(Dlss(2));
            var ini = LoadGameIni();
            Assert.Null(balanced.LabelConfig.ApplyTo(ini, false).Single(e => e.Key == SrKey).Value);
            Assert.Equal("2", ini.Get(Gus, SrKey));
            balanced.SettingsVerification = Verify(balanced, "0", "3", balanced.SettingsMismatches);
            Assert.StartsWith("Unconfirmed — DLSS Super Resolution came back as level 3 (the game numbers DLSS modes its own way; known: 2 = Quality and 5 = DLAA)",
                balanced.SettingsVerification);
            Assert.False(BenchmarkRunner.ReassessSuperResolution(balanced));

            // A known number for another mode is a changed setting.
            notes = new List<string>();
            Assert.Equal("Game changed 1 setting(s)", Verify(Run(Dlss(2)), "0", "5", notes));
            Assert.Contains("that's DLSS DLAA if the game's upscaler is DLSS", notes.Single());

            // A stored verdict from when level 5 wasn't known is re-judged as the DLAA that was picked.
            var dlaa = Run(Dlss(4));
            dlaa.SettingsVerification = "Unconfirmed — DLSS Super Resolution came back as level 5 (the game numbers DLSS modes its own way) — check it in the game menu (everything else verified)";
            Assert.True(BenchmarkRunner.ReassessSuperResolution(dlaa));
            Assert.Equal("Verified", dlaa.SettingsVerification);
            Assert.Equal("(menu) Super Resolution: the game ran DLSS level 5 = DLAA, the mode picked", dlaa.SettingsMismatches.Single());
        }

        [Fact]
        public void RelabelKeepsTypedLabels()
        {
            // The game's menu ran ray tracing High: a label made from the settings follows it, a typed one stays.
            var described = Run(Dlss(3));
            var typed = Run(Dlss(3), "Couch test");
            var notes = new List<string>();
            Assert.Equal("Verified — ray tracing from the game's menu", Verify(described, "2", "2", new List<string>()));
            Verify(typed, "2", "2", notes);

            Assert.Equal(Dlss(3, rt: 2).Describe(), described.Label);
            Assert.Contains("RT High", described.Label);
            Assert.Equal("Couch test", typed.Label);
            Assert.Equal(2, typed.Settings.RayTracing);
            Assert.Contains("Your label was kept as you typed it; the settings line shows what the game ran.", notes);
            Assert.Equal("Couch test", BenchConfig.Relabel("Couch test", "High · DLSS Quality", "High · RT High · DLSS Quality"));
        }

        [Fact]
        public void MenuCheckGivesNullOrTheQuestion()
        {
            // The ini's menu holds ray tracing Off and DLSS level 2 (Quality).
            var ini = LoadGameIni();
            var notes = new List<string>();
            Assert.Null(MenuCheck.Message(new[] { Dlss(3), Dlss(3) }, ini, notes, false));
            Assert.Empty(notes);

            // Balanced has no known number, but level 2 names another mode; ray tracing differs too.
            var msg = MenuCheck.Message(new[] { Dlss(2, rt: 2), Dlss(2, rt: 2) }, ini, notes, true);
            Assert.Equal(2, notes.Count);
            Assert.Contains("Ray tracing: the game's menu has Off, the runs ask for High", notes);
            Assert.Contains("backup", msg);
            Assert.Contains("The game's menu wins", msg);
            Assert.Contains(notes[1], msg);
        }

        [Fact]
        public void FrameGenerationNamesGiveStateAndFactor()
        {
            // The menu's first choice is off and every other one names its factor; a run relabelled
            // after detection is on at an unknown factor.
            Assert.False(ZalreliaSettings.FrameGenOn(ZalreliaSettings.FrameGens[0]));
            Assert.All(ZalreliaSettings.FrameGens.Skip(1), n => Assert.EndsWith(" " + ZalreliaSettings.FrameGenFactor(n) + "x", n));
            Assert.True(ZalreliaSettings.FrameGenOn("On (detected)"));
            Assert.Equal(0, ZalreliaSettings.FrameGenFactor("On (detected)"));
        }
    }
}
