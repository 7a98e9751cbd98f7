/*
 * Lets the user choose which runs to export, grouped by the calendar day they started or all
 * together, and whether raw frames go in. It shows a live run count and a rough zipped size. Runs
 * without stats are dropped up front. Each choice pairs a label with a filter. Changing the choice
 * or the checkbox calls Recount, which refreshes Runs, the size line and whether OK is enabled.
 * Callers read Runs and RawFrames after the dialog returns OK.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using GalriTix.Core;

namespace GalriTix.UI;

/// Which runs go in the zip: pick a test day, or all of them.
public class ExportDialog : DarkDialog
{
    private readonly List<RunResult> _all;
    private readonly DarkCombo _which;
    private readonly CheckBox _raw;
    private readonly Label _size;
    private readonly Dictionary<RunResult, (long all, long raw)> _bytes = new();

    private readonly List<(string label, Func<RunResult, bool> filter)> _choices = new();

    public List<RunResult> Runs { get; private set; } = new();
    public bool RawFrames => _raw.Checked;

    public ExportDialog(List<RunResult> all, RunResult? selected)
        : base("ZALRELIA Bench — export for Claude", "Export zip", 640)
    {
        _all = all.Where(r => r.Stats != null).ToList();
        var days = ResultExport.Days(_all);
        var pre = 0;
        foreach (var (d, n) in days)
        {
            // The preselected day is the one the given run started on; with no match the index
            // stays 0, the first day listed.
            if (selected != null && selected.Started.Date == d) pre = _choices.Count;
            _choices.Add((
                (d == DateTime.Today ? "Today, " : "") + d.ToString("ddd d MMM yyyy") + "  —  " + n + (n == 1 ? " run" : " runs"),
                r => r.Started.Date == d));
        }
        // The all-runs entry comes last, so when there are no days it is the only choice and index
        // 0 still selects it.
        _choices.Add(("All runs  —  " + _all.Count, _ => true));

        _which = DarkCombo.Of(_choices.Select(c => c.label).ToArray());
        _which.SelectedIndex = Math.Min(pre, _choices.Count - 1);

        _raw = Ui.Chk("Include PresentMon's raw frames (best for analysis)", true);
        _size = Ui.Lbl("", Theme.Small, Theme.Muted);
        _size.AutoEllipsis = true;

        Body.AddRow("Runs", _which);
        Body.AddRow("Raw frames", _raw);
        Body.AddWide(_size, Theme.S(20));
        Body.AddNote("One zip with each run's files, all_runs.csv, sheet_summary.csv and the log (config.json stays out: it holds the OBS password). It's saved in the Exports folder beside GalriTix.exe and shown in Explorer — attach it in your Claude chat.",
            Theme.Faint, lines: 3);

        _which.SelectedIndexChanged += (_, _) => Recount();
        _raw.CheckedChanged += (_, _) => Recount();
        Recount();
    }

    private void Recount()
    {
        // Max guards against a SelectedIndex of -1 when nothing is selected.
        var f = _choices[Math.Max(0, _which.SelectedIndex)].filter;
        Runs = _all.Where(f).OrderBy(r => r.Started).ToList();
        long total = 0;
        foreach (var r in Runs)
        {
            // Byte counts are fetched once per run and cached, so toggling raw frames or coming
            // back to a day doesn't call RunBytes again.
            if (!_bytes.TryGetValue(r, out var b)) _bytes[r] = b = ResultExport.RunBytes(r);
            // Without raw frames, the raw share is subtracted from the run's total.
            total += _raw.Checked ? b.all : b.all - b.raw;
        }
        // deflate keeps roughly a third of these CSVs
        var mb = total * 0.30 / 1_048_576.0;
        // Estimates under 1 MB are shown as 1. For example, 10,485,760 bytes × 0.30 ÷ 1,048,576
        // gives 3 MB.
        _size.Text = Runs.Count + (Runs.Count == 1 ? " run" : " runs") + "  ·  about " + (mb < 1 ? "1" : mb.ToString("0", Fmt.Inv)) + " MB zipped";
        Ok.Enabled = Runs.Count > 0;
    }

    /// <summary>
    /// The Return key reaches Accept even while OK is disabled, so the empty-selection check is
    /// repeated here.
    /// </summary>
    protected override bool OnAccept() => Runs.Count > 0;
}
