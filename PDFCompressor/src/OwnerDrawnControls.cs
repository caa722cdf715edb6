/*
 * Three owner-drawn Windows Forms controls share one scaling rule: each size is multiplied by the
 * font size divided by 9.5pt, so a 9.5pt font draws at the base pixel sizes and a larger font
 * enlarges everything together. ModeBar paints a round badge, the bold mode text and an optional
 * step after a separator, and copies its texts into the accessible name and description. CardList
 * is an owner-drawn ListBox of CardItem objects. The same rectangle helpers serve both its
 * painting and its mouse hit-tests, and clicks, double-clicks and keys on a card become
 * ActionClicked or MoreClicked events. ToggleCard is a CheckBox that paints its own card and,
 * while disabled, shows a reason text in place of its line. In high contrast all three controls
 * draw with system colours instead of their own palette.
 */
using System.ComponentModel;
using System.Drawing.Drawing2D;
using ZensaVik.Platform.Windows;

namespace PDFCompressor;

/// <summary>The screen's subtitle and the active mode of work. Painted, because no control drew it.</summary>
internal sealed class ModeBar : Control
{
    /// <summary>The screen's step shown beside its title, for example "Step 1 of 4".</summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public string Step
    {
        get => step;
        // A null step is stored as an empty string, which OnPaint treats as no step. The same text
        // becomes the accessible description, so a screen reader hears the step the bar shows.
        set { step = value ?? ""; AccessibleDescription = step; Invalidate(); }
    }

    /// <summary>The Segoe Fluent Icons character passed in by the screen that uses the bar.</summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public string Glyph
    {
        get => glyph;
        // Null is stored as an empty string so painting never receives a null glyph, and the
        // repaint shows the new icon at once.
        set { glyph = value ?? ""; Invalidate(); }
    }
    private string step = "";
    private string glyph = "";

    public ModeBar(string mode = "", string glyph = "")
    {
        // UserPaint with AllPaintingInWmPaint routes all drawing through OnPaint with double
        // buffering. ResizeRedraw repaints on every resize, because the ellipsis and step position
        // depend on Width.
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        // Setting Text runs OnTextChanged, which copies the mode into AccessibleName.
        Text = mode;
        Glyph = glyph;
        // 9.5pt is the base size: OnPaint divides Font.Size by 9.5 to get its scale, so a larger
        // font set here enlarges the badge and both text runs.
        Font = new Font("Segoe UI", 9.5f);
        Height = 28;
        // No control draws the current mode, so the bar announces it as static info.
        AccessibleRole = AccessibleRole.StaticText;
    }

    /// <summary>
    /// Every change of the mode text keeps the accessible name equal to the painted text and
    /// triggers a repaint.
    /// </summary>
    protected override void OnTextChanged(EventArgs e) { base.OnTextChanged(e); AccessibleName = Text; Invalidate(); }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        bool hc = SystemInformation.HighContrast;

        // The bar fills itself with its parent's background colour, or white when it has no
        // parent, so it blends with the surface it sits on.
        g.Clear(Parent?.BackColor ?? Color.White);

        // The round badge: tinted on light, the system window on high contrast.
        float s = Font.Size / 9.5f;
        // The badge is 24 pixels at scale 1 but never taller than the bar minus 2. At the default
        // 28-pixel height, min(26, 24) gives 24, so the circle starts at y = 2.
        int size = Math.Min(Height - 2, (int)(24 * s));
        Rectangle circle = new(0, (Height - size) / 2, size, size);
        using (var wash = new SolidBrush(hc ? SystemColors.Window : Look.AccentTint))
            g.FillEllipse(wash, circle);
        using (var icons = Look.Icons(9.5f * s))
            TextRenderer.DrawText(g, Glyph, icons, circle, hc ? SystemColors.WindowText : Look.Accent, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);

        // The mode in dark blue beside it, and the step after that in slate.
        float modeSize = 10.5f * s, stepSize = 10f * s;
        using var mode = new Font(Font.FontFamily, modeSize, FontStyle.Bold);
        using var next = new Font(Font.FontFamily, stepSize);
        // The text column starts 8 scaled pixels right of the badge and runs to the bar's right
        // edge.
        int x = circle.Right + (int)(8 * s);
        Rectangle b = new(x, 0, Width - x, Height);
        TextRenderer.DrawText(g, Text, mode, b, hc ? SystemColors.WindowText : Look.AccentInk, TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine);

