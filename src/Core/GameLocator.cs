using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace GalriTix.Core
{
    /// <summary>Where the game is installed, where it keeps its settings and saves, and its running processes.</summary>
    public static class GameLocator
    {
        const string ExeName = "ZALRELIA.exe";
        const string ProcessName = "ZALRELIA";
        const string AppId = "4115450";   // Setup's default Steam App ID

        /// <summary>The game's exe (steam\ZALRELIA.exe in its folder) in any Steam library, or null.</summary>
        public static string? FindGameExe()
        {
            string? steam = null;
            try { steam = Registry.GetValue(@"HKEY_CURRENT_USER\Software\Valve\Steam", "SteamPath", null) as string; }
            catch (Exception ex) { Log.Warn("Steam registry: " + ex.Message); }
            if (string.IsNullOrWhiteSpace(steam)) return null;

            var libs = SteamLibraries(steam!);
            // The app manifest names the game's folder; without one, any folder holding the exe counts.
            foreach (var lib in libs)
            {
                try
                {
                    string acf = Path.Combine(lib, "steamapps", "appmanifest_" + AppId + ".acf");
                    if (!File.Exists(acf)) continue;
                    string? dir = VdfValue(File.ReadAllText(acf), "installdir");
                    if (string.IsNullOrEmpty(dir)) continue;
                    string exe = Path.Combine(lib, "steamapps", "common", dir, "steam", ExeName);
                    if (File.Exists(exe)) return exe;
                }
                catch { }
            }
            foreach (var lib in libs)
            {
                try
                {
                    string common = Path.Combine(lib, "steamapps", "common");
                    if (!Directory.Exists(common)) continue;
                    foreach (var dir in Directory.GetDirectories(common))
                    {
                        string exe = Path.Combine(dir, "steam", ExeName);
                        if (File.Exists(exe)) return exe;
                    }
                }
                catch { }
            }
            return null;
        }

        /// <summary>Steam's own folder first, then every "path" in steamapps\libraryfolders.vdf, without duplicates.</summary>
        static List<string> SteamLibraries(string steam)
        {
            var libs = new List<string> { steam };
            try
            {
                string vdf = Path.Combine(steam, "steamapps", "libraryfolders.vdf");
                if (File.Exists(vdf))
                    foreach (Match m in Regex.Matches(File.ReadAllText(vdf), "\"path\"\\s+\"((?:[^\"\\\\]|\\\\.)*)\"", RegexOptions.IgnoreCase))
                        libs.Add(Unescape(m.Groups[1].Value));
            }
            catch (Exception ex) { Log.Warn("Steam library list: " + ex.Message); }
            // Steam writes its folder with forward slashes and the libraries with backslashes, so
            // both are normalised before comparing.
            return libs.GroupBy(l => l.Replace('\\', '/').TrimEnd('/'), StringComparer.OrdinalIgnoreCase).Select(g => g.First()).ToList();
        }

        /// <summary>The first "key" "value" pair with that key in Valve KeyValues text, or null.</summary>
        static string? VdfValue(string text, string key)
        {
            var m = Regex.Match(text, "\"" + Regex.Escape(key) + "\"\\s+\"((?:[^\"\\\\]|\\\\.)*)\"", RegexOptions.IgnoreCase);
            return m.Success ? Unescape(m.Groups[1].Value) : null;
        }

        /// <summary>KeyValues escapes: "D:\\SteamLibrary" is D:\SteamLibrary.</summary>
        static string Unescape(string s) => Regex.Replace(s, @"\\(.)", "$1");

        static string SavedDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), ProcessName, "Saved");

        /// <summary>The game's GameUserSettings.ini (an Unreal game's Saved\Config\Windows), whether or not it exists yet.</summary>
        public static string DefaultSettingsIni => Path.Combine(SavedDir, "Config", "Windows", "GameUserSettings.ini");

        /// <summary>
        /// The game's save folder (Saved\SaveGames beside the settings), or null when it doesn't exist.
        /// Every install of the game saves there, so the exe doesn't change the answer.
        /// </summary>
        public static string? SaveGamesDirFor(string? exe)
        {
            string dir = Path.Combine(SavedDir, "SaveGames");
            return Directory.Exists(dir) ? dir : null;
        }

        public static bool IsRunning()
        {
            var all = AllGameProcesses();
            foreach (var p in all) p.Dispose();
            return all.Length > 0;
        }

        /// <summary>Every process named like the game's exe: the Steam launcher and the game itself.</summary>
        public static Process[] AllGameProcesses()
        {
            try { return Process.GetProcessesByName(ProcessName); }
            catch { return new Process[0]; }
        }

        /// <summary>
        /// The game's process, or null: the one whose file sits under a \platform\ folder (the game itself),
        /// else one with a main window, else any. Callers decide whether a process without the
        /// \platform\ path is the game (see BenchmarkRunner.WaitForGame).
        /// </summary>
        public static Process? FindGameProcess()
        {
            var all = AllGameProcesses();
            Process? best = null;
            int bestRank = -1;
            foreach (var p in all)
            {
                int rank = 0;
                try
                {
                    if (p.HasExited) continue;
                    string path = p.MainModule?.FileName ?? "";
                    if (path.IndexOf("\\platform\\", StringComparison.OrdinalIgnoreCase) >= 0) rank = 2;
                    else if (p.MainWindowHandle != IntPtr.Zero) rank = 1;
                }
                catch { }   // a process we may not inspect still counts, with the lowest rank
                if (rank > bestRank) { best = p; bestRank = rank; }
            }
            foreach (var p in all) if (p != best) p.Dispose();
            return best;
        }

        /// <summary>The exe's version text (product version, else file version), "" when unknown.</summary>
        public static string GameBuild(string exe)
        {
            try
            {
                if (string.IsNullOrEmpty(exe) || !File.Exists(exe)) return "";
                var v = FileVersionInfo.GetVersionInfo(exe);
                string s = (v.ProductVersion ?? "").Trim();
                if (s.Length == 0) s = (v.FileVersion ?? "").Trim();
                return s;
            }
            catch { return ""; }
        }

        public static bool SteamRunning()
        {
            try
            {
                var all = Process.GetProcessesByName("steam");
                foreach (var p in all) p.Dispose();
                return all.Length > 0;
            }
            catch { return false; }
        }
    }
}
