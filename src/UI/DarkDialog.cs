/*
 * Builds a fixed-size modal form with a body card above a right-aligned button strip, and sizes
 * the window to the card once it is shown. Subclasses fill Body in their constructors and override
 * OnAccept. The OK button and the Return key both go through Accept, so validation runs on either
 * path. Escape, or Return while Cancel has focus, closes the dialog with Cancel. FitHeight runs on
 * Shown, after the subclass has added its rows, so the window height follows the finished card.
 */
using System.Drawing;
using System.Windows.Forms;
using GalriTix.Core;

namespace GalriTix.UI;

/// A themed modal dialog: a body card above OK and Cancel buttons.
public class DarkDialog : Form
{
    protected readonly Card Body;
    protected readonly FlatButton Ok, Cancel;
    private readonly Panel _buttons;

    public DarkDialog(string title, string okText, int width = 560)
    {
        Text = title;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        AutoScaleMode = AutoScaleMode.None;
        BackColor = Theme.Bg;
        ForeColor = Theme.Text;
        Font = Theme.Body;
        KeyPreview = true;
        // Icon extraction can throw; any failure keeps the default icon rather than stopping the
        // dialog from opening.
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

        Body = new Card(null, null) { LabelPct = 30 };
        Ok = Ui.Btn(okText, (_, _) => Accept(), primary: true, width: 150);
        Cancel = Ui.Btn("Cancel", (_, _) => { DialogResult = DialogResult.Cancel; Close(); }, width: 100);
        Ok.Height = Cancel.Height = Theme.S(34);

        _buttons = new Panel { BackColor = Theme.Bg, Height = Theme.S(56) };
        _buttons.Controls.Add(Ok);
        _buttons.Controls.Add(Cancel);
        Controls.Add(Body);
        Controls.Add(_buttons);
        // Only the width is fixed here; FitHeight sets the real height when the dialog is shown.
        ClientSize = new Size(Theme.S(width), Theme.S(200));

        KeyDown += (_, e) =>
        {
            // KeyPreview lets the form see keys before the focused control. Return in a multiline
            // textbox is left alone so it can insert a newline; anywhere else it accepts.
            if (e.KeyCode == Keys.Escape || (e.KeyCode == Keys.Return && ActiveControl == Cancel))
            { DialogResult = DialogResult.Cancel; Close(); e.Handled = true; }
            else if (e.KeyCode == Keys.Return && ActiveControl is not TextBox { Multiline: true })
            { Accept(); e.Handled = true; }
        };
        Shown += (_, _) => FitHeight();
    }

    /// Subclasses validate here; return false to keep the dialog open.
    protected virtual bool OnAccept() => true;

    /// <summary>
    /// DialogResult is set only when validation passes, so a failed OnAccept leaves the dialog
    /// open.
    /// </summary>
    private void Accept() { if (OnAccept()) { DialogResult = DialogResult.OK; Close(); } }

    protected void FitHeight()
    {
        var m = Theme.S(16);
        // The bounds are set once to fix the width. The card then lays out its rows for that width
        // and may change its own height, so the bounds are set again to pick that height up.
        Body.SetBounds(m, m, ClientSize.Width - 2 * m, Body.Height);
        Body.Relayout();
        Body.SetBounds(m, m, ClientSize.Width - 2 * m, Body.Height);
        var buttonTop = Body.Bottom + Theme.S(10);
        _buttons.SetBounds(0, buttonTop, ClientSize.Width, Theme.S(56));
        // The buttons are placed right to left: Cancel sits against the right margin and OK sits a
        // gap to its left, both near the top of the strip.
        Cancel.SetBounds(ClientSize.Width - m - Cancel.Width, Theme.S(8), Cancel.Width, Theme.S(34));
        Ok.SetBounds(Cancel.Left - Theme.S(10) - Ok.Width, Theme.S(8), Ok.Width, Theme.S(34));
        // The client height ends exactly at the bottom of the button strip: the card bottom, plus
        // the gap, plus the strip height.
        ClientSize = new Size(ClientSize.Width, buttonTop + Theme.S(56));
    }
}
