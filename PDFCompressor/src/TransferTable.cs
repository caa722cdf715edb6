/*
 * Draws each transfer as a rounded card in an owner-drawn ListBox, and turns clicks and keys on
 * those cards into three events. Positions come from the offsets TransferColumns.At gives for the
 * row width, scaled by U. The same helpers (Row, More, ActionArea) serve both painting and
 * hit-testing, so what the pointer hits matches what was drawn. Mouse movement records the hovered
 * row and part in hoverIndex and hoverPart, and painting reads them to tint the card, the action
 * and the more control. The row is always selected before an event fires, so handlers can read
 * SelectedRow.
 */
using System.Diagnostics.CodeAnalysis;
using System.Drawing.Drawing2D;

namespace PDFCompressor;

/// <summary>
/// The transfers list. Drawn rather than laid out, because a grid is full of borders and numbers and
/// the only thing on a transfer worth looking at is the row, handed down through
/// <see cref="TransferColumns"/>.
/// </summary>
internal sealed class TransferTable : ListBox
{
    /// <summary>
    /// Raised by a click on a row's action button, and by Open when no RowOpened handler is
    /// attached and the row has an action.
    /// </summary>
    public event Action<TransferItem>? ActionClicked;

    /// <summary>
    /// Carries a point in the list's client coordinates: the pointer for a right-click, and the
    /// lower-left corner of the more control for a click on it, the Apps key or Shift+F10.
    /// </summary>
    public event Action<TransferItem, Point>? MoreClicked;

    /// <summary>
    /// Raised by Enter, or by a double-click away from the action and more control; while it has a
    /// handler, those gestures never raise ActionClicked.
    /// </summary>
    public event Action<TransferItem>? RowOpened;

