using System;
using System.IO;
using GalriTix.Core;
using Xunit;

namespace GalriTix.Tests
{
    /// <summary>Setup's backups and start-position lock and the restore prompt at start, on a game folder in
    /// temp. The app folder's Backups and SaveAnchor are put aside for each test and back after it.</summary>
    [Collection("AppFolder")]
    public class BackupsTests : IDisposable
    {
        static readonly string[] AppDirs = { AppPaths.Backups, AppPaths.SaveAnchor };
        readonly string _dir = Path.Combine(Path.GetTempPath(), "galritix-backups-" + Guid.NewGuid().ToString("N"));
        readonly string _ini, _saves, _sav;

        public BackupsTests()
        {
            foreach (var d in AppDirs) if (Directory.Exists(d)) Directory.Move(d, d + ".kept");
            _ini = Path.Combine(_dir, "GameUserSettings.ini");
            _saves = Path.Combine(_dir, "SaveGames");
            _sav = Path.Combine(_saves, "7656", "profile.sav");
            Directory.CreateDirectory(Path.GetDirectoryName(_sav));
        }

        public void Dispose()
        {
            foreach (var d in AppDirs)
            {
                if (Directory.Exists(d)) Directory.Delete(d, true);
                if (Directory.Exists(d + ".kept")) Directory.Move(d + ".kept", d);
            }
            Directory.Delete(_dir, true);
        }

        [Fact]
        public void FirstIniBackupStaysTheOriginalAndBothRestoresPutTheirIniBack()
        {
            File.WriteAllText(_ini, "own");
            Backups.BackupIni(_ini, "before_session");
            File.WriteAllText(_ini, "last session");
            Backups.BackupIni(_ini, "before_session");
            File.WriteAllText(_ini, "benchmark");

            // Setup → Restore last session backup, then Restore ORIGINAL.
            Backups.RestoreIni(Backups.LatestSessionIni(), _ini);
            Assert.Equal("last session", File.ReadAllText(_ini));
            Backups.RestoreIni(Backups.OriginalIni, _ini);
            Assert.Equal("own", File.ReadAllText(_ini));
        }

        [Fact]
        public void StartPositionIsAppliedBeforeARunAndTheOwnSavesComeBack()
        {
            File.WriteAllText(_sav, "at the bridge");
            Backups.CaptureAnchor(_saves);
            Assert.True(Backups.AnchorExists);
            File.WriteAllText(_sav, "further on");
            // The session backs the saves up, then each run starts from the captured ones.
            string own = Backups.BackupSaves(_saves);
            Backups.ApplyAnchor(_saves);
            Assert.Equal("at the bridge", File.ReadAllText(_sav));
            Assert.False(File.Exists(Path.Combine(_saves, "_captured.txt")));

            Backups.RestoreSaves(own, _saves);
            Assert.Equal("further on", File.ReadAllText(_sav));
        }

        [Fact]
        public void PendingRestoreIsReadAtTheNextStartAndClearedAfterTheRestore()
        {
            File.WriteAllText(_ini, "own");
            Backups.WritePending(new PendingRestore { IniBackup = Backups.BackupIni(_ini, "before_session"), SettingsIni = _ini, Created = "2025-05-01 20:15" });
            // The session wrote its settings, then the app was closed before it put them back.
            File.WriteAllText(_ini, "benchmark");

            var p = Backups.ReadPending();
            Assert.Equal("2025-05-01 20:15", p.Created);
            Backups.RestoreIni(p.IniBackup, p.SettingsIni);
            Backups.ClearPending();
            Assert.Equal("own", File.ReadAllText(_ini));
            Assert.Null(Backups.ReadPending());
        }
    }
}