        // With no step, drawing ends after the mode text and no separator is drawn.
        if (step.Length == 0) return;
        // The step starts where the bold mode text ends, measured with the same font and
        // single-line flag it was drawn with. With a long mode, x can pass Width.
        x += TextRenderer.MeasureText(g, Text, mode, Size.Empty, TextFormatFlags.Left | TextFormatFlags.SingleLine).Width;
        // Math.Max keeps the width at zero rather than negative when the mode text already fills
        // the bar.
        b = new Rectangle(x, 0, Math.Max(0, Width - x), Height);
        TextRenderer.DrawText(g, "  ·  " + step, next, b, hc ? SystemColors.WindowText : Look.Slate, TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
    }
}

/// <summary>One card of a <see cref="CardList"/>: its title, line, status chip and action.</summary>
internal class CardItem
{
    /// <summary>
    /// The fields are public and set directly. The list reads them when it paints, hit-tests and
    /// reports a card, so a change shows only once that row is repainted.
    /// </summary>
    public string Title = "";
    public string Line = "";
    public string Status = "";
    public string Action = "";
    /// <summary>
    /// Tone picks the colours of the initials and of the status chip. Muted overrides both with
    /// Tone.Grey and also dims the title.
    /// </summary>
    public Tone Tone;
    /// <summary>
    /// ActionPrimary draws the action as a filled, bold button instead of an outlined regular one.
    /// It also widens the button, because the label is then measured in bold.
    /// </summary>
    public bool ActionPrimary;
    public bool Muted;
    public object? Tag;

    /// <summary>The first letters of the title's first and last words, or "?" when it has none.</summary>
    public string Initials
    {
        get
        {
            // Only words whose first character is a letter count. For the title "Scan 12 final"
            // the kept words are "Scan" and "final", giving "SF"; a lone word such as "invoice"
            // gives "I".
            List<string> words = Title.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .Where(w => char.IsLetter(w[0])).ToList();
            // A title that is empty, all spaces, or made only of words starting with digits or
            // symbols yields "?".
            if (words.Count == 0) return "?";
            if (words.Count == 1) return words[0].Substring(0, 1).ToUpperInvariant();
            // The first characters of the first and last kept words are upper-cased with the
            // invariant culture, so the result does not depend on the user's locale.
            return (words[0][0].ToString() + words[^1][0]).ToUpperInvariant();
        }
    }

    /// <summary>The card's text as the list reports it: title, status, line and next step.</summary>
    public override string ToString()
        => string.Join(", ", new[] { Title, Status, Line, Action.Length > 0 ? "next step " + Action.Replace("&", "") : "" }
            .Where(s => s.Length > 0));
}

/// <summary>
/// A native list whose rows are cards a screen owner can click: an item of the screen
/// reads as one of them with its initials, a title, a status chip, an action button and its
/// own context menu. The list keeps keyboard focus, arrow keys and Home/End; Enter over a
/// card with an action fires the same action a click on its button does. The mouse adds the
/// "..." context-menu button, and a double-click not over a button runs the card's action.
/// </summary>
internal sealed class CardList : ListBox
{
    /// <summary>
    /// Raised with the card whose action button was clicked, whose other area was double-clicked,
    /// or which was selected when Enter was pressed. A card with an empty Action never raises it.
    /// </summary>
    public event Action<CardItem>? ActionClicked;
    /// <summary>
    /// Raised with the card and a point in the list's client coordinates where a menu should open.
    /// The point is the mouse position for a right-click, or the lower-left corner of the "..."
    /// button for a left click on it, the Apps key or Shift+F10.
    /// </summary>
    public event Action<CardItem, Point>? MoreClicked;

