using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using GalriTix.Core;

namespace GalriTix.UI
{
    /// <summary>
    /// The Benchmark page: pick a settings preset, pick a route / capture mode, start.
    /// Start writes the settings to the game, launches it, waits for the in-game hotkey
    /// (or boot-sequence automation), captures with PresentMon, then restores your own
    /// settings — the whole benchmark runner lives behind <see cref="MainForm"/>.
    /// </summary>
    public class BenchmarkPage : Page
    {
        // ---------- cards ----------
        readonly Card _gfx, _display, _ingame, _run, _pc, _live, _presetsCard;

        // ---------- controls ----------
        readonly DarkCombo _preset, _rt, _sr, _hair, _wm, _res, _vsync, _fps;
        readonly DarkCombo _ups, _fg, _reflex;
        readonly DarkCombo _route, _trigger;
        readonly DarkCombo _presets;
        readonly NumericUpDown _dur, _reps;
        readonly TextBox _label, _notes, _log;
        readonly CheckBox _warmup;
        readonly FlatButton _start, _loadCurrent, _presetSave, _presetDelete;
        readonly Label _pcInfo, _liveTitle, _liveDetail, _presetNote, _srNote;
        readonly ProgressLine _liveProg;
        readonly Dictionary<string, DarkCombo> _details = new Dictionary<string, DarkCombo>();
        readonly ToolTip _tip = new ToolTip();
        List<BenchPreset> _presetList = new List<BenchPreset>();
        bool _suspend;   // silences change handlers while filling / resetting controls
        bool _fillingPresets;

        static readonly string[] FpsOptions = {
            "Keep game's current", "Off", "30", "40", "45", "60", "90", "120", "144", "165", "240"
        };

