using System;
using System.IO;
using System.Linq;

namespace GalriTix.Core
{
    /// <summary>Backup of the game INI + save games. Everything read-only toward GAME files
    /// except this one feature (writes only to the backups folder).</summary>
    public static class Backups
    {
        public static string BackupIni(string ini, string tag)
        {
            if (!File.Exists(ini)) return null;
            string keep = OriginalIni;
            // The ORIGINAL copy is written only when it is absent, so it keeps the first settings
            // ever seen and later sessions never overwrite it.
            if (!File.Exists(keep)) File.Copy(ini, keep);
            string dest = Path.Combine(AppPaths.Backups, "GameUserSettings_" + DateTime.Now.ToString("yyyyMMdd_HHmmss", Fmt.Inv) + "_" + tag + ".ini");
            File.Copy(ini, dest, true);
            // The pattern needs a digit after the underscore, so the timestamped copies match and
            // _ORIGINAL does not. The newest 40 are kept, and the copy just written is never
            // deleted.
            Prune("GameUserSettings_2*.ini", 40, dest);
            return dest;
        }
        public static string OriginalIni { get { return Path.Combine(AppPaths.Backups, "GameUserSettings_ORIGINAL.ini"); } }

        // ---- restore-on-demand record: written at session start, cleared only by the
        // in-game restore buttons. Until then the next launch offers to restore, so the
        // read state survives an unexpected power-off. ----
        static string PendingFile { get { return Path.Combine(AppPaths.Backups, "restore_pending.json"); } }
        public static void WritePending(PendingRestore p)
        {
            // A failed write is only logged, so the session still runs, but the next launch will
            // not offer a restore.
            try { Json.Save(PendingFile, p); } catch (Exception ex) { Log.Warn("Could not write restore record: " + ex.Message); }
        }
        public static PendingRestore ReadPending() { return Json.Load<PendingRestore>(PendingFile); }
        public static void ClearPending() { try { if (File.Exists(PendingFile)) File.Delete(PendingFile); } catch { } }
        public static string LatestSessionIni()
        {   // the .ini of the last benchmark session = the anchor for save restore
            PendingRestore p = ReadPending();
            if (p != null && File.Exists(p.IniBackup)) return p.IniBackup;
            // Used when there is no pending record or its file is gone. It takes the newest
            // before_session copy by name, which is also the newest by time.
            try { return new DirectoryInfo(AppPaths.Backups).GetFiles("GameUserSettings_*_before_session.ini").OrderByDescending(f => f.Name).FirstOrDefault()?.FullName; }
            catch { return null; }
        }
        public static void RestoreIni(string backup, string ini)
        {   // called only from the explicit restore buttons (or the one-time first-launch backup)
            if (backup == null || !File.Exists(backup)) return;
            // The read-only flag is cleared first, because File.Copy cannot overwrite a read-only
            // target.
            if (File.Exists(ini)) File.SetAttributes(ini, FileAttributes.Normal);
            File.Copy(backup, ini, true);
            Log.Info("Restored game settings from " + Path.GetFileName(backup));
        }

        /// <summary>Full backup of the game's save folder -> ./Backups/SaveGames_yyyyMMdd_HHmmss.
        /// Returns the backup folder, or null if saveDir isn't usable. Call once per session,
        /// BEFORE restoring anchor saves, so the folder always holds the real pre-session saves.</summary>
        public static string BackupSaves(string saveDir)
        {
            if (string.IsNullOrEmpty(saveDir) || !Directory.Exists(saveDir)) return null;
            string dest = Path.Combine(AppPaths.Backups, "SaveGames_" + DateTime.Now.ToString("yyyyMMdd_HHmmss", Fmt.Inv));
            FileUtil.CopyTree(saveDir, dest, false);
            Log.Info("Backed up save games to " + dest);
            return dest;
        }
        public static void RestoreSaves(string backup, string saveDir)
        {
            if (backup == null || !Directory.Exists(backup)) return;
            FileUtil.CopyTree(backup, saveDir, true);   // overwrites list / boss / profile back to the backed-up state
            Log.Info("Restored save games from " + Path.GetFileName(backup));
        }

        // ---- SAVE ANCHOR: keep the account exactly where the player left it ----
        public static bool AnchorExists { get { return Directory.Exists(AppPaths.SaveAnchor) && Directory.GetFiles(AppPaths.SaveAnchor, "*.sav", SearchOption.AllDirectories).Length > 0; } }
        public static void CaptureAnchor(string saveDir)
        {
            // The old anchor is wiped first so files deleted from the live saves since the last
            // capture do not linger and get re-applied.
            if (Directory.Exists(AppPaths.SaveAnchor)) Directory.Delete(AppPaths.SaveAnchor, true);
            FileUtil.CopyTree(saveDir, AppPaths.SaveAnchor, false);
            // This marker is read by AnchorCaptured and skipped by ApplyAnchor, so it never
            // reaches the save folder.
            File.WriteAllText(Path.Combine(AppPaths.SaveAnchor, "_captured.txt"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", Fmt.Inv));
        }
        public static string AnchorCaptured() {
            try { return File.ReadAllText(Path.Combine(AppPaths.SaveAnchor, "_captured.txt")).Trim(); } catch { return null; }
        }
        public static void ApplyAnchor(string saveDir)
        {   // keep profiles/offline list/boss state exactly as in the anchor (files unique to the
            // live session, e.g. a second account's folder, are left untouched).
            // Timestamps are stamped to NOW so that when the game later overwrites the profile
            // on exit it always picks a file newer than the anchored one.
            string anchor = AppPaths.SaveAnchor;
            foreach (string f in Directory.GetFiles(anchor, "*", SearchOption.AllDirectories))
            {
                if (Path.GetFileName(f) == "_captured.txt") continue;
                // Maps the path by text replacement, which assumes the anchor path occurs in f
                // only as its leading prefix.
                string dst = f.Replace(anchor, saveDir);
                Directory.CreateDirectory(Path.GetDirectoryName(dst));
                if (File.Exists(dst)) File.SetAttributes(dst, FileAttributes.Normal);
                File.Copy(f, dst, true);
                File.SetLastWriteTime(dst, DateTime.Now);
            }
        }

        /// <summary>Delete the oldest backups matching <pattern>, keeping the newest <keep> files.
        /// When protect is given, that exact file is always kept (in addition to the keep-count),
        /// so pruning "session" backups can never eat the ORIGINAL INI-restore backup or a save
        /// backup when those patterns happen to match. Never throws — a locked/read-only file
        /// is just left in place.</summary>
        static void Prune(string pattern, int keep, string protect = null)
        {
            try
            {
                string keepPath = protect == null ? null : Path.GetFullPath(protect);
                var oldest = new DirectoryInfo(AppPaths.Backups).GetFiles(pattern)
                                 .Where(f => keepPath == null || !string.Equals(f.FullName, keepPath, StringComparison.OrdinalIgnoreCase))
                                 .OrderByDescending(f => f.Name, StringComparer.Ordinal)   // names are timestamped -> newest first
                                 .Skip(Math.Max(0, keep - (keepPath != null ? 1 : 0)))     // reserve a keep-slot for protect
                                 .ToList();
                foreach (var f in oldest)
                {
                    try { f.Attributes = FileAttributes.Normal; f.Delete(); } catch { }   // clear read-only so it actually goes
                }
            }
            catch { }
        }
    }
}
