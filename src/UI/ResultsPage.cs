/*
 * Shows saved benchmark runs in a list beside a detail pane and runs the actions on them. Reload
 * reads every run through ResultStore into _runs, Fill copies _runs into the list, and selecting a
 * list item calls ShowRun. ShowRun loads that run's series from disk, fills the labels, tiles,
 * charts and cards, then asks for a new layout. LayoutBody places the list and the header buttons;
 * LayoutDetail stacks the detail controls and returns their height. _current is the run on show
 * and is read by each per-run button. Long exports run on a worker task and report back to the UI
 * thread through BeginInvoke.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using GalriTix.Core;

namespace GalriTix.UI
{
    /// <summary>
    /// Every run ever captured, newest first. Each has its frame rate and frame-time series, stats,
    /// hardware summary, settings and system snapshot.
    /// </summary>
    public class ResultsPage : Page
    {
        /// <summary>
        /// Holds the run list and the list-wide buttons. The list has three columns, and each
        /// item's Tag is the RunResult that Select and the selection handler cast back.
        /// </summary>
        readonly Card _listCard;
        readonly DarkList _list;
        /// <summary>
        /// The panel that LayoutDetail arranges in its own coordinates and that RenderCard paints
        /// into the saved image.
        /// </summary>
        readonly Panel _detail;
        readonly Label _dTitle, _dSub, _dMeta, _dVerify;
        readonly StatTile _tAvg, _tP1, _tP02, _tFt, _tStutter, _tGpu;
        readonly LineChart _fpsChart, _ftChart;
        readonly Card _cFrames, _cHw, _cSettings, _cSystem;
        readonly FlatButton _btnImage, _btnFolder, _btnCopy, _btnRefresh, _btnExport, _btnDelete, _btnClip, _btnSheet, _btnClaude, _btnRename;
        readonly ToolTip _tip = new ToolTip();
        /// <summary>
        /// The run in the detail pane, or null. ShowRun sets it, DeleteCurrent clears it, and
        /// Reload matches its Folder to keep the same run selected after a reload.
        /// </summary>
        RunResult _current;
        /// <summary>
        /// Set by the first Reload, so EnsureLoaded and Upsert read from disk only once.
        /// </summary>
        bool _loaded;

        /// <summary>
        /// Builds every control once. The content comes later from Reload and ShowRun, and
        /// positions from DoLayout.
        /// </summary>
        public ResultsPage(MainForm f) : base(f, "Results", "Every run is saved with its raw PresentMon frames, telemetry and a summary — open the folder or export everything to CSV for your workbook.")
        {
            MinInnerWidth = Theme.S(1080);

            // runs pane
            _listCard = new Card("Runs");
            _list = new DarkList();
            _list.Columns.Add("Run", Theme.S(190));
            _list.Columns.Add("Avg", Theme.S(56), HorizontalAlignment.Right);
            _list.Columns.Add("1% low", Theme.S(64), HorizontalAlignment.Right);
            // The event also fires when the selection empties on the way to a new item, so the
            // count check skips that moment instead of clearing the pane.
            _list.SelectedIndexChanged += (s, e) => { if (_list.SelectedItems.Count > 0) ShowRun((RunResult)_list.SelectedItems[0].Tag); };
            _listCard.AddWide(_list, Theme.S(560));
            _btnRefresh = Ui.Btn("Refresh", (s, e) => Reload(), width: 90);
            _btnExport = Ui.Btn("Export all runs", (s, e) => ExportCsv(), width: 130);
            _btnDelete = Ui.Btn("Delete", (s, e) => DeleteCurrent(), width: 80);
            _btnSheet = Ui.Btn("Sheet summary", (s, e) => SheetSummaryNow(), primary: true, width: 150);
            _btnSheet.Height = Theme.S(32);
            _btnClaude = Ui.Btn("Export for Claude", (s, e) => ExportForClaude(), primary: true, width: 214);
            _btnClaude.Height = Theme.S(32);
            _btnRename = Ui.Btn("Rename…", (s, e) => RenameCurrent(), width: 130);
            _listCard.AddWide(Ui.Flow(_btnRefresh, _btnDelete, _btnRename), Theme.S(34));
            _listCard.AddWide(Ui.Flow(_btnSheet, _btnExport), Theme.S(34));
            _listCard.AddWide(Ui.Flow(_btnClaude), Theme.S(34));
            // These widths are assigned after the buttons are built and replace the widths passed
            // to Ui.Btn.
            _btnRefresh.Width = Theme.S(84); _btnDelete.Width = Theme.S(76);
            _tip.SetToolTip(_btnSheet, "One row per configuration over every saved run: avg FPS = mean of the passes,\n" +
                "lows from the pooled frames of all passes. Saved as Results\\sheet_summary.csv\n" +
                "and copied to the clipboard — paste straight into Excel.");
            _tip.SetToolTip(_btnClaude, "One zip of a day's runs with every file (raw PresentMon frames included), all_runs.csv,\n" +
                "sheet_summary.csv and the log — attach it in a Claude chat for analysis.");
            _tip.SetToolTip(_btnRename, "Name the device, relabel the run or record what you checked in the game menu.\n" +
                "Written to override.json: the measurements stay as captured.");

            // selected run detail
            _detail = new Panel { BackColor = Theme.Bg };
            _dTitle = Ui.Lbl("No run selected", Theme.Num(20), null); _dTitle.Height = Theme.S(34); _dTitle.AutoEllipsis = true;
            _dSub = Ui.Lbl("", Theme.BodyBold, Theme.Gold); _dSub.AutoEllipsis = true;
            _dMeta = Ui.Lbl("", Theme.Small, Theme.Muted); _dMeta.AutoEllipsis = true;
            _dVerify = Ui.Lbl("", Theme.SmallBold, Theme.Muted); _dVerify.AutoEllipsis = true;

            // six stats on one row so the charts get the width: average, two lows, frame time, stutter, GPU busy
            _tAvg = new StatTile("Average FPS", true);
            _tP1 = new StatTile("1% Low") { AccentColor = Theme.Gold };
            _tP02 = new StatTile("0.2% Low") { AccentColor = Theme.Gold };
            _tFt = new StatTile("Frame time") { AccentColor = Theme.Blue };
            _tStutter = new StatTile("Stutter") { AccentColor = Theme.Warn };
            _tGpu = new StatTile("GPU busy") { AccentColor = Theme.Good };
            foreach (var t in new[] { _tP1, _tP02, _tFt, _tStutter, _tGpu }) t.Height = Theme.S(118);
            _fpsChart = new LineChart { Title = "FPS over time", YUnit = "fps", Height = Theme.S(210) };
            _ftChart = new LineChart { Title = "Frame time", YUnit = "ms", Height = Theme.S(180) };
            _cFrames = new Card("Frames"); _cHw = new Card("Hardware"); _cSettings = new Card("Settings"); _cSystem = new Card("System");
            // LayoutDetail rewrites LabelPct on every layout, depending on whether the cards sit
            // four or two to a row.
            foreach (var c in new[] { _cFrames, _cHw, _cSettings, _cSystem }) c.LabelPct = 50;

            _btnImage = Ui.Btn("Save as image", (s, e) => SaveImage(), width: 130);
            // The folder is quoted so that a path with spaces reaches explorer as one argument.
            _btnFolder = Ui.Btn("Open folder", (s, e) => { if (_current != null && Directory.Exists(_current.Folder)) System.Diagnostics.Process.Start("explorer.exe", "\"" + _current.Folder + "\""); }, width: 110);
            _btnCopy = Ui.Btn("Copy summary", (s, e) => CopySummary(), width: 120);
            _btnClip = Ui.Btn("Open clip", (s, e) => OpenClip(), width: 100);
            // Hidden until ShowRun finds a clip path on the selected run.
            _btnClip.Visible = false;

            _detail.Controls.AddRange(new Control[] { _dTitle, _dSub, _dMeta, _dVerify, _tAvg, _tP1, _tP02, _tFt, _tStutter, _tGpu, _fpsChart, _ftChart, _cFrames, _cHw, _cSettings, _cSystem });
            // The four per-run buttons go in Inner rather than _detail, so they sit in the page
            // header row and are left out of the image RenderCard paints from _detail.
            Inner.Controls.AddRange(new Control[] { _listCard, _detail, _btnImage, _btnFolder, _btnCopy, _btnClip });
            IsReady = true;
            DoLayout();
        }

        /// <summary>
        /// Puts a 340-px list card on the left and the detail panel in the remaining width. Returns
        /// the lower of the two bottom edges.
        /// </summary>
        protected override int LayoutBody(int x, int y, int width)
        {
            int listW = Theme.S(340);
            // The list is sized to the window, between 260 and 560 px tall.
            _listCard.SetRowHeight(_list, Math.Max(Theme.S(260), Math.Min(Theme.S(560), ClientSize.Height - y - Pad - Theme.S(150))));
            Stack(x, y, listW, _listCard);
            if (_list.Columns.Count == 3)
            {
                // The first column gets what the two numeric columns leave, but never less than
                // 120. A 320-px-wide list gives it 320 − 56 − 64 = 200.
                _list.Columns[0].Width = Math.Max(Theme.S(120), _list.ClientSize.Width - Theme.S(56) - Theme.S(64));
                _list.Columns[2].Width = -2; // last column fills what the scrollbar leaves
            }

            // dx and dw are the detail panel's left edge and width, the page width minus the list
            // and one gap.
            int dx = x + listW + Gap, dw = width - listW - Gap;
            // export button row + title
            _btnCopy.SetBounds(dx + dw - _btnCopy.Width, Theme.S(20), _btnCopy.Width, Theme.S(32));
            _btnFolder.SetBounds(_btnCopy.Left - Theme.S(8) - _btnFolder.Width, Theme.S(20), _btnFolder.Width, Theme.S(32));
            _btnImage.SetBounds(_btnFolder.Left - Theme.S(8) - _btnImage.Width, Theme.S(20), _btnImage.Width, Theme.S(32));
            // The clip button is placed even while hidden, so that showing it needs only a
            // relayout.
            _btnClip.SetBounds(_btnImage.Left - Theme.S(8) - _btnClip.Width, Theme.S(20), _btnClip.Width, Theme.S(32));
            // The page title and subtitle stop 8 px short of the leftmost visible button so they
            // never run under it.
            int titleRight = _btnClip.Visible ? _btnClip.Left : _btnImage.Left;
            TitleLbl.Width = Math.Max(Theme.S(100), titleRight - x - Theme.S(8));
            SubLbl.Width = Math.Max(Theme.S(100), titleRight - x - Theme.S(8));

            // Computed before the panel's bounds are set, because the height LayoutDetail returns
            // becomes the panel's height.
            int detailH = LayoutDetail(dw);
            _detail.SetBounds(dx, y, dw, detailH);
            return Math.Max(_listCard.Bottom, y + detailH);
        }

        /// <summary>
        /// Stacks the detail controls from the top for width w and returns the height used. Most
        /// sizes pass through Theme.S.
        /// </summary>
        int LayoutDetail(int w)
        {
            int gap = Theme.S(16);
            int y = 0;
            _dTitle.SetBounds(0, y, w, Theme.S(34)); y += Theme.S(34);
            _dSub.SetBounds(Theme.S(2), y, w, Theme.S(20)); y += Theme.S(22);
            // the line that matters (settings verified or not) goes right so it can't be clipped
            int vW = TextRenderer.MeasureText(_dVerify.Text ?? "", _dVerify.Font, Size.Empty,
                TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width + Theme.S(8);
            int metaW = TextRenderer.MeasureText(_dMeta.Text ?? "", _dMeta.Font, Size.Empty,
                TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width + Theme.S(8);
            // They share one row when verification is empty or when both fit with 16 px between
            // them. Otherwise verification drops to its own line below meta, aligned left.
            if (_dVerify.Text.Length == 0 || vW + metaW + Theme.S(16) <= w)
            {
                // At w = 900, vW = 200 and metaW = 400, min(300, 484) = 300, which is above 200,
                // so verification gets 300 px on the right and meta gets 590.
                int rw = Math.Max(vW, Math.Min(w / 3, w - metaW - Theme.S(16)));
                _dMeta.SetBounds(Theme.S(2), y, w - rw - Theme.S(10), Theme.S(18));
                _dVerify.SetBounds(w - rw, y, rw, Theme.S(18)); _dVerify.TextAlign = ContentAlignment.TopRight;
                y += Theme.S(28);
            }
            else
            {
                _dMeta.SetBounds(Theme.S(2), y, w, Theme.S(18)); y += Theme.S(20);
                _dVerify.SetBounds(Theme.S(2), y, w - Theme.S(2), Theme.S(18)); _dVerify.TextAlign = ContentAlignment.TopLeft;
                y += Theme.S(26);
            }

            // average on the left, the five other stats across the rest: two lows, frame time, stutter,
            // GPU busy.
            const int statH = 118;
            // The average tile takes 27% of the width. The five small tiles split the rest after
            // one gap and four 10-px spacings.
            int aW = (int)(w * 0.27);
            int nStats = 5;
            // At w = 1000 and gap 16: aW = 270, and (1000 − 270 − 16 − 40) / 5 = 134 px per small
            // tile.
            int smallW = (w - aW - gap - (nStats - 1) * Theme.S(10)) / nStats;
            _tAvg.SetBounds(0, y, aW, Theme.S(statH));
            int sx = aW + gap;
            foreach (var t in new[] { _tP1, _tP02, _tFt, _tStutter, _tGpu })
            {
                t.SetBounds(sx, y, smallW, Theme.S(statH)); sx += smallW + Theme.S(10);
            }
            y += Theme.S(statH) + gap;

            // Chart heights match the 210 and 180 given in the constructor.
            _fpsChart.SetBounds(0, y, w, Theme.S(210)); y += Theme.S(210) + gap;
            _ftChart.SetBounds(0, y, w, Theme.S(180)); y += Theme.S(180) + gap;

            // Four detail cards side by side where the page is wide enough; two per row otherwise.
            // Each sits in the shortest column so far, so a column stops at its own content and
            // nothing is left empty.
            bool four = (w - 3 * gap) / 4 >= Theme.S(330);
            int cols = four ? 4 : 2;
            int cw = (w - (cols - 1) * gap) / cols;
            var colB = new int[cols];
            for (int i = 0; i < cols; i++) colB[i] = y;
            // The order differs by mode. With two columns, the shortest-column rule pairs Frames
            // with Settings on the first row and Hardware with System on the second.
            var detailCards = four
                ? new[] { _cFrames, _cHw, _cSystem, _cSettings }
                : new[] { _cFrames, _cSettings, _cHw, _cSystem };
            foreach (var c in detailCards)
            {
                c.LabelPct = four ? 50 : 44;
                int at = 0;
                // A strict less-than sends ties to the lowest column. The first card goes to
                // column 0, the second to column 1 once column 0 is taller, and so on.
                for (int i = 1; i < cols; i++) if (colB[i] < colB[at]) at = i;
                c.SetBounds(at * (cw + gap), colB[at], cw, c.Height);
                // The column advances by the height read after Relayout, so a card whose height
                // changes at the new width is counted at its new size.
                c.Relayout();
                colB[at] += c.Height + gap;
            }
            int bottom = colB.Max();
            // The gap added after the last card of the tallest column is taken back off.
            return bottom - gap;
        }

        /// <summary>Called when the page becomes visible; loads results the first time.</summary>
        public void EnsureLoaded() { if (!_loaded) Reload(); }

        /// <summary>
        /// Reloads every run and restores the selection. The first run is chosen when nothing was
        /// shown; the same folder is kept when it still exists, with the first run as a fallback;
        /// the pane is emptied when there are no runs.
        /// </summary>
        public void Reload()
        {
            // Set before loading, so a failed load still counts as loaded and EnsureLoaded does
            // not retry it.
            _loaded = true;
            // On a failed load the error is logged and the page shows an empty list instead of
            // throwing to the caller.
            try { _runs = ResultStore.LoadAll(); }
            catch (Exception ex) { Log.Error("Loading results failed: " + ex.Message); _runs = new List<RunResult>(); }
            Fill();
            // Select(null) from an empty list leads to ShowRun(null), the "No runs yet" state.
            if (_runs.Count > 0 && _current == null) Select(_runs[0]);
            else if (_current != null) Select(_runs.FirstOrDefault(r => r.Folder == _current.Folder) ?? _runs.FirstOrDefault());
            else ShowRun(null);
        }

        /// <summary>
        /// Upsert puts runs that were not in the list at index 0.
        /// </summary>
        List<RunResult> _runs = new List<RunResult>();
        /// <summary>
        /// Loads on first access and returns the page's own list, not a copy.
        /// </summary>
        public List<RunResult> AllRuns { get { EnsureLoaded(); return _runs; } }

        /// <summary>
        /// Rebuilds every item from _runs. Clearing the items drops the selection, so callers
        /// select again afterwards.
        /// </summary>
        void Fill()
        {
            // BeginUpdate/EndUpdate hold repainting until all items are added.
            _list.BeginUpdate();
            _list.Items.Clear();
            foreach (var r in _runs)
            {
                // A multi-pass run shows its pass, for example "  (2/3)". A run without stats
                // passes NaN to Fmt.F1.
                var item = new ListViewItem(new[]
                {
                    r.DisplayName + (r.RepetitionsTotal > 1 ? "  (" + r.Repetition + "/" + r.RepetitionsTotal + ")" : ""),
                    Fmt.F1(r.Stats?.AvgFps ?? double.NaN),
                    Fmt.F1(r.Stats?.P1Fps ?? double.NaN)
                }) { Tag = r };
                item.ToolTipText = r.Started.ToString("yyyy-MM-dd HH:mm") + "  " + r.SettingsSummary;
                _list.Items.Add(item);
            }
            _list.EndUpdate();
        }

        /// <summary>
        /// Adds or replaces a run by Folder and refreshes the list. It switches the pane to that
        /// run only when nothing is shown or that run is already on show.
        /// </summary>
        public void Upsert(RunResult r)
        {
            // Loading first merges the run into the full list. If the disk copy already holds it,
            // FindIndex replaces it instead of adding a duplicate.
            if (!_loaded) Reload();
            int i = _runs.FindIndex(x => x.Folder == r.Folder);
            if (i >= 0) _runs[i] = r; else _runs.Insert(0, r);
            Fill();
            if (_current == null || _current.Folder == r.Folder) Select(r);
        }

        /// <summary>
        /// Selecting the matching list item raises SelectedIndexChanged, which calls ShowRun.
        /// ShowRun is called directly only when no item has that folder.
        /// </summary>
        public void Select(RunResult r)
        {
            if (r == null) { ShowRun(null); return; }
            foreach (ListViewItem it in _list.Items)
                if (((RunResult)it.Tag).Folder == r.Folder) { it.Selected = true; it.EnsureVisible(); return; }
            ShowRun(r);
        }

        void ShowRun(RunResult r)
        {
            // The series are loaded from disk only for the run that opens.
            _current = r;
            // Loads the run's series each time it is shown, before the charts below read FpsSeries
            // and FrameTimes.
            if (r != null) ResultStore.LoadSeries(r);

            var st = r?.Stats;
            // A run without stats gets the same empty pane as no run. The wording depends on
            // whether any runs exist at all.
            if (r == null || st == null)
            {
                _dTitle.Text = _runs.Count == 0 ? "No runs yet" : "Select a run";
                _dSub.Text = _runs.Count == 0 ? "Start a benchmark and the results land here." : "";
                _dMeta.Text = ""; _dVerify.Text = "";
                foreach (var t in new[] { _tAvg, _tP1, _tP02, _tFt, _tStutter, _tGpu }) t.Set("—", "", "");
                _fpsChart.Series.Clear(); _fpsChart.RefLines.Clear(); _ftChart.Series.Clear();
                _fpsChart.Invalidate(); _ftChart.Invalidate();
                foreach (var c in new[] { _cFrames, _cHw, _cSettings, _cSystem }) c.SetPairs(new Dictionary<string, string>());
                DoLayout();
                return;
            }

            _dTitle.Text = r.DisplayName;
            _dSub.Text = r.SettingsSummary;
            // A missing System becomes an empty SystemInfo so the fields below read without null
            // checks.
            var info = r.System ?? new SystemInfo();
            // The meta line shows the model when one is known and falls back to the machine name.
            _dMeta.Text = r.Started.ToString("ddd d MMM yyyy, HH:mm") + "   ·   " +
                (string.IsNullOrEmpty(info.Model) ? info.Machine : info.Model) + "   ·   " + r.Route +
                (r.RepetitionsTotal > 1 ? "   ·   pass " + r.Repetition + "/" + r.RepetitionsTotal : "");
            int nWarn = r.CaptureWarnings?.Count ?? 0;
            _dVerify.Text = "Settings: " + r.SettingsVerification +
                (nWarn > 0 ? "  ·  ⚠ " + nWarn + " capture warning(s)" : "") +
                (r.LiveOverlayDuringCapture ? "  ·  live overlay ON" : "") +
                (string.IsNullOrEmpty(r.ObsClipPath) ? "" : "  ·  OBS clip");
            _btnClip.Visible = !string.IsNullOrEmpty(r.ObsClipPath);
            // Priority runs from a "Game changed" prefix (bad), to any capture warning (warn), to
            // a "Verified" prefix (good), to muted. A verified run with one warning shows in the
            // warn colour.
            _dVerify.ForeColor = r.SettingsVerification.StartsWith("Game changed") ? Theme.Bad
                : nWarn > 0 ? Theme.Warn
                : r.SettingsVerification.StartsWith("Verified") ? Theme.Good : Theme.Muted;
            // the line may be cropped; the full list of mismatches and warnings is one hover away
            _dVerify.AutoEllipsis = true;
            // The tooltip lists the mismatches, then the warnings, one per line. It is empty when
            // neither exists.
            _tip.SetToolTip(_dVerify, string.Join("\n", (r.SettingsMismatches ?? new List<string>())
                .Concat(r.CaptureWarnings ?? new List<string>())));

            // A "displayed" basis switches the captions and sub-line to on-screen frames. The
            // sub-line then shows rendered FPS, marked ≈ when estimated, or presented FPS when
            // rendered is NaN.
            _tAvg.Caption = st.MetricBasis == "displayed" ? "Average FPS · on screen (frame gen)" : "Average FPS";
            _tAvg.ShortCaption = st.MetricBasis == "displayed" ? "Average FPS · on screen" : "";
            _tAvg.Set(Fmt.F1(st.AvgFps), "FPS",
                st.MetricBasis == "displayed"
                    ? (double.IsNaN(st.RenderedFps) ? "presented " + Fmt.F1(st.PresentedAvgFps) :
                       (st.RenderedFpsSource.StartsWith("estimated") ? "≈" : "") + Fmt.F1(st.RenderedFps) + " rendered fps") +
                      "  ·  " + Fmt.F1(st.DurationSec) + " s"
                    : "median " + Fmt.F1(st.MedianFps) + "  ·  " + st.Frames + " frames in " + Fmt.F1(st.DurationSec) + " s");
            _tip.SetToolTip(_tAvg, st.MetricBasis == "displayed"
                ? "Frame generation: FPS and lows count every frame that reached the screen (MsBetweenDisplayChange), generated ones included.\n" +
                  (double.IsNaN(st.RenderedFps) ? "" : "Rendered (real) frames: " + Fmt.F1(st.RenderedFps) + " fps — " + st.RenderedFpsSource + ".\n") +
                  "Presented: " + Fmt.F1(st.PresentedAvgFps) + " fps." +
                  (st.FrameGenEvidence.Length > 0 ? "\nSeen from: " + st.FrameGenEvidence + "." : "")
                : "Frames per second from the game's presents (PresentMon's MsBetweenPresents).");

            // lows from the measured 99th/99.8th-percentile frame times
            bool hasP02 = st.Tail1Frames > 0 || !double.IsNaN(st.P02Fps);
            string basisTag = st.MetricBasis == "displayed" ? " · displayed" : "";
            _tP1.Caption = "1% Low" + basisTag;
            _tP02.Caption = "0.2% Low" + basisTag;
            _tP1.ShortCaption = "1% Low";
            _tP02.ShortCaption = "0.2% Low";
            // The reliability strings are compared with "OK" and "rough" below to pick accent
            // colours.
            string rel = FrameStats.Reliability(st.Tail1Frames);
            string rel2 = FrameStats.Reliability(st.Tail02Frames);
            // Gold when the 1% tail is reliable or no tail data exists, warn otherwise.
            _tP1.AccentColor = !hasP02 || rel == "OK" ? Theme.Gold : Theme.Warn;
            _tP1.Set(Fmt.F1(st.P1Fps), "FPS", hasP02 ? st.Tail1Frames + " tail frames · " + rel
                : "avg of worst 1%: " + Fmt.F1(st.Low1AvgFps));
            _tip.SetToolTip(_tP1, "1% low = 1000 / 99th-percentile frame time (PresentMon's definition).\n" +
                (hasP02 ? st.Tail1Frames + " frame(s) sit beyond it (" + rel + "; OK from " + FrameStats.ReliableTail + ").\n" : "") +
                "Avg of the worst 1%: " + Fmt.F1(st.Low1AvgFps) + " fps (CapFrameX-style).");
            // Faint when unmeasured, gold for OK, warn for rough, and faint for any other grade.
            _tP02.AccentColor = !hasP02 ? Theme.Faint : rel2 == "OK" ? Theme.Gold : rel2 == "rough" ? Theme.Warn : Theme.Faint;
            _tP02.Set(Fmt.F1(st.P02Fps), "FPS", hasP02 ? st.Tail02Frames + " tail frames · " + rel2 : "not measured (older run)");
            // Seconds of capture needed for a repeatable 0.2% low: frames needed divided by the
            // average FPS. NaN when the average is 0.
            double p02NeedS = st.AvgFps > 0 ? FrameStats.FramesNeeded(0.002) / st.AvgFps : double.NaN;
            _tip.SetToolTip(_tP02, hasP02
                ? "0.2% low = 1000 / 99.8th-percentile frame time: the smoothness of the worst moments.\n" +
                  st.Tail02Frames + " frame(s) sit beyond it in this run (" + rel2 + "). It is repeatable from about " +
                  FrameStats.ReliableTail + " —\n" + FrameStats.FramesNeeded(0.002).ToString("N0", Fmt.Inv) + " frames, ≈" + Fmt.F0(p02NeedS) +
                  " s at this frame rate. The sheet summary pools every pass of a\nconfiguration, so three passes usually get there.\n\n" +
                  "0.1% low " + Fmt.F1(st.P01Fps) + " fps (" + st.Tail01Frames + " tail frames)  ·  avg of worst 0.2%: " + Fmt.F1(st.Low02AvgFps) + " fps"
                : "Saved by an older version without its frame times.");

            _tFt.Set(Fmt.F2(st.AvgFrameTimeMs), "ms", "p99 " + Fmt.F1(st.P99FrameTimeMs) + " ms  ·  σ " + Fmt.F2(st.StdDevFrameTimeMs));
            // The stored rate is preferred. Otherwise spikes are divided by minutes, so 30 spikes
            // in 120 s give 15/min. A zero duration gives NaN.
            double perMin = !double.IsNaN(st.SpikesPerMin) ? st.SpikesPerMin : (st.DurationSec > 0 ? st.Spikes / (st.DurationSec / 60) : double.NaN);
            // "hitch" is singular only for exactly one.
            _tStutter.Set(Fmt.F1(perMin), "/min", st.Spikes + " spikes · " + st.Hitches + (st.Hitches == 1 ? " hitch" : " hitches"));
            _tip.SetToolTip(_tStutter, "Spikes: frames > 2× the median of the previous 30 frames and ≥ 4 ms slower.\n" +
                "Hitches: frames that took longer than 50 ms.\n" +
                "Per minute so runs of different length compare. " + Fmt.F2(st.SpikeTimePct) + "% of the capture time was spent in spikes.");
            // A GPU busy value of NaN shows as a dash.
            _tGpu.Set(double.IsNaN(st.GpuBusyPct) ? "—" : Fmt.F0(st.GpuBusyPct), "%", st.Bottleneck ?? "");

            // FPS chart: one sample per 0.5 s so a 20 minute run isn't 2400 points
            _fpsChart.Series.Clear(); _fpsChart.RefLines.Clear();
            var sFps = new ChartSeries { Name = "FPS (0.5 s)", Color = Theme.Accent, Fill = true, Width = 1.8f };
            double tt = 0;
            for (int i = 0; i < r.FpsSeries.Count; i++) { tt += 0.5; sFps.Points.Add(new PointF((float)tt, (float)r.FpsSeries[i])); }
            _fpsChart.Series.Add(sFps);
            // Reference lines for the average and the 1% low, drawn over the FPS curve.
            _fpsChart.RefLines.Add((st.AvgFps, "avg " + Fmt.F1(st.AvgFps), Theme.Text));
            _fpsChart.RefLines.Add((st.P1Fps, "1% low " + Fmt.F1(st.P1Fps), Theme.Gold));
            _fpsChart.Invalidate();

            _ftChart.Series.Clear();
            var sFt = new ChartSeries { Name = st.MetricBasis == "displayed" ? "displayed frame time" : "frame time", Color = Theme.Blue, Width = 1.1f };
            double t2 = 0;
            // The x axis is cumulative capture time in seconds, built from the millisecond frame
            // times. Frames of 16 ms and 17 ms land at 0.016 s and 0.033 s.
            foreach (var ft in r.FrameTimes) { t2 += ft; sFt.Points.Add(new PointF((float)(t2 / 1000.0), (float)ft)); }
            _ftChart.Series.Add(sFt);
            // The frame-time axis starts at zero rather than at the smallest frame time.
            _ftChart.YMinFixed = 0;
            _ftChart.Invalidate();

            _cFrames.SetPairs(new Dictionary<string, string>
            {
                ["Min / Max (fastest 1%)"] = Fmt.F1(st.MinFps) + " / " + Fmt.F0(st.MaxFps),
                ["5% low"] = WithUnit(st.P5Fps, " fps", "0.0"),
                ["0.1% low"] = WithUnit(st.P01Fps, " fps", "0.0") + (double.IsNaN(st.Low01AvgFps) ? "" : "  (avg " + Fmt.F1(st.Low01AvgFps) + ")"),
                ["Tail frames 1 / 0.2 / 0.1%"] = hasP02 ? st.Tail1Frames + " / " + st.Tail02Frames + " / " + st.Tail01Frames : "—",
                ["0.2% / 0.1% reliability"] = hasP02 ? rel2 + " / " + FrameStats.Reliability(st.Tail01Frames) : "—",
                ["Displayed FPS / 1% low"] = double.IsNaN(st.DisplayedFps) ? "—" : WithUnit(st.DisplayedFps, "", "0.0") + " / " + WithUnit(st.DisplayedP1Fps, " fps", "0.0"),
                ["Frame generation"] = FrameGenText(r),
                ["Rendered (real) frames"] = double.IsNaN(st.RenderedFps) ? "—"
                    : WithUnit(st.RenderedFps, " fps", "0.0") + (double.IsNaN(st.RenderedP1Fps) ? "" : "  ·  1% low " + WithUnit(st.RenderedP1Fps, " fps", "0.0")) +
                      "  (" + st.RenderedFpsSource + ")",
                ["Presented avg / 1% low"] = WithUnit(st.PresentedAvgFps, "", "0.0") + " / " + WithUnit(st.PresentedP1Fps, " fps", "0.0"),
                ["Frame pacing Δ"] = WithUnit(st.AvgDeltaMs, " ms", "0.00"),
                ["CPU busy / frame"] = WithUnit(st.AvgCpuBusyMs, " ms", "0.00"),
                ["GPU busy / frame"] = WithUnit(st.AvgGpuBusyMs, " ms", "0.00"),
                ["PC latency"] = WithUnit(st.AvgPcLatencyMs, " ms", "0.0"),
                ["Present mode"] = st.PresentMode,
                ["API · tearing"] = st.Api + " · " + (st.Tearing ? "allowed" : "off") + (st.SyncInterval > 0 ? " · vsync " + st.SyncInterval : ""),
                ["Frame types"] = string.IsNullOrEmpty(st.FrameTypes) ? "—" : st.FrameTypes,
                ["Warnings"] = nWarn == 0 ? "none" : string.Join(" · ", r.CaptureWarnings),
                ["Live overlay"] = r.LiveOverlayDuringCapture ? "on during capture" : "off",
                ["OBS"] = !string.IsNullOrEmpty(r.ObsClipPath) ? (r.ObsClipOffsetSec >= 0 ? "capture starts ≈" + r.ObsClipOffsetSec.ToString("0.0", Fmt.Inv) + " s into clip" : "clip saved") :
                            string.IsNullOrEmpty(r.ObsNote) ? "—" : r.ObsNote
            });

            // A missing telemetry summary becomes an empty one; each NaN field then shows as a
            // dash through WithUnit.
            var tel = r.Telemetry ?? new TelemetrySummary();
            _cHw.SetPairs(new Dictionary<string, string>
            {
                ["GPU load"] = WithUnit(tel.GpuUtilAvg, " %", "0") + (string.IsNullOrEmpty(tel.GpuUtilSource) ? "" : "  (" + tel.GpuUtilSource + ")"),
                ["GPU power avg / max"] = double.IsNaN(tel.GpuPowerAvg) ? "—" : WithUnit(tel.GpuPowerAvg, " W", "0") + " / " + WithUnit(tel.GpuPowerMax, " W", "0"),
                ["GPU temp avg / max"] = double.IsNaN(tel.GpuTempAvg) ? "—" : WithUnit(tel.GpuTempAvg, " °C", "0") + " / " + WithUnit(tel.GpuTempMax, " °C", "0"),
                ["GPU clock"] = WithUnit(tel.GpuClockAvg, " MHz", "0"),
                ["VRAM peak"] = double.IsNaN(tel.VramMaxMB) ? "—" : (tel.VramMaxMB / 1024.0).ToString("0.0", Fmt.Inv) + " GB",
                ["CPU load"] = WithUnit(tel.CpuUtilAvg, " %", "0"),
                ["RAM peak"] = WithUnit(tel.RamMaxGB, " GB"),
                ["System draw (battery)"] = WithUnit(tel.BatteryAvgW, " W"),
                ["Sensors"] = string.IsNullOrEmpty(tel.Source) ? "—" : tel.Source
            });

            _cSystem.SetPairs(info.ToTable());
            var set = r.SettingsTable ?? new Dictionary<string, string>();
            // Only the listed keys present in the table appear, in this fixed order. " (in-game)"
            // becomes an asterisk, so "Upscaler (in-game)" shows as "Upscaler*".
            var setPairs = new[] { "Quality Preset", "Ray Tracing", "Upscaler (in-game)", "Super Resolution Mode",
                "Frame Generation (in-game)", "NVIDIA Reflex (in-game)", "Resolution", "Window Mode", "V-Sync", "Frame Rate Limit" }.Where(set.ContainsKey)
                .Select(k => new KeyValuePair<string, string>(k.Replace(" (in-game)", "*"), set[k])).ToList();
            // A custom preset adds one row per detail setting with its level label after the fixed
            // keys.
            if (r.Settings != null && r.Settings.IsCustom)
                foreach (var d in ZalreliaSettings.Details)
                    setPairs.Add(new KeyValuePair<string, string>(d.Label, ZalreliaSettings.LevelLabel(d.Key, r.Settings.LevelOf(d.Key))));
            _cSettings.SetPairs(setPairs);
            // The new texts change the verification width and the card heights, so the whole page
            // is laid out again.
            DoLayout();
        }

        /// <summary>
        /// How the results page reports frame generation. Prefers what the capture found, falls back to
        /// what the game reported, and flags runs measured by an older version that couldn't see
        /// FSR/XeSS frame generation.
        /// </summary>
        static string FrameGenText(RunResult r)
        {
            // The checks run in order and the first match wins: an override, then detected frames,
            // then a setting that was declared but not seen, then an older verdict, then off.
            var st = r.Stats;
            // The override counts only when the capture found no evidence of its own.
            if (r.Override != null && r.Override.DisplayedBasis && string.IsNullOrEmpty(st.FrameGenEvidence))
                return "on (marked in override.json) — stats use displayed frames";
            if (st.FrameGenDetected)
                return "on — " + (string.IsNullOrEmpty(st.FrameGenEvidence) ? "found in the frames" : st.FrameGenEvidence) +
                       "; stats use displayed frames";
            if (st.FrameGenDeclared) return "set to " + (r.Settings?.FrameGen ?? "on") + " but not seen in the frames — check the game menu";
            // Runs saved by an older version keep that version's verdict, stamped with the version
            // that made it.
            bool oldVerdict = !(r.ToolVersion ?? "").StartsWith("1.4");
            // r.Settings is non-null here, because FrameGenOn has just been given its FrameGen
            // value as on.
            if (oldVerdict && ZalreliaSettings.FrameGenOn(r.Settings?.FrameGen))
                return "set to " + r.Settings.FrameGen + " — measured with " + (string.IsNullOrEmpty(r.ToolVersion) ? "an older version" : r.ToolVersion) + ", which couldn't see FSR/XeSS frame generation; stats use " + st.MetricBasis + " frames";
            return "off (not seen)";
        }

        /// <summary>
        /// The runs picked in the export dialog, zipped into one file to drop in a chat. Raw frames
        /// are included when the dialog asks for them.
        /// </summary>
        void ExportForClaude()
        {
            // With nothing to export, the status bar says so and no dialog opens.
            if (_runs.Count == 0) { F.SetStatus(Theme.Faint, "No runs to export", "Run a benchmark first."); return; }
            List<RunResult> runs;
            bool raw;
            // The choices are read inside the using block, so the dialog is disposed before the
            // export starts.
            using (var dlg = new ExportDialog(_runs, _current))
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                runs = dlg.Runs;
                raw = dlg.RawFrames;
            }
            // The zip's default name comes from the first picked run's model, or its machine name
            // when there is no model.
            var info = runs[0].System ?? new SystemInfo();
            string path = ResultExport.DefaultPath(string.IsNullOrEmpty(info.Model) ? info.Machine : info.Model);
            // The distinct calendar days of the picked runs select which warm-up folders go into
            // the zip.
            var days = runs.Select(r => r.Started.Date).Distinct().ToList();
            // Disabled until the worker reports back, so a second export cannot start alongside
            // the first.
            _btnClaude.Enabled = false;
            F.SetStatus(Theme.Blue, "Exporting " + runs.Count + " run(s)…", "Zipping " + (raw ? "every file, raw frames included" : "the summaries and frame series"));
            // The zip is written off the UI thread. Only plain values cross to the worker, and
            // every control is touched after BeginInvoke.
            Task.Run(() =>
            {
                string err = null;
                try { ResultExport.Write(runs, raw, path, ResultExport.WarmupFolders(days)); }
                catch (Exception ex) { err = ex.Message; }
                BeginInvoke(new Action(() =>
                {
                    _btnClaude.Enabled = true;
                    if (err != null) { F.SetStatus(Theme.Bad, "Export failed", err); return; }
                    // If the file size cannot be read, the status shows 0.0 MB instead of failing.
                    long len = 0; try { len = new FileInfo(path).Length; } catch { }
                    F.SetStatus(Theme.Good, "Exported " + runs.Count + " run(s) — attach the zip in Claude",
                        path + "  (" + (len / 1048576.0).ToString("0.0", Fmt.Inv) + " MB)");
                    // Opening explorer is best effort; a failure there does not change the success
                    // status.
                    try { System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + path + "\""); } catch { }
                }));
            });
        }

        /// <summary>
        /// Names the device, relabels the run or records what was checked, for this run or all its
        /// passes, by writing override.json; the measurements stay as captured.
        /// </summary>
        void RenameCurrent()
        {
            var r = _current;
            if (r == null) { F.SetStatus(Theme.Faint, "Select a run first", ""); return; }

            // Runs sharing this grouping key and having stats count as passes of the same
            // configuration.
            var key = RunGrouping.Key(r);
            var pass = _runs.Where(x => x.Stats != null && RunGrouping.Key(x) == key).ToList();
            string machine = r.System?.Machine ?? "";
            // Every run recorded on the same machine name, used when the device name is applied to
            // all of them.
            var same = _runs.Where(x => (x.System?.Machine ?? "") == machine).ToList();
            // Machine names are compared case-insensitively against this PC's name.
            bool thisPc = string.Equals(machine, Environment.MachineName, StringComparison.OrdinalIgnoreCase);

            using (var dlg = new RenameDialog(r, pass.Count, same.Count, F.Config.DeviceName, thisPc))
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                var target = dlg.AllPasses ? pass : new List<RunResult> { r };
                int done;
                try
                {
                    done = ResultStore.WriteOverride(target, dlg.Device, dlg.LabelText, dlg.Display, dlg.Check);
                    // The device name also goes to the machine's other runs that are not already
                    // in target, and those writes are added to the count.
                    if (dlg.DeviceOnAll && dlg.Device != null)
                        done += ResultStore.WriteOverride(same.Where(x => !target.Contains(x)), dlg.Device);
                }
                catch (Exception ex) { MessageBox.Show(this, "Could not write override.json: " + ex.Message, "ZALRELIA Bench"); return; }

                // The configured device name changes only for this PC: it is set when asked for
                // and different, and cleared when the box is unticked.
                if (thisPc && dlg.UseForNewRuns && dlg.DeviceName.Length > 0 && dlg.DeviceName != F.Config.DeviceName)
                { F.Config.DeviceName = dlg.DeviceName; F.Config.Save(); F.RefreshSystemInfo(); }
                else if (thisPc && dlg.NewRunsUnticked) { F.Config.DeviceName = ""; F.Config.Save(); F.RefreshSystemInfo(); }

                // The folder is kept before Reload because the reload replaces the RunResult
                // objects.
                string folder = r.Folder;
                Reload();
                Select(_runs.FirstOrDefault(x => x.Folder == folder));
                F.SetStatus(Theme.Good, "Renamed " + done + " run(s)", "Saved in override.json beside each run — the measurements are unchanged.");
                // The sheet summary is regenerated only while the runner is idle.
                if (!F.Runner.Busy) SheetSummary.RequestRegenerate();
            }
        }

        // ---- export -----------------------------------------------------------

        /// <summary>The whole details page as a picture: title, settings, stats, charts and panels.</summary>
        public Bitmap RenderCard()
        {
            // Header and footer bands go above and below the panel, with 24 px of margin on each
            // side.
            int head = Theme.S(76), foot = Theme.S(34);
            // The caller owns the returned bitmap; SaveImage disposes it.
            var bmp = new Bitmap(_detail.Width + Theme.S(48), _detail.Height + head + Theme.S(12) + foot);
            using (var g = Graphics.FromImage(bmp))
            {
                g.Clear(Theme.Bg); Theme.Smooth(g);
                Branding.DrawImageHeader(g, new Rectangle(0, 0, bmp.Width, head), "ZALRELIA BENCH  ·  PHANTOM BLADE ZERO", "PresentMon capture  ·  unofficial benchmark");
                Branding.DrawImageFooter(g, new Rectangle(0, bmp.Height - foot, bmp.Width, foot));
            }
            // The panel is painted below the header band, offset 24 px from the left.
            _detail.DrawToBitmap(bmp, new Rectangle(Theme.S(24), head, _detail.Width, _detail.Height));
            // Mono's DrawToBitmap paints the panel alone, not its children (Windows' paints them too).
            if (Type.GetType("Mono.Runtime") != null) DrawChildren(_detail, bmp, Theme.S(24), head);
            return bmp;
        }

        /// <summary>Paints the visible children of c into bmp, back to front, with c's top left at (x, y).</summary>
        static void DrawChildren(Control c, Bitmap bmp, int x, int y)
        {
            // WinForms keeps the topmost control at index 0, so walking from the last index paints
            // back to front.
            for (int i = c.Controls.Count - 1; i >= 0; i--)
            {
                var k = c.Controls[i];
                if (!k.Visible) continue;
                k.DrawToBitmap(bmp, new Rectangle(x + k.Left, y + k.Top, k.Width, k.Height));
                // The recursion carries each child's offset, so nested controls land at their
                // absolute positions in the bitmap.
                DrawChildren(k, bmp, x + k.Left, y + k.Top);
            }
        }

        void SaveImage()
        {
            if (_current == null) return;
            // Writes result.png into the run's own folder, replacing any earlier image there.
            string path = Path.Combine(_current.Folder, "result.png");
            try { using (var bmp = RenderCard()) bmp.Save(path, System.Drawing.Imaging.ImageFormat.Png); }
            catch (Exception ex) { MessageBox.Show(this, "Could not save the image: " + ex.Message, "ZALRELIA Bench"); return; }
            F.SetStatus(Theme.Good, "Saved result image", path);
            try { System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + path + "\""); } catch { }
        }

        void OpenClip()
        {
            if (_current == null || string.IsNullOrEmpty(_current.ObsClipPath)) return;
            // The clip path may point to another PC, so a missing file gets a message instead of
            // an explorer window.
            if (File.Exists(_current.ObsClipPath))
                System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + _current.ObsClipPath + "\"");
            else MessageBox.Show(this, "The clip isn't on this PC (OBS may run on your capture PC):\n" + _current.ObsClipPath, "ZALRELIA Bench");
        }

        void CopySummary()
        {
            if (_current?.Stats == null) return;
            var st = _current.Stats;
            // Three lines: settings, the stat figures, and system plus route. A missing System
            // leaves the third line starting with the separator.
            string txt = "Phantom Blade Zero — " + _current.SettingsSummary + "\n" +
                "Avg " + Fmt.F1(st.AvgFps) + " fps · 1% low " + Fmt.F1(st.P1Fps) + " · 0.2% low " + Fmt.F1(st.P02Fps) +
                " · 0.1% low " + Fmt.F1(st.P01Fps) + " · frame time " + Fmt.F2(st.AvgFrameTimeMs) + " ms\n" +
                _current.System?.ShortLine() + " · " + _current.Route;
            Clipboard.SetText(txt);
            // The status shows only the stat line, index 1 of the three.
            F.SetStatus(Theme.Good, "Summary copied", txt.Split('\n')[1]);
        }

        void ExportCsv()
        {
            // The default file name carries today's date in yyyyMMdd form.
            var dlg = new SaveFileDialog { Filter = "CSV|*.csv", FileName = "ZALRELIA_Bench_results_" + DateTime.Now.ToString("yyyyMMdd", Fmt.Inv) + ".csv" };
            try
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                // Runs without stats are skipped, and the rest are written oldest first.
                var rows = _runs.Where(r => r.Stats != null).OrderBy(r => r.Started).ToList();
                // Runs without a 0.2% low: recompute those from the capture file
                foreach (var r in rows)
                    if (double.IsNaN(r.Stats.P02Fps)) ResultStore.Backfill(r, ResultStore.ReadFrameTimes(r));
                ResultStore.ExportCsv(rows, dlg.FileName);
                F.SetStatus(Theme.Good, "Exported " + rows.Count + " run(s)", dlg.FileName);
            }
            // A file open in a spreadsheet can't be written: say so instead of failing the click.
            catch (Exception ex) { F.SetStatus(Theme.Bad, "Export failed", ex.Message); }
            finally { dlg.Dispose(); }
        }

        /// <summary>
        /// Build the per-configuration summary across everything captured so far and put it on the
        /// clipboard — one command to go from the day's runs to a workbook.
        /// </summary>
        void SheetSummaryNow()
        {
            _btnSheet.Enabled = false;
            F.SetStatus(Theme.Blue, "Building the sheet summary…", "Pooling the frames of every pass");
            Task.Run(() =>
            {
                string path = null, tsv = null, err = null;
                int n = 0;
                try
                {
                    // Building, writing and TSV conversion all run on the worker; n is the count
                    // of configurations written.
                    var cfgs = SheetSummary.BuildAll();
                    path = SheetSummary.Write(cfgs, out n);
                    tsv = ConfigSummary.ToTsv(cfgs);
                }
                catch (Exception ex) { err = ex.Message; }
                BeginInvoke(new Action(() =>
                {
                    _btnSheet.Enabled = true;
                    if (err != null) { F.SetStatus(Theme.Bad, "Sheet summary failed", err); return; }
                    bool copied = false;
                    // Copies only when at least one configuration exists. A failure to copy leaves
                    // copied false and is otherwise ignored.
                    try { if (n > 0) { Clipboard.SetText(tsv); copied = true; } } catch { }
                    // A path equal to PendingPath means the usual file was locked, so the status
                    // turns to warn and names the other path.
                    bool locked = path == SheetSummary.PendingPath;
                    F.SetStatus(locked ? Theme.Warn : Theme.Good,
                        "Sheet summary: " + n + " configuration(s)" + (copied ? " — copied, paste into Excel" : ""),
                        (locked ? "sheet_summary.csv is open in Excel, so this went to " : "") + path);
                    try { System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + path + "\""); } catch { }
                }));
            });
        }

        void DeleteCurrent()
        {
            if (_current == null) return;
            if (MessageBox.Show(this, "Delete this run and its files?\n" + _current.DisplayName, "ZALRELIA Bench", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
            // A failed delete is reported, but the page still clears the selection and reloads
            // from disk.
            try { ResultStore.Delete(_current); } catch (Exception ex) { MessageBox.Show(this, ex.Message, "ZALRELIA Bench"); }
            // Cleared so that Reload selects the newest run rather than looking for the deleted
            // folder.
            _current = null;
            Reload();
            if (!F.Runner.Busy) SheetSummary.RequestRegenerate();
        }

        /// <summary>
        /// NaN becomes a dash. Other values use invariant culture, so 3.14159 with "0.00" and " ms"
        /// gives "3.14 ms".
        /// </summary>
        internal static string WithUnit(double v, string unit, string f = "0.0") => double.IsNaN(v) ? "—" : v.ToString(f, Fmt.Inv) + unit;
    }
}