        public BenchmarkPage(MainForm f) : base(f, "Benchmark",
            "Pick settings, then Start. ZALRELIA Bench writes them to the game, launches it, " +
            "captures every frame with PresentMon, then puts your own settings back.")
        {
            // ===== left column: the settings =====
            _gfx = new Card("Graphics", "Written to GameUserSettings.ini before launch");
            _preset = DarkCombo.Of(ZalreliaSettings.PresetNames);
            _rt = DarkCombo.Of(ZalreliaSettings.RayTracing);
            _sr = DarkCombo.Of(ZalreliaSettings.SrModes);
            _hair = DarkCombo.Of(new[] { "Keep game's current", "Off", "On" });
            _gfx.AddRow("Quality Preset", _preset);
            _gfx.AddRow("Ray Tracing Quality", _rt);
            _gfx.AddRow("Super Resolution Mode", _sr);
            _gfx.AddRow("High-Quality Hair", _hair);

            _gfx.AddSection("Graphics details");
            foreach (var def in ZalreliaSettings.Details)
            {
                var d = DarkCombo.Of(def.Options);
                // Each detail starts at index 4. That is the same level GetBenchConfig falls back
                // to for the preset when nothing is selected.
                d.SelectedIndex = 4;
                d.SelectedIndexChanged += delegate { OnDetailChanged(); };
                _details[def.Key] = d;
                _gfx.AddRow(def.Label, d);
            }
            _gfx.RowGap = Theme.S(3);

            _preset.SelectedIndexChanged += delegate { OnPresetChanged(); };

            _display = new Card("Display");
            _wm = DarkCombo.Of(new[] { "Keep game's current", "Fullscreen", "Borderless", "Windowed" });
            _res = new DarkCombo(); FillResolutions(); _res.SelectedIndex = 0;
            _vsync = DarkCombo.Of(new[] { "Keep game's current", "Off", "On" });
            _fps = DarkCombo.Of(FpsOptions);
            _display.AddRow("Window Mode", _wm);
            _display.AddRow("Resolution", _res, "Borderless always renders at desktop size");
            _display.AddRow("V-Sync", _vsync);
            _display.AddRow("Frame Rate Limit", _fps);

            _ingame = new Card("Set in the game's menu",
                "Stored in the game's encrypted save — recorded with each result");
            _ups = DarkCombo.Of(ZalreliaSettings.Upscalers);
            _fg = DarkCombo.Of(ZalreliaSettings.FrameGens);
            _reflex = DarkCombo.Of(ZalreliaSettings.Reflex);
            _ingame.AddRow("Super Resolution Method", _ups);
            _ingame.AddRow("Frame Generation", _fg);
            _ingame.AddRow("NVIDIA Reflex", _reflex);
            _ingame.AddNote("ZALRELIA Bench can't switch these, so set them once in-game and match them here. " +
                            "The menu wins for the graphics settings too: each run is checked against what the game kept.",
                            Theme.Faint, lines: 3);
            _srNote = _ingame.AddNote("", Theme.Gold, lines: 3);
            _ups.SelectedIndexChanged += delegate { UpdateSrNote(); };
            _sr.SelectedIndexChanged += delegate { UpdateSrNote(); };

            _run = new Card("Run");
            _route = new DarkCombo();
            _dur = Ui.Num(10, 900, 60, 5);
            _trigger = DarkCombo.Of(new[] { "Hotkey — press F9 when in position", "Auto — boot sequence (unattended)" });
            _reps = Ui.Num(1, 10, 3);
            _label = Ui.Txt("");
            _notes = Ui.Txt("");
            _run.AddRow("Route", _route);
            _run.AddRow("Duration (seconds)", _dur);
            _run.AddRow("Start trigger", _trigger);
            _run.AddRow("Passes", _reps, "3 passes give a more stable average");
            _warmup = Ui.Chk("Warm-up pass first", false);
            _run.AddRow("Warm-up", _warmup, "Not counted; after each game launch");
            _tip.SetToolTip(_warmup,
                "One extra pass after each game launch, before pass 1, that isn't counted:\n" +
                "shaders compile and assets stream in on the first trip through a route.\n" +
                "Needs the F9 start. Kept in Results\\_warmup for reference.");
            _run.AddRow("Label (optional)", _label);
            _run.AddRow("Notes", _notes);
            _route.SelectedIndexChanged += delegate { OnRouteChanged(); };
            // The warm-up checkbox is enabled only for the hotkey trigger (index 0).
            _trigger.SelectedIndexChanged += delegate { _warmup.Enabled = _trigger.SelectedIndex == 0; };

            _pc = new Card("This PC");
            _pcInfo = Ui.Lbl("Reading system info…", Theme.Small, Theme.Mix(Theme.Text, Theme.Muted, 0.35f));
            _pcInfo.AutoSize = false;
            _pc.AddWide(_pcInfo, Theme.S(150));

            // ===== right column: action + live status =====
            _start = Ui.Btn("Start benchmark", delegate { StartClicked(); }, primary: true, width: 0);
            _start.Height = Theme.S(56);
            _loadCurrent = Ui.Btn("Load the game's current settings", delegate { LoadCurrentFromGame(); }, width: 0);
            _presetsCard = new Card("Presets", "Settings, route, length and passes in one pick");
            _presets = new DarkCombo { MaxDropDownItems = 16 };
            _presets.SelectedIndexChanged += delegate { if (!_fillingPresets) ApplyPreset(_presets.SelectedItem as BenchPreset); };
            _presetSave = Ui.Btn("Save as preset…", delegate { SavePreset(); }, width: 150);
            _presetDelete = Ui.Btn("Remove", delegate { DeletePreset(); }, width: 90);
            _presetNote = Ui.Lbl("", Theme.Small, Theme.Faint);
            _presetNote.AutoEllipsis = true;
            _presetsCard.AddWide(_presets, Theme.S(28));
            _presetsCard.AddWide(_presetNote, Theme.S(34));
            _presetsCard.AddWide(Ui.Flow(_presetSave, _presetDelete), Theme.S(34));
            _tip.SetToolTip(_presetSave,
                "Saves everything on this page as Presets\\<name>.json beside GalriTix.exe —\n" +
                "copy the folder to a handheld and the presets come along.");
            _live = new Card("Live");
            _liveTitle = Ui.Lbl("Idle", Theme.Num(15));
            _liveTitle.Height = Theme.S(28);
            _liveTitle.AutoEllipsis = true;
            _liveDetail = Ui.Lbl("F9 start · F10 abort  ·  controller: hold to the beep, let go = start · hold 3 s = abort",
                Theme.Small, Theme.Muted);
            _liveDetail.Height = Theme.S(36);
            _liveDetail.AutoEllipsis = true;
            _liveProg = new ProgressLine();
            _log = Ui.Txt("", multiline: true);
            _log.ReadOnly = true;
            _log.Font = Theme.F("Consolas|Cascadia Mono", 8.5f);
            _log.BackColor = Theme.Mix(Theme.Surface, Theme.Bg, 0.5f);
            _log.BorderStyle = BorderStyle.None;
            _live.AddWide(_liveTitle, Theme.S(28));
            _live.AddWide(_liveDetail, Theme.S(36));
            _live.AddWide(_liveProg, Theme.S(4));
            _live.AddGap(4);
            _live.AddWide(_log, Theme.S(220));

            Inner.Controls.AddRange(new Control[] { _gfx, _display, _ingame, _run, _pc, _start, _loadCurrent, _presetsCard, _live });

            RefreshRoutes(null);
            RefreshPresets(null);
            UpdateSrNote();
            IsReady = true;
            DoLayout();
        }

