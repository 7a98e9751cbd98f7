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
    /// The Batch page: several presets (settings, route, length and passes in one pick) run in
    /// one session, either one preset's passes after another or interleaved — pass 1 of each,
    /// then pass 2 of each — so a device that heats up or changes power doesn't load all its
    /// drift onto the configuration that happened to run last.
    /// </summary>
    public class BatchPage : Page
    {
        readonly Card _presetsCard, _orderCard, _sessionCard;
        readonly DarkCombo _order;
        readonly FitLabel _summary, _orderNote;
        readonly FlatButton _start;
        readonly List<(BenchPreset preset, CheckBox check)> _rows = new List<(BenchPreset, CheckBox)>();
        bool _running;

        public BatchPage(MainForm f) : base(f, "Batch",
            "Run several presets in one session. Interleaving them spreads slow drift (heat, power, " +
            "background load) over every configuration instead of the last one.")
        {
            _presetsCard = new Card("Presets", "Tick the ones to run; each brings its settings, route, length and passes");

            _start = Ui.Btn("Start batch", delegate { StartClicked(); }, primary: true, width: 0);
            _start.Height = Theme.S(56);

            _orderCard = new Card("Order");
            _order = DarkCombo.Of("One preset after another — all its passes, then the next",
                                  "Interleaved — pass 1 of each, then pass 2 of each …");
            _order.SelectedIndex = 1;
            _order.SelectedIndexChanged += delegate { UpdateSummary(); };
            _orderCard.AddWide(_order, Theme.S(28));
            _orderNote = new FitLabel
            {
                Text = "The game starts again whenever the settings change: interleaved, that is usually every pass. " +
                       "Presets with fewer passes sit out the later rounds.",
                Font = Theme.Small, ForeColor = Theme.Faint, MaxLines = 4, LineHeight = Theme.S(18)
            };
            _orderCard.AddWide(_orderNote, Theme.S(34));

            _sessionCard = new Card("Session");
            _summary = new FitLabel { Font = Theme.Small, ForeColor = Theme.Muted, MaxLines = 14, LineHeight = Theme.S(18) };
            _sessionCard.AddWide(_summary, Theme.S(18));

            Inner.Controls.AddRange(new Control[] { _presetsCard, _start, _orderCard, _sessionCard });
            LoadPresets();
            IsReady = true;
            DoLayout();
        }

        protected override int LayoutBody(int x, int y, int width)
        {
            // Two columns: the preset list, then start, order and the session summary.
            int w1 = (int)(width * 0.55), w2 = width - w1 - Gap;
            // The wrapping texts take the height their lines need at the column's width.
            _orderCard.SetRowHeight(_orderNote, _orderNote.HeightFor(w2 - _orderCard.Padding.Horizontal));
            _sessionCard.SetRowHeight(_summary, _summary.HeightFor(w2 - _sessionCard.Padding.Horizontal));
            int lh = Stack(x, y, w1, _presetsCard);
            int rh = Stack(x + w1 + Gap, y, w2, _start, _orderCard, _sessionCard);
            return Math.Max(lh, rh);
        }

        /// <summary>MainForm calls this whenever the page opens: presets saved meanwhile show up, ticks stay.</summary>
        public void OnShown() => LoadPresets();

        /// <summary>Start is off while a session runs.</summary>
        public void SetRunning(bool running)
        {
            _running = running;
            _start.Enabled = !running;
        }

        void LoadPresets()
        {
            var ticked = new HashSet<string>(_rows.Where(r => r.check.Checked).Select(r => r.preset.Name), StringComparer.OrdinalIgnoreCase);
            List<BenchPreset> list;
            try { list = Presets.LoadAll(); }
            catch (Exception ex) { Log.Warn("Presets: " + ex.Message); list = new List<BenchPreset>(); }
            _presetsCard.SuspendLayout();
            _presetsCard.ClearRows();
            _rows.Clear();
            var (deskW, deskH, _) = SystemInfo.DisplayMode();
            foreach (var p in list)
            {
                var chk = Ui.Chk(p.Name, ticked.Contains(p.Name));
                chk.Font = Theme.BodyBold;
                chk.CheckedChanged += delegate { UpdateSummary(); };
                var (text, missing) = Describe(p, deskW, deskH);
                var note = Ui.Lbl(text, Theme.Small, missing ? Theme.Warn : Theme.Faint);
                note.AutoEllipsis = true;
                note.Padding = new Padding(Theme.S(22), 0, 0, 0);
                _presetsCard.AddWide(chk, Theme.S(24));
                _presetsCard.AddWide(note, Theme.S(20));
                _rows.Add((p, chk));
            }
            if (list.Count == 0)
                _presetsCard.AddNote("No presets yet: set up a run on the Benchmark page and save it as a preset.", Theme.Muted);
            _presetsCard.ResumeLayout();
            _presetsCard.Relayout();
            UpdateSummary();
        }

        /// <summary>One line under a preset's name: what it sets and how it runs.</summary>
        static (string text, bool missingRoute) Describe(BenchPreset p, int deskW, int deskH)
        {
            try
            {
                var run = p.ResolveRun();
                bool missing = run.Route == RouteKind.RecordedRoute && !File.Exists(run.RouteFile);
                string route = run.Route == RouteKind.RecordedRoute ? "route " + Path.GetFileNameWithoutExtension(run.RouteFile)
                             : run.Route == RouteKind.CameraPan ? "camera pan"
                             : run.Route == RouteKind.WalkAndPan ? "walk + pan" : "manual";
                // How it runs first: a long settings description is what gets cut off.
                string text = route + (missing ? " (not on this PC)" : "") + "  ·  " + run.DurationSeconds + " s × " +
                              Math.Max(1, run.Repetitions) + (run.WarmupPass ? " + warm-up" : "") + "  ·  " + p.Resolve(deskW, deskH).Describe();
                return (text, missing);
            }
            catch (Exception ex) { return ("Unreadable preset: " + ex.Message, true); }
        }

        List<BenchPreset> Ticked() => _rows.Where(r => r.check.Checked).Select(r => r.preset).ToList();

        bool Interleaved => _order.SelectedIndex == 1;

        void UpdateSummary()
        {
            _summary.Text = SummaryText();
            if (IsReady) DoLayout();
        }

        string SummaryText()
        {
            var picked = Ticked();
            if (picked.Count == 0) return "Nothing ticked yet.";
            List<BenchJob> jobs;
            try { var (w, h, _) = SystemInfo.DisplayMode(); jobs = BuildJobs(picked, Interleaved, w, h); }
            catch (Exception ex) { return "Can't build the runs: " + ex.Message; }
            int secs = jobs.Sum(j => j.Options.DurationSeconds);
            // The runner keeps the game open between jobs with the same settings and starts it
            // again whenever they change.
            int launches = jobs.Where((j, i) => i == 0 || j.Config.Signature() != jobs[i - 1].Config.Signature()).Count();
            var lines = new List<string>
            {
                picked.Count + " preset(s)  ·  " + jobs.Count + " run(s)  ·  " + Fmt.F1(secs / 60.0) + " min of capture  ·  " +
                launches + " game start(s)", ""
            };
            const int shown = 12;
            for (int i = 0; i < jobs.Count && i < shown; i++)
                lines.Add((i + 1) + ".  " + jobs[i].Label + "  —  pass " + jobs[i].Rep + "/" + jobs[i].RepTotal);
            if (jobs.Count > shown) lines.Add("… " + (jobs.Count - shown) + " more");
            return string.Join("\n", lines);
        }

        /// <summary>
        /// The session's jobs for the ticked presets, in their list order. Each preset's run label
        /// is its name unless it has its own, so the passes group under it; each job gets its own
        /// copy of the preset's settings and options, numbered 1..passes within its preset.
        /// In order: all of one preset's passes, then the next. Interleaved: pass 1 of every
        /// preset, then pass 2 of those with a second pass, and so on.
        /// </summary>
        public static List<BenchJob> BuildJobs(IList<BenchPreset> presets, bool interleaved, int deskW, int deskH)
        {
            var per = new List<(BenchConfig cfg, RunOptions run, int reps)>();
            foreach (var p in presets)
            {
                var run = p.ResolveRun();
                if (string.IsNullOrWhiteSpace(run.Label)) run.Label = p.Name;
                per.Add((p.Resolve(deskW, deskH), run, Math.Max(1, run.Repetitions)));
            }
            var jobs = new List<BenchJob>();
            BenchJob Job((BenchConfig cfg, RunOptions run, int reps) x, int rep) =>
                new BenchJob { Config = x.cfg.Clone(), Options = x.run.Clone(), Rep = rep, RepTotal = x.reps };
            if (!interleaved)
            {
                foreach (var x in per)
                    for (int i = 1; i <= x.reps; i++) jobs.Add(Job(x, i));
            }
            else
            {
                int rounds = per.Count == 0 ? 0 : per.Max(x => x.reps);
                for (int i = 1; i <= rounds; i++)
                    foreach (var x in per)
                        if (i <= x.reps) jobs.Add(Job(x, i));
            }
            return jobs;
        }

        void StartClicked()
        {
            if (_running) return;
            var picked = Ticked();
            if (picked.Count == 0) { F.SetStatus(Theme.Faint, "Nothing ticked", "Tick the presets to run."); return; }
            // A preset whose recorded route isn't on this PC would run the wrong thing unattended,
            // so the batch doesn't start until it is recorded here or unticked.
            var missing = picked.Where(p => { var r = p.ResolveRun(); return r.Route == RouteKind.RecordedRoute && !File.Exists(r.RouteFile); })
                                .Select(p => p.Name).ToList();
            if (missing.Count > 0)
            {
                MessageBox.Show(this, "The recorded route of " + string.Join(", ", missing) + " isn't in this PC's Routes folder.\n\n" +
                          "Record it in Setup → Routes, or untick the preset.", "ZALRELIA Bench");
                return;
            }
            var (w, h, _) = SystemInfo.DisplayMode();
            var jobs = BuildJobs(picked, Interleaved, w, h);
            Log.Info("Batch: " + string.Join(", ", picked.Select(p => p.Name)) + (Interleaved ? " (interleaved)" : " (one after another)"));
            F.StartSession(jobs);
        }
    }
}