    public CardList()
    {
        // OwnerDrawFixed gives every row the height ItemHeight and sends all row painting through
        // OnDrawItem.
        DrawMode = DrawMode.OwnerDrawFixed;
        // With IntegralHeight off, the list keeps the size the layout gives it instead of
        // shrinking to a whole number of rows.
        IntegralHeight = false;
        BorderStyle = BorderStyle.None;
        // 64 is only the starting row height; OnFontChanged replaces it whenever the font changes.
        ItemHeight = 64;
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
    }

    // The row height tracks the font, so the cards scale with the rest of the interface.
    protected override void OnFontChanged(EventArgs e)
    {
        base.OnFontChanged(e);
        // A font height of 17 pixels gives (int)(17 × 3.7) = 62 pixels per row.
        ItemHeight = (int)(Font.Height * 3.7);
    }

    /// <summary>The selected card, or null when none is selected.</summary>
    public CardItem? SelectedCard => SelectedItem as CardItem;

    /// <summary>
    /// The index of the row under the mouse, or -1. Together with hoverPart ("more", "action",
    /// "card" or null) it decides the hover fill, the lit "..." area and the pressed look of the
    /// action button.
    /// </summary>
    private int hoverIndex = -1;
    private string? hoverPart;

    /// <summary>The card's typography scale from the font size: 1.0 at 9.5pt.</summary>
    private float U => Font.Size / 9.5f;

    /// <summary>The card's rectangle: the row inset top and bottom so cards show a gap.</summary>
    private Rectangle Card(Rectangle b)
        => new(b.X + 1, b.Y + (int)(4 * U), b.Width - 3, b.Height - (int)(8 * U));

    /// <summary>The card's "..." context-menu button: floated at the card's right edge,
    /// outside the text column, vertically centered.</summary>
    private Rectangle More(Rectangle b)
    {
        // Both this method and ActionArea build on Card, so changing the card inset moves the
        // buttons and their hit areas along with it.
        Rectangle card = Card(b);
        int size = (int)(30 * U);
        // At scale 1 in a 64-pixel row the card is 56 pixels tall, so the 30-pixel button sits 13
        // pixels below the card's top and 8 pixels in from its right edge.
        return new Rectangle(card.Right - size - (int)(8 * U), card.Y + (card.Height - size) / 2, size, size);
    }

    /// <summary>The card's action button, labelled with <see cref="CardItem.Action"/>: a filled blue
    /// button when <see cref="CardItem.ActionPrimary"/>, otherwise a quiet outlined button.</summary>
    private Rectangle ActionArea(Graphics g, Rectangle b, CardItem item)
    {
        // An empty rectangle means there is no button: nothing is drawn, and Contains is false for
        // every point, so no hover, click or double-click exclusion applies.
        if (item.Action.Length == 0) return Rectangle.Empty;
        Rectangle more = More(b);
        // The label is measured in the same style it is drawn in, bold for a primary action, so
        // the hit area matches the painted button.
        using var ui = new Font(Font, item.ActionPrimary ? FontStyle.Bold : FontStyle.Regular);
        // HidePrefix measures the label without the ampersand, just as it is drawn. The button is
        // the text width plus 24 scaled pixels, so a 60-pixel label gives an 84-pixel button.
        int width = TextRenderer.MeasureText(g, item.Action, ui, Size.Empty,
            TextFormatFlags.HidePrefix).Width + (int)(24 * U);
        int height = (int)(32 * U);
        Rectangle card = Card(b);
        // The button sits 6 scaled pixels left of the "..." button, is 32 scaled pixels tall and
        // is centred vertically on the card.
        return new Rectangle(more.Left - (int)(6 * U) - width, card.Y + (card.Height - height) / 2, width, height);
    }

    /// <summary>The card's action button rectangle at index, by the current font measure.</summary>
    private Rectangle ActionArea(int index)
    {
        // An out-of-range index, or an item that is not a CardItem, gets an empty rectangle that
        // no point can hit.
        if (index < 0 || index >= Items.Count || Items[index] is not CardItem item) return Rectangle.Empty;
        using Graphics g = CreateGraphics();
        // A Graphics from the control itself is used for measuring, so hit-tests made outside
        // painting get the same widths OnDrawItem gets.
        return ActionArea(g, GetItemRectangle(index), item);
    }