        protected override int LayoutBody(int x, int y, int width)
        {
            // Three columns: graphics; display, in-game and run; action, presets, PC and live status.
            int w1 = (int)(width * 0.35), w2 = (int)(width * 0.31), w3 = width - w1 - w2 - 2 * Gap;
            int lh = Stack(x, y, w1, _gfx);
            int mh = Stack(x + w1 + Gap, y, w2, _display, _ingame, _run);
            int rh = Stack(x + w1 + w2 + 2 * Gap, y, w3, _start, _presetsCard, _loadCurrent, _pc, _live);
            return Math.Max(lh, Math.Max(mh, rh));
        }

        // ---------- resolutions ----------
        void FillResolutions()
        {
            var (curW, curH, _) = SystemInfo.DisplayMode();
            _res.Items.Clear();
            _res.Items.Add("Keep game's current");
            var list = ZalreliaSettings.CommonResolutions.ToList();
            // The current desktop size is added when it isn't one of the common sizes. Sorting is
            // by pixel count, so 1920 x 1080 (2,073,600) comes before 2560 x 1440 (3,686,400).
            if (curW > 0 && curH > 0 && !list.Contains((curW, curH))) list.Add((curW, curH));
            foreach (var r in list.OrderBy(r => r.W * r.H))
                _res.Items.Add(r.W + " x " + r.H + (r.W == curW && r.H == curH ? "  (desktop)" : ""));
        }

        /// <summary>Re-number the resolution list after a desktop monitor change.</summary>
        public void RefreshDesktopResolution()
        {
            // This strips the "  (desktop)" tag, turning "2560 x 1440  (desktop)" into "2560 x
            // 1440", so the entry can be found again after the list is rebuilt. Index 0 ("Keep
            // game's current") gives null.
            string prev = _res.SelectedIndex > 0 ? _res.Text.Split(new[] { "  (" }, StringSplitOptions.None)[0] : null;
            FillResolutions();
            int idx = 0;
            if (prev != null)
            {
                for (int i = 1; i < _res.Items.Count; i++)
                    if (_res.Items[i].ToString().StartsWith(prev)) idx = i;
                // If the previous resolution is no longer in the rebuilt list, it is added back as
                // a plain entry so the selection is not lost.
                if (idx == 0) { _res.Items.Add(prev); idx = _res.Items.Count - 1; }
            }
            _res.SelectedIndex = idx;
        }

        /// <summary>The in-game SR picker's meaning depends on the chosen method — say so.</summary>
        void UpdateSrNote()
        {
            // This returns early if called before the note label exists.
            if (_srNote == null) return;
            string up = _ups.Text;
            // Math.Max guards against -1 when no mode is selected. A negative level means the mode
            // is unmapped for this upscaler.
            int lvl = ZalreliaSettings.GameSrLevel(up, Math.Max(0, _sr.SelectedIndex));
            _srNote.Text = ZalreliaSettings.OwnSrNumbering(up) && lvl < 0
                ? up + " " + ZalreliaSettings.SrModes[Math.Max(0, _sr.SelectedIndex)] +
                  " isn't mapped yet: the game numbers " + up + " modes its own way and only " +
                  ZalreliaSettings.KnownSrModes(up) + " " + (ZalreliaSettings.KnownSrModes(up).Contains(" and ") ? "are" : "is") +
                  " known. Set it in the game menu; the run shows the number the game used."
                : "";
            _ingame.SetRowVisible(_srNote, _srNote.Text.Length > 0);
            // Layout is redone only once the constructor has finished, since it runs DoLayout
            // itself at the end.
            if (IsReady) DoLayout();
        }

        // ---------- presets ----------

