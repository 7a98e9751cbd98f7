using System;
using System.Collections.Generic;
using System.Linq;

namespace GalriTix.Core
{
    /// <summary>
    /// Before a session: the game's own menu owns ray tracing and the Super Resolution level, and what it
    /// holds wins over what GalriTix writes. Compares the ini's menu values with what the runs set.
    /// </summary>
    public static class MenuCheck
    {
        /// <summary>
        /// Null when the menu-owned values match every run; otherwise the question to ask before starting.
        /// One line per difference is added to notes. fromBackup: the ini read is the unrestored backup of
        /// the user's own settings (the live file still holds a session's).
        /// </summary>
        public static string Message(IEnumerable<BenchConfig> configs, IniFile ini, List<string> notes, bool fromBackup)
        {
            var diffs = new List<string>();
            void Add(string line) { if (!diffs.Contains(line)) diffs.Add(line); }

            var rtText = ini.Get(BenchConfig.Section, BenchConfig.RayTracingKey);
            var srText = ini.Get(BenchConfig.Section, BenchConfig.SrKey);
            bool rtKnown = int.TryParse((rtText ?? "").Trim(), out int rtMenu) && rtMenu >= 0 && rtMenu <= 2;
            bool srKnown = int.TryParse((srText ?? "").Trim(), out int srMenu);

            foreach (var c in configs ?? Enumerable.Empty<BenchConfig>())
            {
                if (c == null) continue;
                int rt = Math.Max(0, Math.Min(2, c.RayTracing));
                if (rtKnown && rtMenu != rt)
                    Add("Ray tracing: the game's menu has " + ZalreliaSettings.RayTracing[rtMenu] +
                        ", the runs ask for " + ZalreliaSettings.RayTracing[rt]);
                if (!srKnown) continue;
                string ups = ZalreliaSettings.NativeOnly(c.Upscaler) ? "TSR" : c.Upscaler ?? "";
                int mode = c.EffectiveSr();
                int want = ZalreliaSettings.GameSrLevel(ups, mode);
                int menuMode = ZalreliaSettings.ModeFromGameLevel(ups, srMenu);
                // When the picked mode's number isn't known, only a number that names another mode differs.
                bool differs = want >= 0 ? srMenu != want : menuMode >= 0 && menuMode != mode;
                if (differs)
                    Add("Super Resolution Mode: the game's menu has " +
                        (menuMode >= 0 ? ups + " " + ZalreliaSettings.ModeLabel(ups, menuMode) + " (level " + srMenu + ")"
                                       : "level " + srMenu + " (a number ZALRELIA Bench can't name for " + ups + ")") +
                        ", the runs ask for " + ups + " " + ZalreliaSettings.ModeLabel(ups, mode));
            }
            if (diffs.Count == 0) return null;
            notes?.AddRange(diffs);
            return "The game's own menu holds these settings, and it is set differently from what the runs ask for" +
                   (fromBackup ? " (read from the backup of your own settings, which the last session didn't restore yet)" : "") + ":\n\n" +
                   string.Join("\n", diffs.Select(d => "•  " + d)) + "\n\n" +
                   "The game's menu wins: the game runs with its menu values whatever ZALRELIA Bench writes, and each run " +
                   "is checked against what the game kept. To measure the settings you picked, set them in the game's " +
                   "menu, apply, quit the game, then start again.\n\nStart anyway?";
        }
    }
}