    protected override void OnDrawItem(DrawItemEventArgs e)
    {
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        bool hc = SystemInformation.HighContrast;

        // The whole row, including the gaps above and below the card, is cleared first, so a row
        // that returns early below is still left blank.
        using (var bg = new SolidBrush(BackColor)) g.FillRectangle(bg, e.Bounds);
        // Any index outside Items, and any item that is not a CardItem, leaves the row blank.
        if (e.Index < 0 || e.Index >= Items.Count || Items[e.Index] is not CardItem item) return;

        float s = U;
        bool selected = (e.State & DrawItemState.Selected) != 0;
        // Only the row under the mouse is drawn hot; OnMouseMove sets hoverIndex and OnMouseLeave
        // clears it.
        bool hot = e.Index == hoverIndex;
        Rectangle card = Card(e.Bounds);

        // The card: white with a border, or the palette's surface on hover, or the light
        // blue tint when selected (it still shows the keyboard focus rectangle).
        using (GraphicsPath shape = Look.Rounded(card, (int)(10 * s)))
        using (var fill = new SolidBrush(hc ? (selected ? SystemColors.Highlight : SystemColors.Window) : (selected ? Color.FromArgb(247, 250, 255) : hot ? Look.Soft : Color.White)))
        using (var border = new Pen(hc ? SystemColors.WindowText : (selected ? Look.Accent : Color.FromArgb(225, 231, 238)), selected ? 1.5f : 1))
        {
            g.FillPath(fill, shape);
            g.DrawPath(border, shape);
        }

        // A muted card writes its title in the muted ink. In high contrast a selected card uses
        // the system highlight text colour instead.
        Color ink = hc ? (selected ? SystemColors.HighlightText : SystemColors.WindowText) : (item.Muted ? Look.Muted : Look.Navy);
        Color soft = hc ? ink : Look.Slate;

        // The initials in its tone's dark ink on the tone's pale wash: the tone reads at a glance.
        int iconSize = (int)(38 * s);
        Rectangle icon = new(card.X + (int)(12 * s), card.Y + (card.Height - iconSize) / 2, iconSize, iconSize);
        // A muted card uses the grey tone pair whatever its Tone, and its chip below does the
        // same, so the whole card reads as inactive.
        var (wash, glyphInk) = hc ? (SystemColors.Window, SystemColors.WindowText) : (item.Muted ? Tones.Of(Tone.Grey) : Tones.Of(item.Tone));
        using (var brush = new SolidBrush(wash)) g.FillEllipse(brush, icon);
        using (var glyph = new Font(Font, FontStyle.Bold))
            TextRenderer.DrawText(g, item.Initials, glyph, icon, glyphInk,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);

        // The floated "..." mark: shown on every card, lit by the hover.
        Rectangle more = More(e.Bounds);
        // The "..." area gets its tinted wash only while the mouse is over it. In high contrast
        // the wash is skipped and only the glyph is drawn.
        if (hot && hoverPart == "more" && !hc)
        {
            using GraphicsPath mark = Look.Rounded(more, (int)(6 * s));
            using var wash2 = new SolidBrush(Look.AccentTint);
            g.FillPath(wash2, mark);
        }
        using (var icons = Look.Icons(Font.Size * 1.05f))
            TextRenderer.DrawText(g, "\uE712", icons, more, soft,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);

        // The action button: filled for the primary action, an outlined secondary button
        // otherwise. Enter over the card fires it.
        Rectangle action = ActionArea(g, e.Bounds, item);
        // Without an action button, the text column runs up to 6 scaled pixels left of the "..."
        // button.
        int right = more.Left - (int)(6 * s);
        if (!action.IsEmpty)
        {
            // Pressed here means the mouse is over the button: it darkens a primary button and
            // tints an outlined one.
            bool pressed = hot && hoverPart == "action";
            var (buttonFill, buttonBorder, buttonInk) = hc
                ? (SystemColors.ButtonFace, SystemColors.WindowText, SystemColors.ControlText)
                : item.ActionPrimary ? (pressed ? Look.AccentInk : Look.Accent, pressed ? Look.AccentInk : Look.Accent, Color.White)
                : (pressed ? Look.AccentTint : Color.White, pressed ? Look.Accent : Look.Line, Look.Navy);
            using (GraphicsPath shape = Look.Rounded(action, (int)(8 * s)))
            using (var fill = new SolidBrush(buttonFill))
            using (var border = new Pen(buttonBorder))
            {
                g.FillPath(fill, shape); g.DrawPath(border, shape);
            }
            using Font ui = new(Font, item.ActionPrimary ? FontStyle.Bold : FontStyle.Regular);
            // HidePrefix draws the label without its ampersand, matching the measurement in
            // ActionArea; ToString strips the ampersand from the spoken text as well.
            TextRenderer.DrawText(g, item.Action, ui, action, buttonInk,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding | TextFormatFlags.HidePrefix);
            // When a button is shown, the chip and the text must end 10 scaled pixels before it.
            right = action.Left - (int)(10 * s);
        }

        // The status chip in its own tone, then the title and the line beside the mark.
        int pillWidth = 0;
        if (item.Status.Length > 0)
        {
            using Font chip = new(Font.FontFamily, Font.Size * 0.9f);
            // The chip is placed against the right limit, and its returned width is taken off the
            // text column so the title and line stop short of it.
            pillWidth = Tones.Pill(g, item.Status, chip, item.Muted ? Tone.Grey : item.Tone, right, card.Y + card.Height / 2, s, true);
        }
        int x = icon.Right + (int)(12 * s);
        // At scale 1 in a row starting at x = 0, the card starts at 1 and the icon at 13, so the
        // text starts at 13 + 38 + 12 = 63. With a right limit of 300 and an 80-pixel chip, the
        // text gets 300 − 80 − 12 − 63 = 145 pixels.
        int width = right - pillWidth - (int)(12 * s) - x;
        // The title sits at the bottom of the upper half and the line at the top of the lower
        // half, 2 scaled pixels down, so the two lines hug the card's middle.
        int half = card.Height / 2;
        using (Font title = new(Font.FontFamily, Font.Size * 1.05f, FontStyle.Bold))
            TextRenderer.DrawText(g, item.Title, title, new Rectangle(x, card.Y, width, half), ink,
                TextFormatFlags.Left | TextFormatFlags.Bottom | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
        using (Font line = new(Font.FontFamily, Font.Size * 0.92f))
            TextRenderer.DrawText(g, item.Line, line, new Rectangle(x, card.Y + half + (int)(2 * s), width, half), soft,
                TextFormatFlags.Left | TextFormatFlags.Top | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);

        // The focus rectangle is drawn 3 scaled pixels inside the card, and only when Windows is
        // showing focus cues.
        if ((e.State & DrawItemState.Focus) != 0 && ShowFocusCues)
            ControlPaint.DrawFocusRectangle(g, Rectangle.Inflate(card, -(int)(3 * s), -(int)(3 * s)));
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        int index = IndexFromPoint(e.Location);
        // IndexFromPoint alone is not relied on: a point outside the returned row's own rectangle
        // counts as no row.
        if (index >= 0 && !GetItemRectangle(index).Contains(e.Location)) index = -1;
        // The "..." button is tested before the action button, and any other point on the card
        // counts as "card".
        string? part = index < 0 ? null
            : More(GetItemRectangle(index)).Contains(e.Location) ? "more"
            : ActionArea(index).Contains(e.Location) ? "action" : "card";
        // The list repaints only when the row or the part changes, so motion within one part does
        // not redraw the list on every move.
        if (index != hoverIndex || part != hoverPart)
        {
            hoverIndex = index; hoverPart = part;
            // The hand cursor marks only the two buttons; the rest of the card keeps the default
            // arrow.
            Cursor = part is "more" or "action" ? Cursors.Hand : Cursors.Default;
            Invalidate();
        }
        base.OnMouseMove(e);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        // Clearing the hover state lets the card, the "..." wash and the button drop their hover
        // look once the mouse leaves the list.
        hoverIndex = -1; hoverPart = null;
        Invalidate();
        base.OnMouseLeave(e);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        int index = IndexFromPoint(e.Location);
        // Assigning SelectedIndex inside the condition selects the card under the mouse before any
        // event is raised, so handlers can read SelectedCard. Because index is already at least 0
        // here, the comparison is always true.
        if (index >= 0 && GetItemRectangle(index).Contains(e.Location)
            && Items[index] is CardItem item && (SelectedIndex = index) >= 0)
        {
            // A right-click anywhere on the card opens its menu at the mouse position, and
            // base.OnMouseDown is skipped.
            if (e.Button == MouseButtons.Right)
            {
                MoreClicked?.Invoke(item, e.Location);
                return;
            }
            if (More(GetItemRectangle(index)).Contains(e.Location))
            {
                Rectangle more = More(GetItemRectangle(index));
                // The menu point is the button's lower-left corner, the same point the keyboard
                // path uses, so the menu opens in one place however it is requested. The second
                // press of a double-click does not open it again.
                if (e.Clicks == 1) MoreClicked?.Invoke(item, new Point(more.Left, more.Bottom));
                return;
            }
            if (ActionArea(index).Contains(e.Location))
            {
                // Returning here skips base.OnMouseDown for button clicks. Other left clicks on
                // the card fall through to the list's normal selection handling. The second press
                // of a double-click does not run the action again.
                if (e.Clicks == 1) ActionClicked?.Invoke(item);
                return;
            }
        }
        base.OnMouseDown(e);
    }

    protected override void OnMouseDoubleClick(MouseEventArgs e)
    {
        int index = IndexFromPoint(e.Location);
        // Double-clicks on either button are excluded, because the clicks on those buttons were
        // already handled in OnMouseDown. A card with no action ignores double-clicks.
        if (index >= 0 && GetItemRectangle(index).Contains(e.Location)
            && Items[index] is CardItem item
            && !More(GetItemRectangle(index)).Contains(e.Location)
            && !ActionArea(index).Contains(e.Location)
            && item.Action.Length > 0)
        {
            ActionClicked?.Invoke(item);
        }
        // The base call still runs, so MouseDoubleClick and DoubleClick reach other handlers
        // whether or not the action ran.
        base.OnMouseDoubleClick(e);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        // Keys act only on a selected card; with no selection every key goes to the base list.
        if (SelectedCard is { } item)
        {
            // KeyCode ignores modifiers, so Enter with Shift or Ctrl held also runs the action. On
            // a card with no action, Enter falls through to the base list.
            if (e.KeyCode == Keys.Enter && item.Action.Length > 0)
            {
                ActionClicked?.Invoke(item); e.Handled = true; return;
            }
            // The Apps key and Shift+F10 are the standard keyboard ways to open a context menu,
            // and they anchor it where a click on "..." would.
            if (e.KeyCode == Keys.Apps || (e.KeyCode == Keys.F10 && e.Shift))
            {
                Rectangle more = More(GetItemRectangle(SelectedIndex));
                MoreClicked?.Invoke(item, new Point(more.Left, more.Bottom)); e.Handled = true; return;
            }
        }
        // Arrows, Home, End and all other keys keep the ListBox's own behaviour.
        base.OnKeyDown(e);
    }

    // Enter must reach OnKeyDown as a row's action key, not be eaten by the form's accept button.
    protected override bool IsInputKey(Keys keyData) => keyData == Keys.Enter || base.IsInputKey(keyData);

    protected override void OnSelectedIndexChanged(EventArgs e)
    {
        // The whole list repaints, so both the previously selected card and the newly selected one
        // redraw with their matching fill and border.
        Invalidate();
        base.OnSelectedIndexChanged(e);
    }
}

/// <summary>
/// A clickable choice: a card with a glyph, a line and a box that lights in the app's blue
/// when the choice is on. The clickable face beside the native <see cref="CheckBox"/>; the
/// screen owner writes the glyph, the line and - when the feature itself is missing on the PC -
/// the reason the choice cannot turn on. Enabled and Checked stay the whole interface.
/// </summary>
internal class ToggleCard : CheckBox
{
    /// <summary>
    /// True while the mouse is inside the control; OnPaint uses it only to pick the fill and border
    /// colours.
    /// </summary>
    private bool hover;

