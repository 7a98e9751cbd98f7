/*
 * Gives the combo box and the list view a dark look by drawing their items by hand. The combo
 * paints each entry on an input-coloured or accent-tinted background and sends the wheel to the
 * page while it is closed. The list paints uppercase headers, alternating row shades, and
 * per-column text colour and alignment. Of builds a combo from strings with the first item
 * preselected.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace GalriTix.UI;

/// A dark, owner-drawn ComboBox (the stock one ignores dark themes).
public class DarkCombo : ComboBox
{
    public DarkCombo()
    {
        // Drop-down-list style has no editable text, so OnDrawItem also draws the closed face.
        DropDownStyle = ComboBoxStyle.DropDownList;
        DrawMode = DrawMode.OwnerDrawFixed;
        FlatStyle = FlatStyle.Flat;
        BackColor = Theme.Input;
        ForeColor = Theme.Text;
        Font = Theme.Body;
        ItemHeight = Theme.S(22);
        IntegralHeight = false;
        MaxDropDownItems = 14;
    }

    protected override void OnDrawItem(DrawItemEventArgs e)
    {
        var isBox = (e.State & DrawItemState.ComboBoxEdit) != 0;   // the closed-control face
        // Only items in the open list show the selection highlight; the closed face never does.
        using (var bg = new SolidBrush((e.State & DrawItemState.Selected) != 0 && !isBox ? Theme.AccentDim : Theme.Input))
            e.Graphics.FillRectangle(bg, e.Bounds);
        // Index is -1 when nothing is selected. The background is still painted, so the face stays
        // themed.
        if (e.Index >= 0)
            TextRenderer.DrawText(e.Graphics, GetItemText(Items[e.Index]), Font,
                new Rectangle(e.Bounds.X + Theme.S(6), e.Bounds.Y, e.Bounds.Width - Theme.S(6), e.Bounds.Height),
                Enabled ? Theme.Text : Theme.Faint, TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
    }

    protected override void WndProc(ref Message m)
    {
        // A closed dropdown doesn't scroll: the wheel goes to the page instead.
        if (m.Msg == 0x20A && !DroppedDown) { Ui.ForwardWheel(this, ref m); return; }
        base.WndProc(ref m);
    }

    public static DarkCombo Of(params string[] items)
    {
        var c = new DarkCombo();
        c.Items.AddRange(items);
        // An empty list leaves SelectedIndex at -1.
        if (items.Length > 0) c.SelectedIndex = 0;
        return c;
    }
}

/// List/details list with dark themed headers and rows.
public class DarkList : ListView
{
    public DarkList()
    {
        View = View.Details;
        FullRowSelect = true;
        HideSelection = false;
        MultiSelect = false;
        BorderStyle = BorderStyle.None;
        BackColor = Theme.Surface;
        ForeColor = Theme.Text;
        Font = Theme.Body;
        OwnerDraw = true;
        HeaderStyle = ColumnHeaderStyle.Nonclickable;
        DoubleBuffered = true;

        DrawColumnHeader += (s, e) =>
        {
            using (var bg = new SolidBrush(Theme.Surface2)) e.Graphics.FillRectangle(bg, e.Bounds);
            TextRenderer.DrawText(e.Graphics, e.Header!.Text.ToUpperInvariant(), Theme.SmallBold,
                new Rectangle(e.Bounds.X + Theme.S(6), e.Bounds.Y, e.Bounds.Width - Theme.S(6), e.Bounds.Height), Theme.Muted,
                TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis | (e.Header!.TextAlign == HorizontalAlignment.Right ? TextFormatFlags.Right : 0));
        };
        // Rows are drawn cell by cell in DrawSubItem, so the whole-row pass draws nothing.
        DrawItem += (_, e) => { };
        DrawSubItem += (_, e) =>
        {
            // Selected rows use the accent tint. Otherwise even rows take Surface and odd rows
            // take a half mix of the two surfaces.
            using (var bg = new SolidBrush(e.Item!.Selected ? Theme.AccentDim
                : e.ItemIndex % 2 == 0 ? Theme.Surface : Theme.Mix(Theme.Surface, Theme.Surface2, 0.5f)))
                e.Graphics.FillRectangle(bg, e.Bounds);
            // A subitem left at the default window-text colour, or with no colour, is treated as
            // plain text; an explicit colour is kept.
            var c = e.SubItem!.ForeColor == SystemColors.WindowText || e.SubItem.ForeColor.IsEmpty ? Theme.Text : e.SubItem.ForeColor;
            // Plain text beyond the first column is softened towards muted, while the first column
            // is drawn bold. A cell given its own colour keeps that colour.
            if (e.ColumnIndex > 0 && c == Theme.Text) c = Theme.Mix(Theme.Text, Theme.Muted, 0.3f);
            var col = Columns[e.ColumnIndex];
            TextRenderer.DrawText(e.Graphics, e.SubItem.Text, e.ColumnIndex == 0 ? Theme.BodyBold : Theme.Body,
                new Rectangle(e.Bounds.X + Theme.S(6), e.Bounds.Y, e.Bounds.Width - Theme.S(10), e.Bounds.Height), c,
                TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis | (col.TextAlign == HorizontalAlignment.Right ? TextFormatFlags.Right : 0));
        };

        // an image list of 1-pixel-wide images sets the row height
        SmallImageList = new ImageList { ImageSize = new Size(1, Theme.S(30)) };
    }
}
