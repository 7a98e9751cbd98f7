/*
 * Builds the settings page, where every game, capture, overlay, controller, branding, OBS, route,
 * boot-script and save-anchor option is edited, and moves those values to and from the shared
 * config object on the main form. LoadFromConfig fills the controls from F.Config, and
 * SaveToConfig writes them back, applying defaults, clamping and normalisation on the way. Most
 * actions, such as Detect, Browse, the branding edits and a valid boot-script Check, call
 * SaveToConfig and then F.Config.Save, so edits reach disk right away. The PresentMon and OBS
 * tests run on a worker task and report back to the UI thread with BeginInvoke, while the
 * controller test is polled on a UI timer.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using GalriTix.Core;

namespace GalriTix.UI
{
    public class SetupPage : Page
    {
        readonly Card _game, _capture, _routes, _boot, _anchor, _backup, _obs, _overlayCard;
        readonly TextBox _exe, _ini, _saves, _appId, _args, _pm, _pmArgs, _bootText, _routeName, _obsHost, _obsPass;
        readonly DarkCombo _launch, _close, _corner;
        readonly NumericUpDown _lead, _timeout, _pan, _obsPort, _obsPost;
        readonly CheckBox _restore, _sg, _beep, _useAnchor, _restoreSaves, _obsOn, _obsChapters, _statusOv, _liveOv, _askSteam;
        readonly ListBox _routeList;
        readonly Label _anchorInfo, _bootErrors, _obsStatus;
        readonly Card _padCard;
        readonly DarkCombo _chord;
        readonly Label _padStatus;
        readonly Card _brandCard;
        readonly TextBox _chName, _chHandle;
        readonly CheckBox _brandImages;
        readonly Label _logoInfo;
        readonly AvatarPreview _avatar;
        /// <summary>
        /// Set only while LoadFromConfig fills the branding fields, so their change handlers do not
        /// save a half-loaded config.
        /// </summary>
        bool _loadingBrand;
        /// <summary>
        /// Holds the running controller test, so a new test can stop and dispose the previous timer
        /// first and never leave two polling at once.
        /// </summary>
        System.Windows.Forms.Timer _padTimer;

        public SetupPage(MainForm f) : base(f, "Setup",
            "Paths are detected automatically. Everything here is saved in config.json next to GalriTix.exe, so the folder can be copied to a handheld as-is.")
        {
            _game = new Card("Game");
            _game.LabelPct = 30;
            _exe = Ui.Txt();
            _ini = Ui.Txt();
            _saves = Ui.Txt();
            _appId = Ui.Txt();
            _args = Ui.Txt();
            // Detect fills the exe, settings and save paths together, while Browse sets only this
            // box and then saves.
            _game.AddRow("Game exe", Ui.PathRow(_exe,
                Ui.Btn("Browse", delegate { BrowseFile(_exe, "ZALRELIA.exe|ZALRELIA.exe|Programs|*.exe"); }, false, 80),
                Ui.Btn("Detect", delegate { Detect(); }, false, 70)), null);
            _game.AddRow("Settings file", Ui.PathRow(_ini,
                Ui.Btn("Browse", delegate { BrowseFile(_ini, "GameUserSettings.ini|GameUserSettings.ini|INI|*.ini"); }, false, 80),
                Ui.Btn("Open", delegate { OpenFolder(Path.GetDirectoryName(_ini.Text)); }, false, 70)), null);
            _game.AddRow("Save games folder", Ui.PathRow(_saves,
                Ui.Btn("Open", delegate { OpenFolder(_saves.Text); }, false, 70)), null);
            _launch = DarkCombo.Of(new[] { "Through Steam (recommended)", "Run the exe directly" });
            _game.AddRow("Launch", _launch, null);
            _game.AddRow("Steam App ID", _appId, null);
            _game.AddRow("Launch arguments", _args, "Optional. Steam may ask you to confirm launches with arguments.");

            _capture = new Card("Capture & run behaviour");
            _capture.LabelPct = 42;
            _pm = Ui.Txt();
            _pmArgs = Ui.Txt();
            _capture.AddRow("PresentMon.exe", Ui.PathRow(_pm,
                Ui.Btn("Browse", delegate { BrowseFile(_pm, "PresentMon|PresentMon*.exe"); }, false, 80)), null);
            _capture.AddRow("Extra PresentMon options", _pmArgs, null);
            _lead = Ui.Num(1, 30, 3, 1);
            _capture.AddRow("Lead-in before capture (s)", _lead, "Settle time after F9 / boot sequence");
            _timeout = Ui.Num(30, 900, 240, 10);
            _capture.AddRow("Game start timeout (s)", _timeout, null);
            _close = DarkCombo.Of(new[] { "Close the game after each run", "Force-close (faster, can't verify settings)", "Leave running after the last run" });
            _capture.AddRow("After a run", _close, null);
            _restore = Ui.Chk("Restore my own settings after the session", true);
            _sg = Ui.Chk("Also write Unreal scalability groups (sg.*)", true);
            _beep = Ui.Chk("Beep at capture start / end", true);
            _capture.AddWide(_restore, Theme.S(26));
            _capture.AddWide(_sg, Theme.S(26));
            _capture.AddWide(_beep, Theme.S(26));
            _capture.AddWide(Ui.Flow(Ui.Btn("Test PresentMon", delegate { TestPresentMon(); }, false, 150)), Theme.S(36));

            _overlayCard = new Card("On-screen overlay & launch");
            _statusOv = Ui.Chk("Status panel over the game: F9 prompt, countdown, result (hidden during the capture)", true);
            _liveOv = Ui.Chk("Live FPS + frame-time graph during the capture", false);
            _corner = DarkCombo.Of(new[] { "Top left", "Top right", "Bottom left", "Bottom right" });
            _askSteam = Ui.Chk("Ask before launching the game through Steam", true);
            _overlayCard.AddWide(_statusOv, Theme.S(26));
            _overlayCard.AddWide(_liveOv, Theme.S(26));
            _overlayCard.AddNote("The live overlay is a window on top of the game; it can switch the game from independent flip to composed presentation and cost a little performance. Runs made with it are flagged. Best in Borderless.", Theme.Warn, 3);
            _overlayCard.AddRow("Overlay corner", _corner, null);
            _overlayCard.AddWide(_askSteam, Theme.S(26));

            _padCard = new Card("Controller (handhelds)", "Start and abort a run from the gamepad, without reaching for F9 / F10");
            _padCard.LabelPct = 34;
            _chord = DarkCombo.Of(GamepadChords.Labels);
            _padCard.AddRow("Button combination", _chord, "Hold to the beep, let go = start  ·  hold 3 s = abort");
            _padStatus = Ui.Lbl("", Theme.Small, Theme.Muted);
            _padStatus.AutoEllipsis = true;
            _padCard.AddWide(Ui.Flow(Ui.Btn("Test controller", delegate { TestController(); }, false, 150)), Theme.S(36));
            _padCard.AddWide(_padStatus, Theme.S(20));
            _padCard.AddNote("Reads XInput controllers (the built-in pads of the Legion Go, ROG Ally and MSI Claw) while the game has focus. A short tap does nothing, and a run only starts when you let go, so holding to abort never starts one. Pick a combination the game ignores at your start spot, or map a back button to F9 / F10 in Legion Space / Armoury Crate.", Theme.Faint, 4);

            _brandCard = new Card("Branding", "Your channel on the header, saved images and the in-game status panel");
            _brandCard.LabelPct = 34;
            _chName = Ui.Txt();
            _chHandle = Ui.Txt();
            _brandCard.AddRow("Channel name", _chName, null);
            _brandCard.AddRow("Handle", _chHandle, "Shown as youtube.com/<handle> on saved images");
            _avatar = new AvatarPreview();
            _brandCard.AddWide(Ui.Flow(_avatar,
                Ui.Btn("Choose logo…", delegate { ChooseLogo(); }, false, 130),
                Ui.Btn("Remove", delegate { Branding.RemoveLogo(); RefreshLogo(); }, false, 90)), Theme.S(56));
            _logoInfo = Ui.Lbl("", Theme.Small, Theme.Muted);
            _logoInfo.AutoEllipsis = true;
            _brandCard.AddWide(_logoInfo, Theme.S(20));
            _brandImages = Ui.Chk("Show my logo and handle on saved images and the in-game status panel", true);
            _brandCard.AddWide(_brandImages, Theme.S(26));
            _brandCard.AddNote("The logo is copied into the branding folder next to GalriTix.exe, so it travels with the folder to a handheld. The ink-wash art is the tool's own (no game artwork is used).", Theme.Faint, 2);
            _chName.TextChanged += delegate { BrandChanged(); };
            _chHandle.TextChanged += delegate { BrandChanged(); };
            _brandImages.CheckedChanged += delegate { BrandChanged(); };

            _obs = new Card("OBS recording", "Starts and stops OBS on each capture, with chapter markers on OBS 30.2+");
            _obs.LabelPct = 36;
            _obsOn = Ui.Chk("Record each capture with OBS", false);
            _obsHost = Ui.Txt("localhost");
            _obsPort = Ui.Num(1, 65535, 4455, 1);
            _obsPass = Ui.Txt();
            _obsPass.UseSystemPasswordChar = true;
            _obsPost = Ui.Num(0, 30, 2, 1);
            _obsChapters = Ui.Chk("Add chapter markers at capture start / end", true);
            _obsStatus = Ui.Lbl("", Theme.Small, Theme.Muted);
            _obsStatus.AutoEllipsis = true;
            _obs.AddWide(_obsOn, Theme.S(26));
            _obs.AddRow("Host (this PC = localhost)", _obsHost, null);
            _obs.AddRow("Port", _obsPort, null);
            _obs.AddRow("Password", _obsPass, "Stored encrypted for your Windows user");
            _obs.AddRow("Post-roll after capture (s)", _obsPost, "The lead-in before the capture is the pre-roll");
            _obs.AddWide(_obsChapters, Theme.S(26));
            _obs.AddWide(Ui.Flow(Ui.Btn("Test connection", delegate { TestObs(); }, false, 150)), Theme.S(36));
            _obs.AddWide(_obsStatus, Theme.S(20));
            _obs.AddNote("In OBS: Tools → WebSocket Server Settings → Enable, copy the password. Works with OBS on this PC or on your capture PC (use its IP). Recording on the gaming PC itself costs a few % — runs with OBS are marked.", Theme.Faint, 3);

            _routes = new Card("Routes", "Record your own path once; every run then replays it with the same input timing");
            _routeList = new ListBox { BackColor = Theme.Input, ForeColor = Theme.Text, BorderStyle = BorderStyle.None, Font = Theme.Body, IntegralHeight = false, Height = Theme.S(120) };
            _routes.AddWide(_routeList, Theme.S(120));
            _routeName = Ui.Txt("My route");
            _routes.AddRow("New route name", _routeName, null);
            // An empty or blank name falls back to "Route", and any other name is trimmed before
            // recording is armed on the main form.
            _routes.AddWide(Ui.Flow(
                Ui.Btn("Record new route (F9)", delegate { F.ArmRecording(string.IsNullOrWhiteSpace(_routeName.Text) ? "Route" : _routeName.Text.Trim()); }, true, 220),
                Ui.Btn("Delete", delegate { DeleteRoute(); }, false, 80),
                Ui.Btn("Folder", delegate { OpenFolder(AppPaths.Routes); }, false, 80)), Theme.S(46));
            _pan = Ui.Num(100, 20000, 1200, 100);
            _routes.AddRow("Pan speed (mouse counts/s)", _pan, "For the generated camera-pan routes");
            _routes.AddNote("Recording: launch the game yourself, stand at the start spot, press F9, play 30–90 s of calm traversal (no combat, no menus), press F9. Keyboard + mouse only — controller input isn't recorded.", Theme.Faint, 3);

            _boot = new Card("Boot sequence (Auto start trigger)", "Presses through the title screen so batches can run unattended");
            _bootText = Ui.Txt("", true);
            _boot.AddWide(_bootText, Theme.S(230));
            _bootErrors = _boot.AddNote("", Theme.Muted, 1);
            _boot.AddWide(Ui.Flow(
                Ui.Btn("Check", delegate { ValidateBoot(); }, false, 80),
                Ui.Btn("Reset to default", delegate
                {
                    // The built-in script is written with LF and turned into CRLF here, because a
                    // multiline WinForms TextBox only breaks lines on CRLF. Validating right after
                    // also saves the default, since ValidateBoot saves whenever a script passes.
                    _bootText.Text = "# Runs after the game window appears (Start trigger = Auto).\n# Commands: waitwindow, focus, wait <sec>, key <NAME> [holdMs],\n#           hold <NAME> <ms>, click, mouse <dx> <dy>\n# Calibrate the waits once on your PC: shader cache and Denuvo make boot time vary.\nwaitwindow 180\nwait 25          # studio logos + title screen\nfocus\nkey ENTER        # 'Press any key'\nwait 4\nkey ENTER        # Continue (first item in the main menu)\nwait 40          # loading into the world\n".Replace("\n", "\r\n");
                    ValidateBoot();
                }, false, 140)), Theme.S(36));

            _anchor = new Card("Start position lock", "Restores the same save before every run so each one starts on the same spot");
            _useAnchor = Ui.Chk("Restore the captured save before each run", false);
            _restoreSaves = Ui.Chk("Put my real saves back after the session", true);
            _anchorInfo = Ui.Lbl("", Theme.Small, Theme.Muted);
            _anchor.AddWide(_useAnchor, Theme.S(26));
            _anchor.AddWide(_restoreSaves, Theme.S(26));
            _anchor.AddWide(_anchorInfo, Theme.S(20));
            _anchor.AddWide(Ui.Flow(
                Ui.Btn("Capture current save as start", delegate { CaptureAnchor(); }, false, 230),
                Ui.Btn("Restore my latest save backup", delegate { RestoreSaves(); }, false, 230)), Theme.S(36));
            _anchor.AddNote("Quit the game at the spot you want first. Your saves are backed up before anything is swapped. With Steam Cloud on, Steam may ask which save to keep — pick the local one.", Theme.Warn, 3);

            _backup = new Card("Backups");
            _backup.AddNote("Your settings file is copied to the Backups folder before every session, and the very first copy is kept as GameUserSettings_ORIGINAL.ini.", Theme.Faint, 2);
            _backup.AddWide(Ui.Flow(
                Ui.Btn("Restore last session backup", delegate { RestoreLatest(); }, false, 220),
                Ui.Btn("Restore ORIGINAL (first run)", delegate { RestoreOriginal(); }, false, 220)), Theme.S(36));
            _backup.AddWide(Ui.Flow(
                Ui.Btn("Open backups", delegate { OpenFolder(AppPaths.Backups); }, false, 130)), Theme.S(36));

            // Adding the cards only parents them. Their on-screen positions come from LayoutBody,
            // not from the order of this array.
            Inner.Controls.AddRange(new Control[] { _game, _capture, _overlayCard, _padCard, _brandCard, _backup, _obs, _routes, _boot, _anchor });
            // Marks the page ready before the first DoLayout call, which lays out the cards added
            // above.
            IsReady = true;
            DoLayout();
        }

        /// <summary>
        /// Lays the cards out in two columns, left then right, each stacked from the top, and
        /// returns the lower of the two bottoms so the page can size its scroll area.
        /// </summary>
        protected override int LayoutBody(int x, int y, int width)
        {
            // The right column gets width minus colW minus Gap rather than colW, so an odd pixel
            // is not lost. For example, width 1001 with a Gap of 20 gives colW 490, and the right
            // column starts 510 px in and is 491 wide.
            int colW = (width - Gap) / 2;
            int ly = Stack(x, y, colW, _game, _capture, _overlayCard, _padCard, _brandCard, _backup);
            int ry = Stack(x + colW + Gap, y, width - colW - Gap, _obs, _routes, _boot, _anchor);
            return Math.Max(ly, ry);
        }

        /// <summary>
        /// Copies every config value into its control, then refreshes the logo, route list and
        /// anchor label from disk. Numeric values are clamped first, because assigning a
        /// NumericUpDown.Value outside its Minimum..Maximum throws.
        /// </summary>
        public void LoadFromConfig()
        {
            var c = F.Config;
            _exe.Text = c.GameExe;
            _ini.Text = c.SettingsIni;
            _saves.Text = c.SaveGamesDir;
            _appId.Text = c.SteamAppId;
            _args.Text = c.LaunchArgs;
            // Any launch method other than DirectExe, including a value from a newer or edited
            // config, shows as index 0, the Steam entry.
            _launch.SelectedIndex = c.Launch == LaunchMethod.DirectExe ? 1 : 0;
            _pm.Text = c.PresentMonPath;
            _pmArgs.Text = c.PresentMonExtraArgs;
            // Clamps to the same 1–30 bounds passed to Ui.Num for this box, so an edited
            // config.json with 0 or 60 loads as 1 or 30 instead of throwing.
            _lead.Value = Math.Max(1, Math.Min(30, c.LeadInSeconds));
            _timeout.Value = Math.Max(30, Math.Min(900, c.GameStartTimeoutSeconds));
            // Combo indices map to enums as 0 = Graceful, 1 = Force and 2 = LeaveRunning.
            // SaveToConfig uses the same mapping in reverse.
            _close.SelectedIndex = c.CloseAfterRun == CloseMode.Force ? 1 : c.CloseAfterRun == CloseMode.LeaveRunning ? 2 : 0;
            _restore.Checked = c.RestoreSettingsAfterSession;
            _sg.Checked = c.WriteScalabilityGroups;
            _beep.Checked = c.BeepCues;
            _useAnchor.Checked = c.UseSaveAnchor;
            _restoreSaves.Checked = c.RestoreSavesAfterSession;
            _pan.Value = Math.Max(100, Math.Min(20000, c.PanCountsPerSecond));
            // A null script falls back to the built-in default. Line endings are first collapsed
            // to LF and then expanded to CRLF, so text that already has CRLF is not doubled into
            // CR CR LF. For example, "a\r\nb" becomes "a\nb" and then "a\r\nb" again.
            _bootText.Text = (c.BootSequence ?? "# Runs after the game window appears (Start trigger = Auto).\n# Commands: waitwindow, focus, wait <sec>, key <NAME> [holdMs],\n#           hold <NAME> <ms>, click, mouse <dx> <dy>\n# Calibrate the waits once on your PC: shader cache and Denuvo make boot time vary.\nwaitwindow 180\nwait 25          # studio logos + title screen\nfocus\nkey ENTER        # 'Press any key'\nwait 4\nkey ENTER        # Continue (first item in the main menu)\nwait 40          # loading into the world\n").Replace("\r\n", "\n").Replace("\n", "\r\n");
            _statusOv.Checked = c.StatusOverlay;
            _liveOv.Checked = c.LiveOverlay;
            _corner.SelectedIndex = Math.Max(0, Math.Min(3, c.OverlayCorner));
            _askSteam.Checked = c.AskBeforeSteamLaunch;
            _obsOn.Checked = c.ObsEnabled;
            _obsHost.Text = c.ObsHost;
            _obsPort.Value = Math.Max(1, Math.Min(65535, c.ObsPort));
            // The config keeps only the protected form of the password. The box shows the plain
            // text, and SaveToConfig protects it again.
            _obsPass.Text = ObsClient.Unprotect(c.ObsPasswordProtected);
            _obsPost.Value = Math.Max(0, Math.Min(30, c.ObsPostRollSeconds));
            _obsChapters.Checked = c.ObsChapters;
            _chord.SelectedIndex = GamepadChords.IndexOf(c.GamepadChord);
            // Without this flag, setting _chName would fire BrandChanged, whose SaveToConfig would
            // copy the stale _chHandle text into c.ChannelHandle before the next line could load
            // the real value.
            _loadingBrand = true;
            _chName.Text = c.ChannelName ?? "";
            _chHandle.Text = c.ChannelHandle ?? "";
            _brandImages.Checked = c.BrandImages;
            _loadingBrand = false;
            // Loading runs these refreshes last, because they read files and state on disk rather
            // than config fields.
            RefreshLogo();
            RefreshRoutes();
            RefreshAnchor();
        }

        /// <summary>Write the UI into the config object (does not save to disk).</summary>
        public void SaveToConfig()
        {
            // Writes straight into the live F.Config instance, so callers that want the values on
            // disk must call F.Config.Save afterwards.
            var c = F.Config;
            c.GameExe = _exe.Text.Trim();
            c.SettingsIni = _ini.Text.Trim();
            c.SaveGamesDir = _saves.Text.Trim();
            // A blank App ID box is saved as the built-in default ID rather than an empty string.
            c.SteamAppId = string.IsNullOrWhiteSpace(_appId.Text) ? "4115450" : _appId.Text.Trim();
            c.LaunchArgs = _args.Text.Trim();
            c.Launch = _launch.SelectedIndex == 1 ? LaunchMethod.DirectExe : LaunchMethod.Steam;
            c.PresentMonPath = _pm.Text.Trim();
            c.PresentMonExtraArgs = _pmArgs.Text.Trim();
            c.LeadInSeconds = (int)_lead.Value;
            c.GameStartTimeoutSeconds = (int)_timeout.Value;
            // Index 0, and also -1 when nothing is selected, falls through to Graceful.
            c.CloseAfterRun = _close.SelectedIndex == 1 ? CloseMode.Force : _close.SelectedIndex == 2 ? CloseMode.LeaveRunning : CloseMode.Graceful;
            c.RestoreSettingsAfterSession = _restore.Checked;
            c.WriteScalabilityGroups = _sg.Checked;
            c.BeepCues = _beep.Checked;
            c.UseSaveAnchor = _useAnchor.Checked;
            c.RestoreSavesAfterSession = _restoreSaves.Checked;
            c.PanCountsPerSecond = (int)_pan.Value;
            // Stored with LF only. LoadFromConfig turns this back into CRLF for display, so the
            // text round-trips unchanged.
            c.BootSequence = _bootText.Text.Replace("\r\n", "\n");
            c.StatusOverlay = _statusOv.Checked;
            c.LiveOverlay = _liveOv.Checked;
            // SelectedIndex is -1 when nothing is selected, and Max turns that into corner 0.
            c.OverlayCorner = Math.Max(0, _corner.SelectedIndex);
            c.AskBeforeSteamLaunch = _askSteam.Checked;
            c.ObsEnabled = _obsOn.Checked;
            c.ObsHost = string.IsNullOrWhiteSpace(_obsHost.Text) ? "localhost" : _obsHost.Text.Trim();
            c.ObsPort = (int)_obsPort.Value;
            c.ObsPasswordProtected = ObsClient.Protect(_obsPass.Text);
            c.ObsPostRollSeconds = (int)_obsPost.Value;
            c.ObsChapters = _obsChapters.Checked;
            // Clamps the index into the Names array, so an unselected combo (-1) saves the first
            // chord name and never indexes out of range.
            c.GamepadChord = GamepadChords.Names[Math.Max(0, Math.Min(GamepadChords.Names.Length - 1, _chord.SelectedIndex))];
            c.ChannelName = _chName.Text.Trim();
            c.BrandImages = _brandImages.Checked;
            string h = _chHandle.Text.Trim();
            // Adds "@" only to a bare name. For example, "chan" becomes "@chan", while "@chan" and
            // "youtube.com/chan" (which contains '/') stay as typed, and empty stays empty.
            c.ChannelHandle = h.Length > 0 && !h.StartsWith("@") && h.IndexOf('/') < 0 ? "@" + h : h;
            // The header shows the channel name and logo, so it is redrawn after every save from
            // this page.
            F.RefreshHeader();
        }

        /// <summary>
        /// Looks up the game exe in the Steam libraries, resets the settings path to the default,
        /// and derives the save folder from the found exe or, if none is found, from the exe
        /// already in the box. The results are then saved to disk at once.
        /// </summary>
        void Detect()
        {
            string exe = GameLocator.FindGameExe();
            if (exe != null) _exe.Text = exe;
            // The settings path is overwritten with the default even when no exe is found.
            _ini.Text = GameLocator.DefaultSettingsIni;
            // If no save folder can be derived, the box keeps its current text instead of becoming
            // empty.
            _saves.Text = GameLocator.SaveGamesDirFor(exe ?? _exe.Text) ?? _saves.Text;
            SaveToConfig();
            F.Config.Save();
            F.SetStatus(exe != null ? Theme.Good : Theme.Warn,
                exe != null ? "Game found" : "Game not found in Steam libraries",
                exe ?? "Browse to steam\\ZALRELIA.exe in the game folder.");
        }

        /// <summary>
        /// Opens a file picker for one path box and persists the choice at once. Cancelling leaves
        /// both the box and the config untouched.
        /// </summary>
        void BrowseFile(TextBox box, string filter)
        {
            using (var dlg = new OpenFileDialog())
            {
                // An "All files" entry is always appended, so the user can still pick a file that
                // does not match the expected name.
                dlg.Filter = filter + "|All files|*.*";
                try
                {
                    // The picker starts in the current file's folder only when that file exists.
                    // The try block keeps a malformed path in the box from stopping the dialog
                    // from opening.
                    if (File.Exists(box.Text)) dlg.InitialDirectory = Path.GetDirectoryName(box.Text);
                }
                catch { }
                if (dlg.ShowDialog(this) == DialogResult.OK)
                {
                    box.Text = dlg.FileName;
                    SaveToConfig();
                    F.Config.Save();
                }
            }
        }

        static void OpenFolder(string dir)
        {
            // Quotes the path so folders with spaces open as one argument. A missing folder or a
            // failed start does nothing and shows no message.
            try { if (Directory.Exists(dir)) Process.Start("explorer.exe", "\"" + dir + "\""); } catch { }
        }

        /// <summary>
        /// Runs a 3-second PresentMon capture on a worker task and reports frame and process
        /// counts. SaveToConfig runs first so the path typed in the box is the one tested.
        /// </summary>
        void TestPresentMon()
        {
            SaveToConfig();
            var exe = F.Config.PresentMonPath;
            if (!File.Exists(exe))
            {
                MessageBox.Show(this, "PresentMon.exe not found:\n" + exe, "ZALRELIA Bench");
                return;
            }
            F.SetStatus(Theme.Blue, "Testing PresentMon…", "3-second capture of any running app");
            System.Threading.Tasks.Task.Run(delegate
            {
                var tmp = Path.Combine(Path.GetTempPath(), "galritix_pmtest.csv");
                string msg; bool ok = false;
                try
                {
                    // A leftover CSV from an earlier test is deleted first, so an old file cannot
                    // be counted as a success.
                    if (File.Exists(tmp)) File.Delete(tmp);
                    var psi = new ProcessStartInfo(exe, "--output_file \"" + tmp + "\" --timed 3 --terminate_after_timed --no_console_stats --session_name GalriTixTest --stop_existing_session")
                    {
                        UseShellExecute = false, CreateNoWindow = true,
                        RedirectStandardOutput = true, RedirectStandardError = true
                    };
                    using (var p = Process.Start(psi))
                    {
                        string outp = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
                        // Waits at most 15 s for the process to exit, so a hung PresentMon cannot
                        // block the task forever.
                        p.WaitForExit(15000);
                        var frames = PresentMonRunner.ParseCsv(tmp);
                        // Frames are grouped by process id, so the message tells how many distinct
                        // apps presented frames during the 3 s.
                        int procs = frames.GroupBy(fr => fr.Pid).Count();
                        // Success is judged only by whether the CSV exists, not by the frame
                        // count, so a capture with zero frames still counts as working.
                        ok = File.Exists(tmp);
                        msg = ok ? "PresentMon works: " + frames.Count + " frames from " + procs + " process(es) in 3 s."
                                 : "PresentMon did not write a capture.\n" + outp.Trim();
                    }
                }
                catch (Exception e) { msg = "PresentMon failed: " + e.Message; }
                // The worker task must not touch controls, so the result is marshalled back to the
                // UI thread with BeginInvoke.
                BeginInvoke(new Action(delegate
                {
                    // The status bar shows only the first line of the message. On failure, the
                    // full text, including PresentMon's own output, appears in the message box.
                    F.SetStatus(ok ? Theme.Good : Theme.Bad, ok ? "PresentMon OK" : "PresentMon problem", msg.Split(new[] { '\n' })[0]);
                    if (!ok) MessageBox.Show(this, msg, "ZALRELIA Bench");
                }));
            });
        }

        /// <summary>
        /// Connects to OBS on a worker task and shows the version and recording state in
        /// _obsStatus. Host and port come from the config after SaveToConfig, so a blank host is
        /// tested as "localhost".
        /// </summary>
        void TestObs()
        {
            SaveToConfig();
            // The password is read from the box, because the config holds only its protected form.
            string host = F.Config.ObsHost; int port = F.Config.ObsPort; string pass = _obsPass.Text;
            _obsStatus.Text = "Connecting to " + host + ":" + port + "…";
            _obsStatus.ForeColor = Theme.Muted;
            System.Threading.Tasks.Task.Run(delegate
            {
                string msg; bool ok = false;
                try
                {
                    using (var c = new ObsClient(host, port, pass))
                    {
                        c.Connect(4000);
                        bool rec = c.IsRecording();
                        ok = true;
                        msg = "Connected to OBS " + c.ObsVersion + " (websocket " + c.WebSocketVersion + ")"
                            + (rec ? " — currently recording" : " — ready");
                    }
                }
                catch (Exception e) { msg = e.Message; }
                BeginInvoke(new Action(delegate
                {
                    _obsStatus.Text = (ok ? "✔ " : "✖ ") + msg;
                    _obsStatus.ForeColor = ok ? Theme.Good : Theme.Bad;
                }));
            });
        }

        /// <summary>
        /// Fires on every keystroke in the name and handle boxes and on the checkbox. It saves the
        /// whole config to disk and repaints the avatar, but does nothing while LoadFromConfig is
        /// filling these fields.
        /// </summary>
        void BrandChanged()
        {
            if (_loadingBrand) return;
            SaveToConfig();
            F.Config.Save();
            _avatar.Invalidate();
        }

        /// <summary>
        /// Shows the logo's file name under the branding folder, or a hint when Branding.LogoFile
        /// is null, and repaints the preview and the header so both pick up the new logo state.
        /// </summary>
        void RefreshLogo()
        {
            string f = Branding.LogoFile;
            _logoInfo.Text = f != null ? "Logo: branding\\" + Path.GetFileName(f) : "No logo yet — your initials are shown. Choose a PNG or JPG (square works best).";
            _logoInfo.ForeColor = f != null ? Theme.Good : Theme.Muted;
            _avatar.Invalidate();
            F.RefreshHeader();
        }

        /// <summary>
        /// Cancelling the picker returns without changes. Any exception from Branding.SetLogo is
        /// shown to the user, and the current logo state is left as it was.
        /// </summary>
        void ChooseLogo()
        {
            using (var dlg = new OpenFileDialog())
            {
                dlg.Filter = "Images|*.png;*.jpg;*.jpeg;*.bmp;*.gif";
                dlg.Title = "Choose your channel logo";
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    Branding.SetLogo(dlg.FileName);
                    RefreshLogo();
                    F.SetStatus(Theme.Good, "Channel logo added", Path.GetFileName(dlg.FileName));
                }
                catch (Exception e) { MessageBox.Show(this, "Could not use that image: " + e.Message, "ZALRELIA Bench"); }
            }
        }

        /// <summary>
        /// Checks the chosen gamepad chord live for up to 20 s. A UI timer polls the pad, feeds the
        /// chord state into a ChordDetector, and records which events (armed, start, abort) have
        /// been seen so the label can report what works.
        /// </summary>
        void TestController()
        {
            SaveToConfig();
            ushort mask = GamepadChords.MaskOf(F.Config.GamepadChord);
            // A mask of 0 means no buttons are assigned, which this page treats as controller
            // start being turned off.
            if (mask == 0)
            {
                _padStatus.Text = "Controller start is off.";
                _padStatus.ForeColor = Theme.Muted;
                return;
            }
            if (!XInput.Available)
            {
                _padStatus.Text = "✖ XInput isn't available on this system.";
                _padStatus.ForeColor = Theme.Bad;
                return;
            }
            // Stops and disposes any earlier test timer, so pressing Test again restarts the test
            // rather than running two.
            if (_padTimer != null) { _padTimer.Stop(); _padTimer.Dispose(); }
            var pad = new GamepadWatcher();
            var det = new ChordDetector();
            var sw = Stopwatch.StartNew();
            string chord = GamepadChords.Short(F.Config.GamepadChord);
            bool sawArmed = false, sawStart = false, sawAbort = false;
            // 33 ms gives about 30 polls a second. A WinForms timer ticks on the UI thread, so the
            // handler can update _padStatus directly.
            _padTimer = new System.Windows.Forms.Timer { Interval = 33 };
            _padTimer.Tick += delegate
            {
                long now = sw.ElapsedMilliseconds;
                var r = pad.Poll(now);
                // The chord counts as held only when every button in the mask is down. For
                // example, with a two-button mask, pressing just one of them gives false.
                var ev = det.Update((r & mask) == mask, now);
                if (ev == ChordEvent.Armed) sawArmed = true;
                if (ev == ChordEvent.Start) sawStart = true;
                if (ev == ChordEvent.Abort) sawAbort = true;
                int pads = pad.ConnectedCount;
                string msg;
                if (pads == 0)
                {
                    // For the first 2.5 s with no pad connected the label says it is still
                    // looking, and only after that does it report an error.
                    msg = now < 2500 ? "Looking for a controller…" : "✖ No XInput controller found. Is it in XInput (Xbox) mode?";
                    _padStatus.ForeColor = now < 2500 ? Theme.Muted : Theme.Bad;
                }
                else if (det.Holding)
                {
                    double s = det.HeldMs(now) / 1000.0;
                    msg = chord + " held " + s.ToString("0.0", Fmt.Inv) + " s"
                        + (sawAbort && s >= 3 ? "  ·  ✔ abort (3 s)" : s >= 1 ? "  ·  beep — let go now to start, keep holding to abort" : "");
                    _padStatus.ForeColor = Theme.Gold;
                }
                else
                {
                    msg = "✔ Controller found (" + pads + ")" +
                          (sawStart && sawAbort ? " — start and abort both work." :
                           sawStart ? " — start works (let go after the beep); hold 3 s to try abort." :
                           sawAbort ? " — abort works; hold to the beep and let go to try start." :
                           " — hold " + chord + " until the beep, then let go.");
                    _padStatus.ForeColor = (sawStart || sawAbort) ? Theme.Good : Theme.Text;
                }
                _padStatus.Text = msg;
                // The test ends after 20 s, or earlier once both start and abort have been seen
                // and the chord is released.
                if (now > 20000 || (sawStart && sawAbort && !det.Holding))
                {
                    _padTimer.Stop();
                    // If a pad was found but the chord never reached the armed state, the final
                    // label says so, replacing the last progress message.
                    if (pads > 0 && !sawArmed)
                    {
                        _padStatus.Text = "Controller found, but " + chord + " wasn't held for 1 s.";
                        _padStatus.ForeColor = Theme.Warn;
                    }
                }
            };
            _padTimer.Start();
        }

        /// <summary>
        /// Rebuilds the list from the *.route files, sorted by path. Each entry shows the route's
        /// name, length and event count, or just the file name if Route.Load throws.
        /// </summary>
        void RefreshRoutes()
        {
            _routeList.Items.Clear();
            foreach (var f in Directory.GetFiles(AppPaths.Routes, "*.route").OrderBy(p => p))
            {
                string txt = Path.GetFileNameWithoutExtension(f);
                try
                {
                    var r = Route.Load(f);
                    txt = r.Name + "  —  " + (r.LengthMs / 1000.0).ToString("0.0", Fmt.Inv) + " s, " + r.Events.Count + " events";
                }
                catch { }
                _routeList.Items.Add(new RouteItem { File = f, Text = txt, Kind = RouteKind.RecordedRoute });
            }
            // The placeholder is a plain string, not a RouteItem, so selecting it and pressing
            // Delete does nothing.
            if (_routeList.Items.Count == 0) _routeList.Items.Add("(no recorded routes yet)");
        }

        /// <summary>
        /// Reloads the whole folder rather than adding just the given path, so the list stays in
        /// the same sorted order.
        /// </summary>
        public void OnRouteRecorded(string path)
        {
            RefreshRoutes();
        }

        /// <summary>
        /// After deleting, both this list and the Bench page's route list are refreshed, so neither
        /// keeps showing the removed file. A failed delete is ignored, and the refresh shows
        /// whether the file is still there.
        /// </summary>
        void DeleteRoute()
        {
            var it = _routeList.SelectedItem as RouteItem;
            if (it == null) return;
            if (MessageBox.Show(this, "Delete route?\n" + it.Text, "ZALRELIA Bench", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
            try { File.Delete(it.File); } catch { }
            RefreshRoutes();
            F.Bench.RefreshRoutes(null);
        }

        void ValidateBoot()
        {
            // Validates the LF form, which is the same text SaveToConfig would store.
            var errors = BootScript.Validate(_bootText.Text.Replace("\r\n", "\n"));
            _bootErrors.Text = errors.Count == 0
                ? "✔ Script OK. Keys: ENTER, ESC, SPACE, W/A/S/D, UP/DOWN/LEFT/RIGHT, F1–F8, F11, F12, letters, digits."
                : "✖ " + string.Join("  ·  ", errors);
            _bootErrors.ForeColor = errors.Count == 0 ? Theme.Good : Theme.Bad;
            // The config is written to disk from here only when the script has no errors.
            if (errors.Count == 0) { SaveToConfig(); F.Config.Save(); }
        }

        void RefreshAnchor()
        {
            string when = Backups.AnchorCaptured();
            _anchorInfo.Text = Backups.AnchorExists ? "Start position captured " + when : "No start position captured yet.";
            _anchorInfo.ForeColor = Backups.AnchorExists ? Theme.Good : Theme.Muted;
        }

        /// <summary>
        /// Backs up the current saves and then records them as the start anchor. The game must be
        /// closed and the save folder must exist. The backup runs first, so the user's saves are
        /// copied before the anchor is taken.
        /// </summary>
        void CaptureAnchor()
        {
            SaveToConfig();
            if (GameLocator.IsRunning())
            {
                MessageBox.Show(this, "Quit the game first (at the spot you want runs to start from).", "ZALRELIA Bench");
                return;
            }
            if (!Directory.Exists(F.Config.SaveGamesDir))
            {
                MessageBox.Show(this, "Save folder not found:\n" + F.Config.SaveGamesDir, "ZALRELIA Bench");
                return;
            }
            try
            {
                Backups.BackupSaves(F.Config.SaveGamesDir);
                Backups.CaptureAnchor(F.Config.SaveGamesDir);
                RefreshAnchor();
                F.SetStatus(Theme.Good, "Start position captured", "Turn on 'Restore the captured save before each run' to use it.");
            }
            catch (Exception e)
            {
                MessageBox.Show(this, "Capture failed: " + e.Message, "ZALRELIA Bench");
            }
        }

        void RestoreSaves()
        {
            if (GameLocator.IsRunning()) { MessageBox.Show(this, "Quit the game first.", "ZALRELIA Bench"); return; }
            // Picks the SaveGames_* backup folder whose name sorts last, and treats it as the
            // newest.
            var newest = new DirectoryInfo(AppPaths.Backups).GetDirectories("SaveGames_*").OrderByDescending(d => d.Name).FirstOrDefault();
            if (newest == null) { MessageBox.Show(this, "No save backups yet.", "ZALRELIA Bench"); return; }
            // The confirmation shows the folder name with its "SaveGames_" prefix removed.
            if (MessageBox.Show(this, "Copy the save backup from " + newest.Name.Replace("SaveGames_", "") + " back into the game?",
                "ZALRELIA Bench", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
            Backups.RestoreSaves(newest.FullName, F.Config.SaveGamesDir);
            F.SetStatus(Theme.Good, "Saves restored", newest.FullName);
        }

        /// <summary>
        /// Copies the most recent session backup over the settings file and then calls
        /// Backups.ClearPending. The game must be closed, since it rewrites its settings on exit.
        /// </summary>
        void RestoreLatest()
        {
            if (GameLocator.IsRunning()) { MessageBox.Show(this, "Quit the game first — it rewrites its settings on exit.", "ZALRELIA Bench"); return; }
            var f = Backups.LatestSessionIni();
            if (f == null) { MessageBox.Show(this, "No session backup yet.", "ZALRELIA Bench"); return; }
            if (MessageBox.Show(this, "Put back your settings from right before the last benchmark session?\n" + Path.GetFileName(f),
                "ZALRELIA Bench", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
            Backups.RestoreIni(f, F.Config.SettingsIni);
            Backups.ClearPending();
            F.SetStatus(Theme.Good, "Settings restored", f);
        }

        /// <summary>
        /// Like RestoreLatest, but it copies back the first backup ever made, and it does not call
        /// Backups.ClearPending.
        /// </summary>
        void RestoreOriginal()
        {
            if (GameLocator.IsRunning()) { MessageBox.Show(this, "Quit the game first — it rewrites its settings on exit.", "ZALRELIA Bench"); return; }
            if (!File.Exists(Backups.OriginalIni)) { MessageBox.Show(this, "No original backup yet (it's made the first time you run a benchmark).", "ZALRELIA Bench"); return; }
            if (MessageBox.Show(this, "Put back the settings file exactly as it was before ZALRELIA Bench first touched it?",
                "ZALRELIA Bench", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
            Backups.RestoreIni(Backups.OriginalIni, F.Config.SettingsIni);
            F.SetStatus(Theme.Good, "Original settings restored", F.Config.SettingsIni);
        }

        /// <summary>
        /// A small custom-painted control with a transparent background that draws the channel
        /// avatar. It repaints whenever the page calls Invalidate after a branding or logo change.
        /// </summary>
        class AvatarPreview : Control
        {
            public AvatarPreview()
            {
                SetStyle(ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
                BackColor = Color.Transparent;
                Size = new Size(Theme.S(52), Theme.S(52));
            }
            protected override void OnPaint(PaintEventArgs e)
            {
                Theme.Smooth(e.Graphics);
                // Insets the drawing by 2 scaled pixels on the top and left and 5 in total from
                // the width and height, so the avatar's antialiased edge is not clipped by the
                // control's bounds.
                Branding.DrawAvatar(e.Graphics, new RectangleF(Theme.Sf(2), Theme.Sf(2), Width - Theme.Sf(5), Height - Theme.Sf(5)));
            }
        }
    }
}