    public ToggleCard()
    {
        // As in ModeBar, all drawing goes through OnPaint with double buffering, and every resize
        // repaints the card.
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        // With AutoSize off, the card keeps the size the layout gives it instead of sizing itself
        // to its text as a CheckBox would.
        AutoSize = false;
        // The hand cursor marks the whole card as clickable; OnEnabledChanged switches it to the
        // default arrow while the card is disabled.
        Cursor = Cursors.Hand;
    }

    /// <summary>The choice itself, for example what it does when it is on.</summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public string Line { get => line; set { line = value ?? ""; Describe(); } }
    /// <summary>
    /// This field shares its name with a colour local in OnPaint, which is why OnPaint reads it as
    /// this.line.
    /// </summary>
    private string line = "";

    /// <summary>Why this choice cannot turn on right now, shown instead of <see cref="Line"/>
    /// while the choice is disabled: what is missing, then how to get it, in one calm sentence.</summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public string OffLine { get => offLine; set { offLine = value ?? ""; Describe(); } }
    private string offLine = "";

    /// <summary>The Segoe Fluent Icons character that tells what the choice is.</summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public string Glyph { get; set; } = "";

    /// <summary>An optional small label beside the title, for example a photo's, a text PDF's or a document's type.</summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public string Badge { get; set; } = "";