        void RefreshPresets(string select)
        {
            // While this flag is set, the presets combo's change handler skips ApplyPreset.
            // Rebuilding the list and setting SelectedIndex therefore doesn't load a preset.
            _fillingPresets = true;
            _presetList = Presets.LoadAll();
            _presets.Items.Clear();
            _presets.Items.Add("Choose a preset…");
            foreach (var p in _presetList) _presets.Items.Add(p);
            int idx = 0;
            for (int i = 0; i < _presetList.Count; i++)
                if (select != null && string.Equals(_presetList[i].Name, select, StringComparison.OrdinalIgnoreCase)) idx = i + 1;
            _presets.SelectedIndex = idx;
            var cur = idx > 0 ? _presetList[idx - 1] : null;
            _presetNote.Text = cur != null ? NoteOf(cur)
                : _presetList.Count + " presets: the project's passes are built in; save your own with the button below.";
            _presetDelete.Enabled = cur != null && !cur.BuiltIn;
            _fillingPresets = false;
        }

        void ApplyPreset(BenchPreset p)
        {
            _presetDelete.Enabled = p != null && !p.BuiltIn;
            if (p == null)
            {
                _presetNote.Text = _presetList.Count + " presets: the project's passes are built in; save your own with the button below.";
                return;
            }
            var (deskW, deskH, _) = SystemInfo.DisplayMode();
            var cfg = p.Resolve(deskW, deskH);
            SetBenchConfig(cfg);
            var run = p.ResolveRun();
            bool missingRoute = run.Route == RouteKind.RecordedRoute && !File.Exists(run.RouteFile);
            if (missingRoute)
                run.Route = RouteKind.Manual;   // don't guess a route from another folder — but keep the rest
            else if (run.Route == RouteKind.RecordedRoute)
                RefreshRoutes(run.RouteFile);   // pin the combo to that file rather than a same-named copy
            SetRunOptions(run);
            // SetRunOptions only selects a recorded route it finds in the combo, and RefreshRoutes
            // lists only files in the Routes folder. A route file that exists elsewhere therefore
            // leaves some other route selected, so the run falls back to Manual and is applied
            // again.
            if (run.Route == RouteKind.RecordedRoute &&
                !string.Equals((_route.SelectedItem as RouteItem)?.File, run.RouteFile, StringComparison.OrdinalIgnoreCase))
            {
                missingRoute = true;
                run.Route = RouteKind.Manual;
                SetRunOptions(run);
            }
            _presetNote.Text = NoteOf(p);
            if (missingRoute)
                F.SetStatus(Theme.Warn, "Loaded preset: " + p.Name + " — its route isn't in this PC's Routes folder",
                    p.Run?.RouteFile + " — the route is Manual instead.");
            else
                F.SetStatus(Theme.Good, "Loaded preset: " + p.Name, cfg.Describe() + "  ·  " + run.DurationSeconds + " s × " + run.Repetitions + (run.WarmupPass ? " + warm-up" : ""));
        }

        static string NoteOf(BenchPreset p) =>
            (p.BuiltIn ? "Built in · " : "Yours · ") + (string.IsNullOrWhiteSpace(p.Note) ? (p.DesktopResolution ? "uses this PC's desktop resolution" : "") : p.Note);

        void SavePreset()
        {
            var sel = _presets.SelectedItem as BenchPreset;
            var bench = GetBenchConfig();
            var (deskW, deskH, _) = SystemInfo.DisplayMode();
            // This is true only for an explicit resolution equal to the desktop. "Keep game's
            // current" gives ResX 0, so it can never be saved as a desktop-resolution preset.
            bool desk = bench.ResX > 0 && bench.ResX == deskW && bench.ResY == deskH;
            // When a built-in preset is selected, the name starts empty, so saving doesn't default
            // to a built-in's name.
            using (var dlg = new PresetDialog(sel != null && !sel.BuiltIn ? sel.Name : "",
                                              sel?.Note ?? "",
                                              desk || (sel?.DesktopResolution ?? false),
                                              desktopEnabled: desk))
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                var name = dlg.PresetName;
                var file = Presets.PathFor(name);
                // Matching on the file path as well as the name means a different name that
                // PathFor maps to an existing file still asks before overwriting it. Built-in
                // presets never count as a clash.
                var clash = _presetList.FirstOrDefault(x => !x.BuiltIn &&
                    (string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase) ||
                     string.Equals(x.FilePath, file, StringComparison.OrdinalIgnoreCase)));
                if (clash != null && MessageBox.Show(this, "Replace your preset '" + clash.Name + "'?", "ZALRELIA Bench",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                var p = new BenchPreset { Name = name, Note = dlg.Note,
                                          Bench = bench, Run = GetRunOptions(),
                                          DesktopResolution = dlg.DesktopResolution && desk };
                // A desktop-resolution preset stores 0 x 0. ApplyPreset passes the loading PC's
                // desktop size to Resolve, so the preset follows each machine's own desktop.
                if (p.DesktopResolution) { p.Bench.ResX = 0; p.Bench.ResY = 0; }
                try { Presets.Save(p); }
                catch (Exception ex) { MessageBox.Show(this, "Could not save the preset: " + ex.Message, "ZALRELIA Bench"); return; }
                RefreshPresets(p.Name);
                F.SetStatus(Theme.Good, "Preset saved: " + p.Name, Presets.PathFor(p.Name));
            }
        }

