/*
 * Edits how an existing run is presented (device name, label, settings check and display text) and
 * how far the change should spread. The starting values are captured at construction. Device,
 * LabelText, Display and Check return a trimmed new value only when it differs from the start, and
 * null otherwise. The checkboxes widen the scope to all passes, every run from the same machine,
 * or new runs on this PC.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using GalriTix.Core;

namespace GalriTix.UI;

/// Rename / retag an existing result without re-running it.
public class RenameDialog : DarkDialog
{
    private readonly TextBox _device, _label, _display, _check;
    private readonly CheckBox _allPasses, _allMachine, _newRuns;
    private readonly string _device0, _label0, _display0, _check0;
    private readonly bool _newRuns0;

    public RenameDialog(RunResult r, int passes, int machineRuns, string configDevice, bool thisPc)
        : base("ZALRELIA Bench — rename", "Save", 680)
    {
        var sys = r.System ?? new SystemInfo();
        // The device name starts from the model when present and falls back to the machine name.
        _device0 = !string.IsNullOrEmpty(sys.Model) ? sys.Model : sys.Machine ?? "";
        _label0 = r.DisplayName ?? "";
        _display0 = sys.Display ?? "";
        _check0 = r.Override?.SettingsCheck ?? "";
        _device = Ui.Txt(_device0);
        _label = Ui.Txt(_label0);
        _display = Ui.Txt(_display0);
        _check = Ui.Txt(_check0);

        Body.AddRow("Device name", _device, "Shown on charts instead of " + (string.IsNullOrEmpty(sys.Machine) ? "the PC's name" : sys.Machine));
        Body.AddRow("Label", _label, "e.g. RTX 5090 · Ultra · RT · DLSS Q + FG · 4K");
        Body.AddRow("Settings check", _check, "What you confirmed in the game menu; marks the run Verified");
        Body.AddRow("Display", _display, "Only to correct a misread desktop mode");

        // All-passes starts ticked, and is enabled, only when there is more than one pass.
        _allPasses = Ui.Chk("All " + passes + " passes of this configuration", passes > 1);
        _allPasses.Enabled = passes > 1;
        _allMachine = Ui.Chk("Device name on every run from " + (sys.Machine ?? "this PC") + " (" + machineRuns + ")", false);
        // New-runs starts ticked when this is the current PC and its configured device name
        // already equals the run's device name, compared ordinally after trimming.
        _newRuns0 = thisPc && !string.IsNullOrWhiteSpace(configDevice) &&
                    string.Equals(configDevice.Trim(), _device0.Trim(), StringComparison.Ordinal);
        _newRuns = Ui.Chk(thisPc ? "Use the device name for new runs on this PC" : "Device name for new runs: only for runs made on this PC (" + Environment.MachineName + ")", _newRuns0);
        // On another PC the box is disabled and only explains the rule.
        _newRuns.Enabled = thisPc;
        Body.AddWide(_allPasses, Theme.S(26));
        Body.AddWide(_allMachine, Theme.S(26));
        Body.AddWide(_newRuns, Theme.S(26));
        Body.AddNote("Saved as override.json beside each run: only how the run is shown changes. The frames and every measured number stay as captured.", Theme.Faint, lines: 2);
    }

    /// <summary>
    /// Null is read as empty and the comparison is ordinal after trimming. For example, " Laptop "
    /// against "Laptop" gives null, while "laptop" gives "laptop".
    /// </summary>
    private static string? Changed(string now, string before)
        => !string.Equals((now ?? "").Trim(), (before ?? "").Trim(), StringComparison.Ordinal) ? (now ?? "").Trim() : null;

    public string? Device => Changed(_device.Text, _device0);
    public string? LabelText => Changed(_label.Text, _label0);
    public string? Display => Changed(_display.Text, _display0);
    public string? Check => Changed(_check.Text, _check0);
    public string DeviceName => _device.Text.Trim();   // for the new-runs name
    public bool AllPasses => _allPasses.Checked;
    public bool DeviceOnAll => _allMachine.Checked;
    /// <summary>
    /// A disabled box never counts, whatever its tick.
    /// </summary>
    public bool UseForNewRuns => _newRuns.Enabled && _newRuns.Checked;
    /// <summary>
    /// True only when the box started ticked and was cleared, so an untick can be told apart from a
    /// box that was never on.
    /// </summary>
    public bool NewRunsUnticked => _newRuns0 && !_newRuns.Checked;     // was on, now off
}