    /// <summary>The current line is what a screen reader reports for the choice: its own line,
    /// unless it is disabled and there is a reason to give.</summary>
    private void Describe()
    {
        // While enabled, or when disabled with no reason given, the description is the line. Only
        // a disabled card with an OffLine reports that reason, which matches what OnPaint draws.
        AccessibleDescription = Enabled || offLine.Length == 0 ? line : offLine;
        Invalidate();
    }

    protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { hover = false; Invalidate(); base.OnMouseLeave(e); }
    /// <summary>
    /// Enabling or disabling the card changes both the cursor and which text is described and
    /// painted.
    /// </summary>
    protected override void OnEnabledChanged(EventArgs e) { base.OnEnabledChanged(e); Cursor = Enabled ? Cursors.Hand : Cursors.Default; Describe(); }
    /// <summary>
    /// A change of Checked redraws the box and the on panel.
    /// </summary>
    protected override void OnCheckedChanged(EventArgs e) { base.OnCheckedChanged(e); Invalidate(); }
    /// <summary>
    /// Gaining or losing focus redraws the thicker border and the focus rectangle.
    /// </summary>
    protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }
    protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Invalidate(); }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // The corners outside the rounded card take the parent's colour, or white when there is no
        // parent, so they blend in.
        g.Clear(Parent?.BackColor ?? Color.White);

        // Scaled with the app's font size, so on an enlarged-text display the card scales
        // with the rest of the window.
        float s = Font.Size / 9.5f;
        bool hc = SystemInformation.HighContrast;
        // A checked but disabled card is not drawn as on: it keeps the disabled fill and grey
        // border, though its check mark is still drawn below.
        bool on = Checked && Enabled;
        // The card is inset a pixel so its border is drawn whole at the right edge.
        Rectangle card = new(1, 1, Width - 3, Height - 3);

        // The outlined card: a light fill on hover, a light-blue panel when on.
        Color fill = hc ? SystemColors.Window : !Enabled ? Look.Soft : on ? Look.AccentTint : hover ? Look.Soft : Color.White;
        // The border turns blue when the card is on, or on hover while enabled, and its pen is
        // thicker when the card is on or focused.
        Color line = hc ? SystemColors.WindowText : on ? Look.Accent : hover && Enabled ? Look.Accent : Look.Line;
        using (GraphicsPath shape = Look.Rounded(card, (int)(8 * s)))
        using (var brush = new SolidBrush(fill))
        using (var border = new Pen(line, on || Focused ? 1.5f : 1))
        {
            g.FillPath(brush, shape);
            g.DrawPath(border, shape);
        }

        // The glyph on its round medallion at the card's left edge.
        int icon = Math.Min(Height - (int)(14 * s), (int)(34 * s));
        // The medallion is 34 scaled pixels but shrinks to keep 7 scaled pixels above and below
        // it; a 40-pixel card at scale 1 gets min(26, 34) = 26.
        Rectangle medallion = new((int)(10 * s), (Height - icon) / 2, icon, icon);
        using (var circle = new SolidBrush(hc ? SystemColors.Window : (!Enabled ? Color.FromArgb(234, 238, 243) : on ? Color.White : Look.AccentTint)))
            g.FillEllipse(circle, medallion);
        using (var icons = Look.Icons(Font.Size * 1.35f))
            TextRenderer.DrawText(g, Glyph, icons, medallion, hc ? SystemColors.WindowText : (Enabled ? Look.Accent : Look.Muted),
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);

        // The box: a check mark on the app's blue when on, an empty frame when off.
        int box = (int)(20 * s);
        // The 20-pixel box sits 12 scaled pixels from the right edge and is centred vertically.
        Rectangle square = new(Width - box - (int)(12 * s), (Height - box) / 2, box, box);
        using (GraphicsPath shape = Look.Rounded(square, (int)(4 * s)))
        using (var brush = new SolidBrush(hc ? SystemColors.Window : (on ? Look.Accent : Color.White)))
        using (var border = new Pen(hc ? SystemColors.WindowText : (on ? Look.Accent : Enabled ? Look.Slate : Look.Muted), 1.5f))
        {
            g.FillPath(brush, shape);
            g.DrawPath(border, shape);
        }
        // The mark follows Checked rather than the on state, so a disabled checked card still
        // shows it, in the muted colour.
        if (Checked)
            using (var mark = Look.Icons(box * 0.5f))
                TextRenderer.DrawText(g, "\uE73E", mark, square, hc ? SystemColors.WindowText : (Enabled ? Color.White : Look.Muted),
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);

        // The title bold and the line beneath it in the slate the app writes with.
        int x = medallion.Right + (int)(10 * s);
        // The text column lies between the medallion and the box, leaving 8 scaled pixels before
        // the box.
        int width = square.Left - x - (int)(8 * s);
        int half = Height / 2;
        Color ink = hc ? SystemColors.WindowText : (Enabled ? Look.Navy : Look.Muted);
        // Alt+letter visibility: a toggle's access key is the ampersand in its Text, so
        // the window's show-cues preference governs whether its letter is underlined.
        TextFormatFlags cueFlags = ShowKeyboardCues ? TextFormatFlags.Default : TextFormatFlags.HidePrefix;
        using (Font title = new(Font, FontStyle.Bold))
        {
            TextRenderer.DrawText(g, Text, title, new Rectangle(x, 0, width, half), ink,
                TextFormatFlags.Left | TextFormatFlags.Bottom | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding | cueFlags);
            if (Badge.Length > 0)
            {
                using Font chip = new(Font.FontFamily, Font.Size * 0.82f, FontStyle.Bold);
                // The title is measured with the same cue flags it is drawn with, so the badge
                // starts 8 scaled pixels after the title as it is actually shown, with or without
                // the access-key underline.
                var titleWidth = TextRenderer.MeasureText(g, Text, title, Size.Empty,
                    TextFormatFlags.NoPadding | cueFlags).Width;
                // The badge is teal while the card is enabled and grey while it is disabled.
                Tones.Pill(g, Badge, chip, Enabled ? Tone.Teal : Tone.Grey, x + titleWidth + (int)(8 * s), half - chip.Height / 2 - (int)(1 * s), s, false);
            }
        }
        // NoPrefix draws any ampersand in the line or reason literally, unlike the title, where it
        // marks the access key. The choice between line and OffLine follows the same rule as
        // Describe.
        using (Font text = new(Font.FontFamily, Font.Size * 0.92f))
            TextRenderer.DrawText(g, Enabled || offLine.Length == 0 ? this.line : offLine, text, new Rectangle(x, half + (int)(2 * s), width, half), hc ? SystemColors.WindowText : Look.Slate,
                TextFormatFlags.Left | TextFormatFlags.Top | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);

        // The focus rectangle is drawn 4 scaled pixels inside the card, only while focused and
        // only when Windows is showing focus cues.
        if (Focused && ShowFocusCues)
            ControlPaint.DrawFocusRectangle(g, Rectangle.Inflate(card, -(int)(4 * s), -(int)(4 * s)));
    }
}