    public TransferTable()
    {
        // With fixed-height owner drawing, OnDrawItem paints every row and all rows share
        // ItemHeight.
        DrawMode = DrawMode.OwnerDrawFixed;
        // With IntegralHeight off, the list keeps any height it is given and can show a partial
        // row at the bottom.
        IntegralHeight = false;
        BorderStyle = BorderStyle.None;
        // A starting height only; OnFontChanged replaces it with one derived from the font.
        ItemHeight = 64;
        // Double buffering keeps the whole-list repaints that hover changes trigger from
        // flickering.
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint, true);
    }

    protected override void OnFontChanged(EventArgs e)
    {
        base.OnFontChanged(e);
        // Keeps rows about 3.7 text lines tall at any font size; a Font.Height of 17 gives 62
        // (62.9 truncated), and 34 gives 125.
        ItemHeight = (int)(Font.Height * 3.7);
    }

    /// <summary>The transfer the keyboard (or last value) is on, for the toolbar and menu to read.</summary>
    public TransferItem? SelectedRow => SelectedItem as TransferItem;

    // The drawing is laid out in the 96 DPI values the original mock-up used, and the font is what
    // carries the screen's scaling and the user's text size, so every rectangle goes through here.
    private float U => Font.Size / 9.5f;

    /// <summary>
    /// The card inside a row's bounds: 1 pixel in on the left, 2 on the right, and 4·U off the top
    /// and bottom. With U = 1 and a 64-pixel row, the card starts at Y+4 and is 56 tall.
    /// </summary>
    private Rectangle Row(Rectangle b) => new(b.X + 1, b.Y + (int)(4 * U), b.Width - 3, b.Height - (int)(8 * U));

    /// <summary>
    /// A 30·U square placed 4·U right of the more offset and centred in the card; with U = 1 and a
    /// 56-pixel card, it sits 13 pixels below the card's top.
    /// </summary>
    private Rectangle More(Rectangle b)
    {
        var r = Row(b);
        var size = (int)(30 * U);
        var (_, _, _, _, more) = TransferColumns.At(b.Width, U);
        return new Rectangle(more + (int)(4 * U), r.Y + (r.Height - size) / 2, size, size);
    }

    private Rectangle ActionArea(Graphics g, Rectangle b, TransferItem item)
    {
        // No action text means no button; the empty rectangle contains no point, so hit tests
        // against it always fail.
        if (item.Action.Length == 0)
        {
            return Rectangle.Empty;
        }
        // Measured in the weight the button is drawn in, so the bold label of a primary action
        // fits its button.
        using var f = new Font(Font, item.ActionPrimary ? FontStyle.Bold : FontStyle.Regular);
        var (_, _, _, actionLeft, more) = TransferColumns.At(b.Width, U);
        // Text width plus 24·U of padding, capped to stop 8·U short of the more column; at U = 1,
        // a 60-pixel label gets 84 pixels unless less room is left.
        var width = Math.Min(more - actionLeft - (int)(8 * U), TextRenderer.MeasureText(g, item.Action, f, Size.Empty, TextFormatFlags.HidePrefix).Width + (int)(24 * U));
        var height = (int)(32 * U);
        var r = Row(b);
        return new Rectangle(actionLeft, r.Y + (r.Height - height) / 2, width, height);
    }

    /// <summary>Where a row's action falls, so the pointer can become a hand over it.</summary>
    private Rectangle ActionArea(int index)
    {
        if (index < 0 || index >= Items.Count || Items[index] is not TransferItem item)
        {
            return Rectangle.Empty;
        }
        // Measuring text needs a Graphics, and the mouse handlers call this outside painting, so
        // each call makes one from the control.
        using var g = CreateGraphics();
        return ActionArea(g, GetItemRectangle(index), item);
    }

    protected override void OnDrawItem(DrawItemEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        var high = SystemInformation.HighContrast;
        using (var back = new SolidBrush(BackColor))
        {
            // The background is filled before the index check, so a slot without a valid transfer
            // is still cleared.
            g.FillRectangle(back, e.Bounds);
        }
        if (e.Index < 0 || e.Index >= Items.Count || Items[e.Index] is not TransferItem item)
        {
            return;
        }
        var u = U;
        // hot holds only for the row OnMouseMove last recorded under the pointer.
        var selected = (e.State & DrawItemState.Selected) != 0;
        var hot = e.Index == hoverIndex;
        var r = Row(e.Bounds);
        // initials is added to the card's left edge as an offset; the other four values are used
        // directly as x positions for the direction column, the status pill, the action button and
        // the more control.
        var (initials, line, direction, actionLeft, more) = TransferColumns.At(e.Bounds.Width, u);

        // A raised card on the mock-up's page: white, a faint border, Accent when it's open.
        using (var path = Look.Rounded(r, (int)(10 * u)))
        {
            // In high contrast only system colours are used; otherwise the selected card gets a
            // fixed tint, a hovered one Look.Soft, and the rest white.
            using var fill = new SolidBrush(high
                ? selected ? SystemColors.Highlight : SystemColors.Window
                : selected ? Color.FromArgb(247, 250, 255) : hot ? Look.Soft : Color.White);
            g.FillPath(fill, path);
            // The selected card gets a Look.Accent border 1.5 wide; all others get a 1-wide
            // border.
            using var rim = new Pen(high ? SystemColors.WindowText : selected ? Look.Accent : Color.FromArgb(225, 231, 238), selected ? 1.5f : 1);
            g.DrawPath(rim, path);
        }

        // Muted transfers swap Navy text for Look.Muted, and below, their chip and status pill
        // take the grey tone.
        var ink = high ? selected ? SystemColors.HighlightText : SystemColors.WindowText : item.Muted ? Look.Muted : Look.Navy;
        var secondary = high ? ink : Look.Slate;
        var half = r.Height / 2;
        var diameter = (int)(38 * u);
        var chip = new Rectangle(r.X + initials, r.Y + (r.Height - diameter) / 2, diameter, diameter);
        // The pair's first colour fills the circle and the second colours the initials drawn
        // inside it.
        var (fill2, ring) = high ? (SystemColors.Window, SystemColors.WindowText)
            : item.Muted ? Tones.Of(Tone.Grey) : Tones.Of(item.Tone);
        using (var circle = new SolidBrush(fill2))
        {
            g.FillEllipse(circle, chip);
        }
        using (var bold = new Font(Font, FontStyle.Bold))
        {
            TextRenderer.DrawText(g, item.Initials, bold, chip, ring, TextFormatFlags.NoPadding | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }

        var labelLeft = chip.Right + (int)(12 * u);
        // Patient and line text end 12·U before the direction column and are cut with an ellipsis
        // when longer.
        var labelWidth = line - (int)(12 * u) - labelLeft;
        using (var bold = new Font(Font.FontFamily, Font.Size * 1.05f, FontStyle.Bold))
        {
            // The name is bottom-aligned in the top half, and item.Line starts 2·U below the
            // middle, so the two lines meet at the card's centre.
            TextRenderer.DrawText(g, item.Patient, bold, new Rectangle(labelLeft, r.Y, labelWidth, half), ink, TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.Bottom);
        }
        using (var small = new Font(Font.FontFamily, Font.Size * .92f))
        {
            TextRenderer.DrawText(g, item.Line, small, new Rectangle(labelLeft, r.Y + half + (int)(2 * u), labelWidth, half), secondary, TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
        }

        // The icon depends only on item.Out, and so does the direction colour below, apart from
        // high contrast and muted rows.
        var glyph = item.Out ? "\uE724" : "\uE896";
        var accent = high ? ink : item.Muted ? Look.Muted : item.Out ? Color.FromArgb(91, 33, 182) : Look.AccentInk;
        using (var f = Look.Icons(Font.Size * 1.1f))
        {
            TextRenderer.DrawText(g, glyph, f, new Rectangle(line, r.Y, (int)(20 * u), half), accent, TextFormatFlags.NoPadding | TextFormatFlags.Bottom);
        }
        // Direction text starts 24·U past the column's left, clear of the 20·U icon, while
        // item.Other below starts at the column's left, under the icon.
        var textLeft = line + (int)(24 * u);
        var textWidth = direction - (int)(12 * u) - textLeft;
        using (var bold = new Font(Font, FontStyle.Bold))
        {
            TextRenderer.DrawText(g, item.Direction, bold, new Rectangle(textLeft, r.Y, textWidth, half), item.Muted ? ink : accent, TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.Bottom);
        }
        using (var small = new Font(Font.FontFamily, Font.Size * .92f))
        {
            TextRenderer.DrawText(g, item.Other, small, new Rectangle(line, r.Y + half + (int)(2 * u), direction - (int)(12 * u) - line, half), secondary, TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
        }

        if (item.Status.Length > 0)
        {
            using var f = new Font(Font.FontFamily, Font.Size * .9f);
            // The pill fills the space between the direction column and the action button, less
            // 16·U, and Fit shortens its text to that width.
            var pillWidth = actionLeft - direction - (int)(16 * u);
            var text = Fit(g, item.Status, f, pillWidth);
            Tones.Pill(g, text, f, item.Muted ? Tone.Grey : item.Tone, direction, r.Y + half, u, false);
        }

        // This is the same rectangle the mouse handlers test, so the drawn button and its
        // clickable area agree.
        var action = ActionArea(g, e.Bounds, item);
        if (!action.IsEmpty)
        {
            // inside is true only when the pointer is over this row's button; it darkens a primary
            // button and tints a secondary one.
            var inside = hot && hoverPart == "action";
            (Color fill, Color ring, Color ink2) btn;
            if (high)
            {
                btn = (SystemColors.ButtonFace, SystemColors.WindowText, SystemColors.ControlText);
            }
            else if (item.ActionPrimary)
            {
                var solid = inside ? Look.AccentInk : Look.Accent;
                btn = (solid, solid, Color.White);
            }
            else
            {
                btn = (inside ? Look.AccentTint : Color.White, inside ? Look.Accent : Look.Line, Look.Navy);
            }
            using (var path = Look.Rounded(action, (int)(8 * u)))
            {
                using var fill = new SolidBrush(btn.fill);
                g.FillPath(fill, path);
                using var rule = new Pen(btn.ring);
                g.DrawPath(rule, path);
            }
            using var af = new Font(Font, item.ActionPrimary ? FontStyle.Bold : FontStyle.Regular);
            TextRenderer.DrawText(g, item.Action, af, action, btn.ink2, TextFormatFlags.NoPadding | TextFormatFlags.HidePrefix | TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }

        var slot = More(e.Bounds);
        // The more control gets a tinted square only while hovered, never in high contrast; its
        // icon is drawn either way.
        if (hot && hoverPart == "more" && !high)
        {
            using var box = Look.Rounded(slot, (int)(6 * u));
            using var hover = new SolidBrush(Look.AccentTint);
            g.FillPath(hover, box);
        }
        using (var f = Look.Icons(Font.Size * 1.05f))
        {
            TextRenderer.DrawText(g, "\uE712", f, slot, secondary, TextFormatFlags.NoPadding | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }

        // The focus rectangle is drawn 3·U inside the card, and only when the system asks for
        // keyboard cues.
        if ((e.State & DrawItemState.Focus) != 0 && ShowFocusCues)
        {
            ControlPaint.DrawFocusRectangle(g, Rectangle.Inflate(r, -(int)(3 * u), -(int)(3 * u)));
        }
    }

    /// <summary>Ellipsises at whole characters.</summary>
    private static string Fit(Graphics g, string text, Font f, int width)
    {
        // Returns the whole text when it fits with 18 pixels to spare.
        if (TextRenderer.MeasureText(g, text, f, Size.Empty, TextFormatFlags.NoPadding).Width + 18 <= width)
        {
            return text;
        }
        // Otherwise drops one character at a time from the end, trims trailing spaces, adds an
        // ellipsis and returns the first result that fits. A 20-character status tries 19, then
        // 18, and so on down to 4 characters; if even that is too wide, the whole text is
        // returned.
        for (var i = text.Length - 1; i > 3; i--)
        {
            var shorter = text[..i].TrimEnd() + "…";
            if (TextRenderer.MeasureText(g, shorter, f, Size.Empty, TextFormatFlags.NoPadding).Width + 18 <= width)
            {
                return shorter;
            }
        }
        return text;
    }

    #region Interaction

    /// <summary>
    /// -1 whenever the pointer is off every row.
    /// </summary>
    private int hoverIndex = -1;

    /// <summary>Which part of the hovered row the pointer is on: the action, the more control, or
    /// the row itself. Noting this keeps hover from repainting every row when the pointer moves.</summary>
    private string? hoverPart;

    protected override void OnMouseMove(MouseEventArgs e)
    {
        var before = hoverIndex;
        hoverIndex = IndexFromPoint(e.Location);
        // Unless the point lies inside the row's own bounds, hoverIndex is set back to -1.
        if (hoverIndex >= 0 && !GetItemRectangle(hoverIndex).Contains(e.Location))
        {
            hoverIndex = -1;
        }
        // The more control is tested before the action; any other point on a row counts as the row
        // itself.
        var part = hoverIndex < 0 ? null : More(GetItemRectangle(hoverIndex)).Contains(e.Location) ? "more"
            : ActionArea(hoverIndex).Contains(e.Location) ? "action" : "row";
        // Only a change of row or part repaints or changes the cursor, so moving within one part
        // costs nothing; when it does repaint, Invalidate redraws the whole list.
        if (hoverIndex != before || part != hoverPart)
        {
            hoverPart = part;
            Cursor = part is "more" or "action" ? Cursors.Hand : Cursors.Default;
            Invalidate();
        }
        base.OnMouseMove(e);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        // Clears the hover so no card stays tinted after the pointer leaves.
        hoverIndex = -1;
        hoverPart = null;
        Invalidate();
        base.OnMouseLeave(e);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        var i = IndexFromPoint(e.Location);
        if (i >= 0 && GetItemRectangle(i).Contains(e.Location) && Items[i] is TransferItem item)
        {
            // Selecting first means SelectedRow already names this transfer when a handler runs.
            SelectedIndex = i;
            // A right-click anywhere on the row opens the menu at the pointer, before the more
            // control or the action is checked.
            if (e.Button == MouseButtons.Right)
            {
                MoreClicked?.Invoke(item, e.Location);
                return;
            }
            if (More(GetItemRectangle(i)).Contains(e.Location))
            {
                var button = More(GetItemRectangle(i));
                // Anchoring at the control's lower-left corner puts a menu opened there just below
                // it. The second press of a double-click does not open it again.
                if (e.Clicks == 1)
                {
                    MoreClicked?.Invoke(item, new Point(button.Left, button.Bottom));
                }
                return;
            }
            if (ActionArea(i).Contains(e.Location))
            {
                // The second press of a double-click does not run the action again.
                if (e.Clicks == 1)
                {
                    ActionClicked?.Invoke(item);
                }
                return;
            }
        }
        // Clicks handled above return before this line, so the MouseDown event is not raised for
        // them.
        base.OnMouseDown(e);
    }

    protected override void OnMouseDoubleClick(MouseEventArgs e)
    {
        var i = IndexFromPoint(e.Location);
        // Double-clicks on the action or the more control are left out, because their first click
        // already acted.
        if (i >= 0 && GetItemRectangle(i).Contains(e.Location) && Items[i] is TransferItem item
            && !More(GetItemRectangle(i)).Contains(e.Location) && !ActionArea(i).Contains(e.Location))
        {
            Open(item);
        }
        base.OnMouseDoubleClick(e);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        var item = SelectedRow;
        if (item is not null)
        {
            if (e.KeyCode == Keys.Enter)
            {
                Open(item);
                e.Handled = true;
                return;
            }
            // && binds tighter than ||, so this matches the Apps key, or F10 with Shift held.
            if (e.KeyCode == Keys.Apps || e.KeyCode == Keys.F10 && e.Shift)
            {
                // A menu opened from the keyboard is anchored at the selected row's more control,
                // as a click on that control would be.
                var selected = More(GetItemRectangle(SelectedIndex));
                MoreClicked?.Invoke(item, new Point(selected.Left, selected.Bottom));
                e.Handled = true;
                return;
            }
        }
        base.OnKeyDown(e);
    }

    /// <summary>Opens a transfer, from Enter or a double-click.</summary>
    private void Open(TransferItem item)
    {
        // With a RowOpened handler attached, opening never raises ActionClicked; without one, a
        // row with an action runs it and a row without one does nothing.
        if (RowOpened is not null)
        {
            RowOpened(item);
        }
        else if (item.Action.Length > 0)
        {
            ActionClicked?.Invoke(item);
        }
    }

    /// <summary>
    /// Marking Enter as an input key makes it reach OnKeyDown.
    /// </summary>
    protected override bool IsInputKey(Keys keyData) => keyData == Keys.Enter || base.IsInputKey(keyData);

    protected override void OnSelectedIndexChanged(EventArgs e)
    {
        // Repaints so the card that lost the selection drops its accent border as the new one
        // gains it.
        Invalidate();
        base.OnSelectedIndexChanged(e);
    }

    #endregion
}