        void DeletePreset()
        {
            var p = _presets.SelectedItem as BenchPreset;
            if (p == null || p.BuiltIn) return;
            if (MessageBox.Show(this, "Remove your preset '" + p.Name + "'?\nIts file in the Presets folder is deleted.",
                    "ZALRELIA Bench", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            try { Presets.Delete(p); }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, "ZALRELIA Bench"); return; }
            RefreshPresets(null);
            F.SetStatus(Theme.Faint, "Preset removed", p.Name);
        }

        // ---------- preset interactions ----------
        void OnPresetChanged()
        {
            if (_suspend) return;
            int i = _preset.SelectedIndex;
            if (i < 0 || i > 4) return;                     // "Custom" slot only appears as a result
            _suspend = true;
            // Detail index i is set to preset index i, so the detail option lists and the first
            // five preset names must share positions 0..4. The suspend stops OnDetailChanged from
            // flipping the headline to Custom halfway through the loop.
            foreach (var cb in _details.Values) cb.SelectedIndex = i;
            _suspend = false;
        }

        void OnDetailChanged()
        {
            if (_suspend) return;
            // If every detail agrees, mirror that on the headline; otherwise show Custom.
            var distinct = _details.Values.Select(c => c.SelectedIndex).Distinct().ToList();
            _suspend = true;
            // If every detail sits at index 2, the headline shows 2. Any disagreement, or no
            // details at all (zero distinct values), selects 5, the Custom slot.
            _preset.SelectedIndex = distinct.Count == 1 ? distinct[0] : 5;
            _suspend = false;
        }

        void OnRouteChanged()
        {
            var r = _route.SelectedItem as RouteItem;
            bool recorded = r != null && r.Kind == RouteKind.RecordedRoute;
            _dur.Enabled = !recorded;
            // The route length is rounded and clamped to the duration range, so 62.4 s becomes 62
            // and a 1200 s route becomes 900. The field is disabled because the recording sets the
            // length.
            if (recorded && r.LengthSec > 0)
                _dur.Value = Math.Max(_dur.Minimum, Math.Min(_dur.Maximum, (decimal)Math.Round(r.LengthSec)));
        }

        /// <summary>Rescan Routes\*.route. Pass the file to pre-select (loading a preset).</summary>
        public void RefreshRoutes(string selectFile)
        {
            string prevFile = (_route.SelectedItem as RouteItem)?.File;
            RouteKind? prevKind = (_route.SelectedItem as RouteItem)?.Kind;
            _route.Items.Clear();
            _route.Items.Add(new RouteItem { Kind = RouteKind.Manual, Text = "Manual — you play for the duration" });
            _route.Items.Add(new RouteItem { Kind = RouteKind.CameraPan, Text = "Camera pan — stand still, slow 360° turns" });
            _route.Items.Add(new RouteItem { Kind = RouteKind.WalkAndPan, Text = "Walk + pan — hold W, sweep the camera" });
            // Files are listed in path order. An unreadable file keeps 0 s, so selecting it leaves
            // the duration unchanged.
            foreach (var p in Directory.GetFiles(AppPaths.Routes, "*.route").OrderBy(p => p))
            {
                double secs = 0;
                string name = Path.GetFileNameWithoutExtension(p);
                try
                {
                    var route = Route.Load(p);
                    secs = route.LengthMs / 1000.0;
                    if (!string.IsNullOrWhiteSpace(route.Name)) name = route.Name;
                }
                catch { /* listed by filename if unreadable */ }
                _route.Items.Add(new RouteItem
                {
                    Kind = RouteKind.RecordedRoute, File = p, LengthSec = secs,
                    Text = "Recorded: " + name + "  (" + secs.ToString("0", Fmt.Inv) + " s)"
                });
            }
            // An explicit file wins, otherwise the previously selected file. With no file to
            // match, a built-in route kind is kept, and recorded routes are matched only by file.
            // Index 0 (Manual) is the fallback.
            string want = selectFile ?? prevFile;
            int sel = 0;
            for (int i = 0; i < _route.Items.Count; i++)
            {
                var it = (RouteItem)_route.Items[i];
                if (want != null && string.Equals(it.File, want, StringComparison.OrdinalIgnoreCase)) sel = i;
                else if (want == null && prevKind.HasValue && it.Kind == prevKind.Value && it.Kind != RouteKind.RecordedRoute) sel = i;
            }
            _route.SelectedIndex = sel;
        }

