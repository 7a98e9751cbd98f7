/*
 * Collects a preset name, an optional note and a desktop-resolution flag, and exposes the trimmed
 * text through properties once the dialog closes with OK.
 */
using System;
using System.Windows.Forms;

namespace GalriTix.UI;

/// Name a preset before saving the page as one.
public class PresetDialog : DarkDialog
{
    private readonly TextBox _name, _note;
    private readonly CheckBox _desktop;

    public string PresetName => _name.Text.Trim();
    public string Note => _note.Text.Trim();
    public bool DesktopResolution => _desktop.Checked;

    public PresetDialog(string name, string note, bool desktopRes, bool desktopEnabled)
        : base("ZALRELIA Bench — save preset", "Save preset", 560)
    {
        _name = Ui.Txt(name ?? "");
        _note = Ui.Txt(note ?? "");
        _desktop = Ui.Chk("Use each PC's own desktop resolution", desktopRes);
        // The checkbox keeps the value it was given even when disabled, so DesktopResolution still
        // reports it.
        _desktop.Enabled = desktopEnabled;

        Body.AddRow("Name", _name, "e.g. Pass A — High · TSR Native · 80 s × 3");
        Body.AddRow("Note", _note, "What to set in the game menu, for example");
        Body.AddWide(_desktop, Theme.S(26));
        Body.AddNote("Everything on the page is saved: graphics, display, the in-game part, route, length and passes. Presets live in the Presets folder beside GalriTix.exe, so they travel with it to another PC or handheld.", Theme.Faint, lines: 3);
    }

    protected override bool OnAccept()
    {
        // A blank or whitespace-only name fails: focus moves to the name box, the box is tinted
        // towards the error colour, and the dialog stays open.
        if (PresetName.Length > 0) return true;
        _name.Focus();
        _name.BackColor = Theme.Mix(Theme.Input, Theme.Bad, 0.25f);
        return false;
    }
}
