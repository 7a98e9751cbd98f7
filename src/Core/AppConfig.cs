using System;
using System.IO;

namespace GalriTix.Core
{
    /// <summary>The settings kept in config.json beside GalriTix.exe. The defaults are those
    /// the Setup page's controls start with.</summary>
    public class AppConfig
    {
        // ---- Game ----
        public string SettingsIni { get; set; } = GameLocator.DefaultSettingsIni;
        public string GameExe { get; set; } = "";
        public string SaveGamesDir { get; set; } = "";
        public string SteamAppId { get; set; } = "4115450";
        public string LaunchArgs { get; set; } = "";
        public LaunchMethod Launch { get; set; } = LaunchMethod.Steam;

        // ---- Capture & run behaviour ----
        public string PresentMonPath { get; set; } = AppPaths.PresentMonDefault;
        public string PresentMonExtraArgs { get; set; } = "";
        public int LeadInSeconds { get; set; } = 3;
        public int GameStartTimeoutSeconds { get; set; } = 240;
        public CloseMode CloseAfterRun { get; set; } = CloseMode.Graceful;
        public bool RestoreSettingsAfterSession { get; set; } = true;
        public bool WriteScalabilityGroups { get; set; } = true;
        public bool BeepCues { get; set; } = true;

        // ---- Start position lock ----
        public bool UseSaveAnchor { get; set; }
        public bool RestoreSavesAfterSession { get; set; } = true;

        // ---- Routes / boot sequence ----
        public int PanCountsPerSecond { get; set; } = 1200;
        /// <summary>Null means the Setup page's default script.</summary>
        public string BootSequence { get; set; }

        // ---- Overlay & launch ----
        public bool StatusOverlay { get; set; } = true;
        public bool LiveOverlay { get; set; }
        /// <summary>0 top left, 1 top right, 2 bottom left, 3 bottom right.</summary>
        public int OverlayCorner { get; set; }
        public bool AskBeforeSteamLaunch { get; set; } = true;

        // ---- OBS ----
        public bool ObsEnabled { get; set; }
        public string ObsHost { get; set; } = "localhost";
        public int ObsPort { get; set; } = 4455;
        /// <summary>The password as ObsClient.Protect stores it.</summary>
        public string ObsPasswordProtected { get; set; } = "";
        public int ObsPostRollSeconds { get; set; } = 2;
        public bool ObsChapters { get; set; } = true;

        // ---- Controller ----
        /// <summary>The first chord name is the "off" chord.</summary>
        public string GamepadChord { get; set; } = GamepadChords.Names[0];

        // ---- Branding / device ----
        public string ChannelName { get; set; } = "";
        public string ChannelHandle { get; set; } = "";
        public bool BrandImages { get; set; } = true;
        /// <summary>The user's own name for this machine; empty = the detected model.</summary>
        public string DeviceName { get; set; } = "";

        // ---- Benchmark page state ----
        public BenchConfig LastBench { get; set; } = new BenchConfig();
        public RunOptions LastRun { get; set; }
        public bool FirstRunTipsShown { get; set; }

        /// <summary>Read config.json. A missing or unreadable file gives the defaults, with the
        /// game's paths detected.</summary>
        public static AppConfig Load()
        {
            var c = Json.Load<AppConfig>(AppPaths.ConfigFile);
            if (c != null)
            {
                Log.Info("Settings loaded from config.json");
                return c;
            }
            if (File.Exists(AppPaths.ConfigFile)) Log.Warn("config.json could not be read — using the default settings");
            else Log.Info("No config.json yet — using the default settings");
            c = new AppConfig();
            try
            {
                string exe = GameLocator.FindGameExe();
                c.GameExe = exe ?? "";
                c.SaveGamesDir = GameLocator.SaveGamesDirFor(c.GameExe) ?? "";
                Log.Info(exe != null ? "Game found at " + exe : "Game not found in the Steam libraries");
            }
            catch (Exception ex) { Log.Warn("Game detection failed: " + ex.Message); }
            return c;
        }

        public void Save()
        {
            Json.Save(AppPaths.ConfigFile, this);
        }
    }
}