        void LoadCurrentFromGame()
        {
            try
            {
                var cur = BenchConfig.FromIni(IniFile.Load(F.Config.SettingsIni));
                // The ini carries no frame-gen / Reflex keys, so keep whatever is chosen here.
                var mine = GetBenchConfig();
                // The upscaler also comes from the page, so the mode mapping below uses the method
                // chosen here.
                cur.Upscaler = mine.Upscaler;
                cur.FrameGen = mine.FrameGen;
                cur.Reflex = mine.Reflex;
                string note = "";
                if (ZalreliaSettings.OwnSrNumbering(cur.Upscaler))
                {
                    // For upscalers that number modes their own way, the game's level is mapped
                    // back to a page index. An unmapped level keeps the page's mode and adds a
                    // warning.
                    int chosen = ZalreliaSettings.ModeFromGameLevel(cur.Upscaler, cur.SrMode);
                    if (chosen >= 0) cur.SrMode = chosen;
                    else { note = "  ·  the game's " + cur.Upscaler + " mode number " + cur.SrMode + " isn't mapped yet — check the mode"; cur.SrMode = mine.SrMode; }
                }
                SetBenchConfig(cur);
                F.SetStatus(note.Length > 0 ? Theme.Warn : Theme.Good, "Loaded the game's current settings",
                    cur.Describe() + note);
            }
            catch (Exception ex) { MessageBox.Show(this, "Could not read the game settings:\n" + ex.Message, "ZALRELIA Bench"); }
        }

        void StartClicked()
        {
            var cfg = GetBenchConfig();
            var run = GetRunOptions();
            if (run.Route == RouteKind.RecordedRoute && !File.Exists(run.RouteFile))
            {
                MessageBox.Show(this, "Pick a recorded route, or record one in Setup → Routes.", "ZALRELIA Bench"); return;
            }
            if (!F.Config.FirstRunTipsShown)
            {
                string msg = "What happens now:\n\n" +
                    "1. Your current game settings are backed up (Backups folder).\n" +
                    "2. The settings you picked are written to the game.\n" +
                    "3. Phantom Blade Zero is launched through Steam.\n" +
                    (run.Trigger == StartTrigger.Hotkey
                        ? "4. Load into the world, go to your start spot, press F9" +
                          (GamepadChords.Short(F.Config.GamepadChord).Length > 0
                            ? " (or hold " + GamepadChords.Short(F.Config.GamepadChord) + " until the beep, then let go)" : "") + ".\n"
                        : "4. The boot sequence presses through the title screen for you.\n") +
                    "5. PresentMon records every frame for the run; you hear a beep at start and end.\n" +
                    "6. The game is closed and your own settings are restored.\n\n" +
                    "F10 aborts at any time" +
                    (GamepadChords.Short(F.Config.GamepadChord).Length > 0
                        ? " (or keep holding " + GamepadChords.Short(F.Config.GamepadChord) + " for 3 s)" : "") +
                    ". Settings that live only in the game's menu (upscaler method, frame generation, Reflex) are not changed.";
                // Cancelling returns without starting and without marking the tips as shown, so
                // they appear again on the next Start.
                if (MessageBox.Show(this, msg, "ZALRELIA Bench — first run", MessageBoxButtons.OKCancel, MessageBoxIcon.Information) != DialogResult.OK)
                    return;
                F.Config.FirstRunTipsShown = true;
            }
            var jobs = new List<BenchJob>();
            // There is one job per pass, numbered 1..Repetitions, and each gets its own Clone of
            // the config and options.
            for (int i = 1; i <= run.Repetitions; i++)
                jobs.Add(new BenchJob { Config = cfg.Clone(), Options = run.Clone(), Rep = i, RepTotal = run.Repetitions });
            F.StartSession(jobs);
        }

        // ---------- settings editor ----------

        /// <summary>Everything the editors collect, assembled into a fresh BenchConfig.</summary>
        public BenchConfig GetBenchConfig()
        {
            var c = new BenchConfig
            {
                Preset = _preset.SelectedIndex < 0 ? 4 : _preset.SelectedIndex,
                RayTracing = Math.Max(0, _rt.SelectedIndex),
                SrMode = Math.Max(0, _sr.SelectedIndex),
                Hair = _hair.SelectedIndex - 1,      // -1 keep, 0 off, 1 on
                WindowMode = _wm.SelectedIndex - 1,
                VSync = _vsync.SelectedIndex - 1,
                Upscaler = _ups.Text, FrameGen = _fg.Text, Reflex = _reflex.Text,
                Details = _details.ToDictionary(kv => kv.Key, kv => Math.Max(0, kv.Value.SelectedIndex))
            };
            if (_res.SelectedIndex > 0)
            {
                // Splitting on 'x' and space turns "2560 x 1440  (desktop)" into "2560", "1440"
                // and "(desktop)". Only the first two parts are used.
                var parts = _res.Text.Split(new[] { 'x', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                c.ResX = int.Parse(parts[0]); c.ResY = int.Parse(parts[1]);
            }
            // Index 0 means keep (-1) and index 1 means Off (0). Anything else is the number
            // shown, for example "144" gives 144.
            c.FrameRateLimit = _fps.SelectedIndex <= 0 ? -1
                             : _fps.SelectedIndex == 1 ? 0 : int.Parse(_fps.Text);
            return c;
        }

        /// <summary>Fill every editor from a config (used by presets and the saved settings).</summary>
        public void SetBenchConfig(BenchConfig c)
        {
            if (c == null) return;
            // The substitution is made on a clone, so the caller's config keeps its own upscaler
            // and mode.
            if (ZalreliaSettings.NativeOnly(c.Upscaler))
            {
                c = c.Clone();
                c.Upscaler = "TSR";
                c.SrMode = 4;
            }
            // Suspending the handlers keeps each detail change from recomputing the headline
            // preset, and keeps the headline from overwriting the details it was derived from.
            _suspend = true;
            foreach (var def in ZalreliaSettings.Details) _details[def.Key].SelectedIndex = c.LevelOf(def.Key);
            _preset.SelectedIndex = c.IsCustom ? 5 : c.Preset;
            _suspend = false;

            // Each value is clamped to its combo's range. The +1 shifts the -1 "keep" value back
            // to index 0.
            _rt.SelectedIndex = Clamp(c.RayTracing, 0, 2);
            _sr.SelectedIndex = Clamp(c.SrMode, 0, 4);
            _hair.SelectedIndex = Clamp(c.Hair + 1, 0, 2);
            _wm.SelectedIndex = Clamp(c.WindowMode + 1, 0, 3);
            _vsync.SelectedIndex = Clamp(c.VSync + 1, 0, 2);
            _res.SelectedIndex = 0;
            // Matching uses a prefix because the desktop entry carries a suffix. A resolution not
            // in the list is appended below.
            if (c.ResX > 0)
                for (int i = 1; i < _res.Items.Count; i++)
                    if (_res.Items[i].ToString().StartsWith(c.ResX + " x " + c.ResY)) _res.SelectedIndex = i;
            if (c.ResX > 0 && _res.SelectedIndex == 0)      // a previously seen custom one
            {
                _res.Items.Add(c.ResX + " x " + c.ResY);
                _res.SelectedIndex = _res.Items.Count - 1;
            }
            // This mirrors GetBenchConfig's mapping. A limit not in FpsOptions, such as 75, is
            // added as a new option instead of being dropped.
            int fpsIdx = c.FrameRateLimit < 0 ? 0
                       : c.FrameRateLimit == 0 ? 1
                       : Array.IndexOf(FpsOptions, c.FrameRateLimit.ToString());
            if (fpsIdx < 0) { _fps.Items.Add(c.FrameRateLimit.ToString()); fpsIdx = _fps.Items.Count - 1; }
            _fps.SelectedIndex = fpsIdx;

            SelectText(_ups, c.Upscaler);
            SelectText(_fg, c.FrameGen);
            SelectText(_reflex, c.Reflex);
        }

        static void SelectText(ComboBox c, string t)
        {
            // Text not found in the list, including null, selects the first item.
            int i = c.FindStringExact(t ?? ""); c.SelectedIndex = i >= 0 ? i : 0;
        }
        static int Clamp(int v, int lo, int hi) => Math.Max(lo, Math.Min(hi, v));

        public RunOptions GetRunOptions()
        {
            var r = _route.SelectedItem as RouteItem;
            return new RunOptions
            {
                Route = r != null ? r.Kind : RouteKind.Manual,
                RouteFile = r?.File ?? "",
                DurationSeconds = (int)_dur.Value,
                Trigger = _trigger.SelectedIndex == 1 ? StartTrigger.BootSequence : StartTrigger.Hotkey,
                Repetitions = (int)_reps.Value,
                Label = _label.Text.Trim(),
                Notes = _notes.Text.Trim(),
                WarmupPass = _warmup.Checked && _trigger.SelectedIndex == 0
            };
        }

        public void SetRunOptions(RunOptions o)
        {
            if (o == null) return;
            for (int i = 0; i < _route.Items.Count; i++)
            {
                var it = (RouteItem)_route.Items[i];
                if (it.Kind == o.Route &&
                    (o.Route != RouteKind.RecordedRoute || string.Equals(it.File, o.RouteFile, StringComparison.OrdinalIgnoreCase)))
                { _route.SelectedIndex = i; break; }
            }
            // The duration is clamped to the control's range of 10..900 s, so an out-of-range
            // saved value can't throw.
            _dur.Value = Math.Max(_dur.Minimum, Math.Min(_dur.Maximum, o.DurationSeconds));
            _trigger.SelectedIndex = o.Trigger == StartTrigger.BootSequence ? 1 : 0;
            // This matches the Passes control's range of 1..10.
            _reps.Value = Math.Max(1, Math.Min(10, o.Repetitions));
            _label.Text = o.Label ?? "";
            _notes.Text = o.Notes ?? "";
            _warmup.Checked = o.WarmupPass;
            _warmup.Enabled = _trigger.SelectedIndex == 0;
        }

        /// <summary>First visit on a machine with no saved config: adopt the game's current settings.</summary>
        public void LoadFromConfig()
        {
            // The page adopts the game's ini when there is no config file or the last bench has no
            // detail levels, and the ini exists. Otherwise the saved settings are applied, and a
            // null config is ignored.
            if ((!File.Exists(AppPaths.ConfigFile) || F.Config.LastBench == null ||
                 F.Config.LastBench.Details == null || F.Config.LastBench.Details.Count == 0) &&
                File.Exists(F.Config.SettingsIni))
                LoadCurrentFromGame();
            else
                SetBenchConfig(F.Config.LastBench);
            // Run options are always restored, whichever way the settings were loaded.
            SetRunOptions(F.Config.LastRun);
        }

        /// <summary>Save the page's controls back into the config so they persist.</summary>
        public void SaveToConfig()
        {
            F.Config.LastBench = GetBenchConfig();
            F.Config.LastRun = GetRunOptions();
        }

        // ---------- panels ----------
        public void ShowSystem(SystemInfo si)
        {
            _pcInfo.Text = string.Join("\n", si.ToTable().Select(kv => kv.Key + ":  " + kv.Value));
        }

        public void ShowStatus(RunnerStatus st)
        {
            // The job counter appears only when the session has more than one job.
            _liveTitle.Text = st.Title + (st.JobCount > 1 ? "   [" + st.Job + "/" + st.JobCount + "]" : "");
            _liveTitle.ForeColor = st.Phase == RunPhase.Capturing ? Theme.Accent
                                 : st.Phase == RunPhase.WaitingForHotkey ? Theme.Gold
                                 : st.Phase == RunPhase.Failed ? Theme.Bad : Theme.Text;
            _liveDetail.Text = st.Detail;
            // The bar is busy in every phase except Done, Failed, Aborted and Idle. Its value is
            // -1 outside capturing.
            _liveProg.Busy = st.Phase != RunPhase.Done && st.Phase != RunPhase.Failed && st.Phase != RunPhase.Aborted && st.Phase != RunPhase.Idle;
            _liveProg.Value = st.Phase == RunPhase.Capturing ? st.Progress : -1;
        }

        public void AppendLog(string line)
        {
            // Once the log passes 60,000 characters only the last 30,000 are kept, so the box
            // cannot grow without bound.
            if (_log.TextLength > 60000) _log.Text = _log.Text.Substring(_log.TextLength - 30000);
            _log.AppendText(line + Environment.NewLine);
        }

        public void SetRunning(bool running)
        {
            _start.Enabled = !running;
            _loadCurrent.Enabled = !running;
            // This stops the bar whenever the runner reports it is no longer running.
            if (!running) _liveProg.Busy = false;
        }
    }
}
