/*
 * Shows secure-link activity as an owner-drawn ListBox whose items are Row objects, each painted
 * as a rounded card with a source badge, the other party, the subject, a when line and a status
 * pill. RevokeBounds is the single measure of where a row's revoke word sits, and painting,
 * clicking and hovering all use it. Mouse and keyboard handling turn a click, Return, Space or the
 * menu into the Opened, GiveCode and Revoke events, which the parent handles. The hover state in
 * hoverRevoke and tipIndex is updated on mouse move and read back when a row is repainted or the
 * tooltip changes.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using ZensaVik.Core;

namespace PDFCompressor;

/// <summary>The list of secure links, sent or received, that the dashboard shows in its middle
/// column. Each link is hand-drawn as its own rounded card.
///
/// It stays a ListBox underneath for everything a list of this kind owes its user for free:
/// keyboard selection, the framework's own type-ahead and accessibility, and scrolling. Owner
/// drawing changes how a row looks, not what a list of rows is.</summary>
internal sealed class ActivityList : ListBox
{
    /// <summary>The vocabulary of the selected kind of practice, supplied by the parent.</summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public PracticeWords Words { get; set; } = PracticeWords.For(PracticeType.Health);

    public ActivityList()
    {
        // Fixed owner drawing makes every row ItemHeight tall and leaves all of a row's painting
        // to OnDrawItem.
        DrawMode = DrawMode.OwnerDrawFixed;
        // Without this, the control's height would snap to a whole number of rows.
        IntegralHeight = false;
        BorderStyle = BorderStyle.None;
        // This is the starting height, kept until the first font change recomputes it.
        ItemHeight = 66;
        Cursor = Cursors.Hand;
    }

    /// <summary>Item height is set in pixels, so it follows the font to keep room for the card's
    /// three lines and some air.</summary>
    protected override void OnFontChanged(EventArgs e)
    {
        base.OnFontChanged(e);
        // The height is 4.1 font lines, truncated: a 16 px font gives 65.6, so rows are 65 px
        // tall.
        ItemHeight = (int)(Font.Height * 4.1);
    }

    /// <summary>The framework turns Return away as dialog navigation, before the key ever
    /// reaches KeyDown: Return opens what is selected, the way a double click does.</summary>
    protected override bool IsInputKey(Keys keyData)
    {
        // Reporting Return as an input key lets it reach OnKeyDown, which opens the selection.
        return keyData == Keys.Return || base.IsInputKey(keyData);
    }

    /// <summary>The status word's colours: link states warn or agree, and Expired is stated
    /// in ash.</summary>
    private static (Color Ink, Color Tint) StatusColours(string status) => status switch
    {
        "downloaded" or "received" => (Look.Good, Look.GoodTint),
        "opened" => (Look.AccentInk, Look.AccentTint),
        "photo_id" or "revoked" or "email_not_sent" or "photo_id_name"
            or "photo_id_failed" => (Look.WarnInk, Look.WarnTint),
        "expired" => (Look.Slate, Color.FromArgb(234, 237, 241)),
        _ => (Look.Slate, Color.White),
    };

    /// <summary>One row's rounded card, inset from the row's bounds at the page's own scale.</summary>
    private static Rectangle CardOf(Rectangle bounds, float scale) =>
        new(bounds.X + 1, bounds.Y + (int)(2f * scale), bounds.Width - 3, bounds.Height - (int)(5f * scale));

    /// <summary>The page's link style at one size, underlined only under the pointer.</summary>
    private Font LinkFont(bool underline) => new(Font.FontFamily, Font.Size * 0.9f,
        underline ? FontStyle.Underline : FontStyle.Regular);

    /// <summary>Where a row's revoke link is painted, word included, or an empty rectangle when
    /// the offer is not on.</summary>
    private Rectangle RevokeBounds(Row row, Rectangle bounds)
    {
        // The offer is re-checked against the clock on every call, so the link drops out once its
        // terms lapse. An empty rectangle contains no point, so click and hover treat it as
        // absent.
        if (!ZensaVik.Core.RevokeLink.Offered(row.Item, DateTime.UtcNow)) return Rectangle.Empty;

        // The scale is relative to a 9 pt font: s is 1 at 9 pt and 1.5 at 13.5 pt.
        float s = Font.Size / 9f;
        Rectangle card = CardOf(bounds, s);
        using var link = LinkFont(false);
        // These are the same font and flags OnDrawItem draws the word with, so the hit area
        // matches the painted word.
        var size = TextRenderer.MeasureText("Revoke", link, Size.Empty, TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix);

        // The name row's own line, its height and its place, so the word sits on that line.
        int h = ((card.Height - (int)(8f * s)) / 3);
        // These h and y must stay equal to the ones OnDrawItem computes. With 66 px rows at s = 1,
        // the card is 61 tall, h = (61 − 8) / 3 = 17 and y = card.Y + 4.
        int y = card.Y + (int)(4f * s);
        return new Rectangle(card.Right - size.Width - (int)(8f * s), y + (h - size.Height) / 2, size.Width, size.Height);
    }

    /// <summary>
    /// This is the index-checked form used by click and hover. An out-of-range index, or an item
    /// that is not a Row, gives the empty rectangle.
    /// </summary>
    private Rectangle RevokeBounds(int index) =>
        index >= 0 && index < Items.Count && Items[index] is Row row
            ? RevokeBounds(row, GetItemRectangle(index))
            : Rectangle.Empty;

    protected override void OnDrawItem(DrawItemEventArgs e)
    {
        // Items that are not Row objects paint nothing at all, not even the background.
        if (e.Index < 0 || e.Index >= Items.Count || Items[e.Index] is not Row row) return;

        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        float s = Font.Size / 9f;
        // Owner drawing paints nothing for the row, so the whole row is cleared before the card is
        // drawn inside it.
        using (var back = new SolidBrush(BackColor)) g.FillRectangle(back, e.Bounds);

        bool selected = (e.State & DrawItemState.Selected) != 0;
        Rectangle card = CardOf(e.Bounds, s);
        // The corner radius is 7 px at 9 pt and grows with the font.
        using (var path = Look.Rounded(card, (int)(7 * s)))
        {
            using (var fill = new SolidBrush(selected ? Look.AccentTint : Color.White))
                g.FillPath(fill, path);
            using (var edge = new Pen(selected ? Look.Accent : Look.Line)) g.DrawPath(edge, path);
        }

        var item = row.Item;

        // The source glyph in its own badge: blue for a link sent out, green for one
        // another person sent in.
        int badge = (int)(28 * s);
        // The badge is a 28 px circle at s = 1, inset 8 px from the card's top-left corner.
        var icon = new Rectangle(card.X + (int)(8 * s), card.Y + (int)(8 * s), badge, badge);
        using (var back = new SolidBrush(item.IsSend ? Look.AccentTint : Look.GoodTint))
            g.FillEllipse(back, icon);
        // The glyph is drawn with the Look.Icons font, centred in the badge.
        using (var glyphs = Look.Icons(Font.Size * 0.95f))
            TextRenderer.DrawText(g, item.IsSend ? "\uE724" : "\uE898", glyphs, icon,
                item.IsSend ? Look.Accent : Look.Good,
                TextFormatFlags.NoPadding | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);

        // The text begins a small gap after the icon and ends that same gap before the card's right.
        int left = icon.Right + (int)(8 * s);
        // right is a width, not an x position. At s = 1 with card.X = 1, the icon spans 9 to 37
        // and left is 45, so the width runs from left to 8 px short of the card's edge.
        int right = card.Right - left - (int)(8 * s);

        // Three lines of equal height under a small top margin.
        int h = (card.Height - (int)(8 * s)) / 3;
        int y = card.Y + (int)(4 * s);

        // The revoke link, painted at the name line's right edge, ahead of the name so the
        // name's ellipsis lands where the word starts.
        Rectangle revoke = RevokeBounds(row, e.Bounds);
        if (!revoke.IsEmpty)
        {
            using var under = LinkFont(hoverRevoke == e.Index);
            var accent = SystemInformation.HighContrast ? SystemColors.HotTrack : Look.Accent;
            TextRenderer.DrawText(g, "Revoke", under, revoke, accent,
                TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix);
        }

        // When the revoke word is shown, the name's width stops 6 scaled pixels before the word,
        // so a long name ends in an ellipsis instead of overlapping it.
        int text = revoke.IsEmpty ? right : revoke.Left - left - (int)(6 * s);
        using var bold = new Font(Font, FontStyle.Bold);
        TextRenderer.DrawText(g, item.Recipient, bold, new Rectangle(left, y, text, h),
            Look.Ink, TextFormatFlags.NoPadding | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
        // A null subject falls back to a generic label that depends on the item's direction.
        TextRenderer.DrawText(g, item.SubjectText ?? (item.IsSend ? "Secure link" : "Request"), Font,
            new Rectangle(left, y + h, right, h), Look.Slate, TextFormatFlags.NoPadding | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);

        // The status as a tinted pill pushed to the right edge, the when beside it, the colour
        // never the word's only teacher.
        string label = ActivityStatuses.Label(item.Status);
        // The first value is the text ink, and it also colours the pill's edge.
        var (colours, background) = StatusColours(item.Status);
        using var pillFont = new Font(Font.FontFamily, Font.Size * 0.88f, FontStyle.Bold);
        // The pill's width is the label's width plus 12 scaled pixels of padding, so longer labels
        // give wider pills.
        int pillWidth = TextRenderer.MeasureText(g, label, pillFont).Width + (int)(12 * s);
        int pillHeight = pillFont.Height + (int)(4 * s);
        // The pill is right-aligned 8 px in from the card's edge and centred vertically on the
        // third line.
        var pill = new Rectangle(card.Right - pillWidth - (int)(8 * s),
            y + 2 * h + (h - pillHeight) / 2, pillWidth, pillHeight);
        using (var path = Look.Rounded(pill, pillHeight / 2))
        {
            using (var fill = new SolidBrush(background)) g.FillPath(fill, path);
            // An alpha of 60 gives the outline a faint form of the ink colour.
            using (var edge = new Pen(Color.FromArgb(60, colours))) g.DrawPath(edge, path);
        }
        TextRenderer.DrawText(g, label, pillFont, pill, colours,
            TextFormatFlags.NoPadding | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        using var tiny = new Font(Font.FontFamily, Font.Size * 0.9f);
        // The when text ends 4 scaled pixels before the pill and takes an ellipsis if it would run
        // into it.
        TextRenderer.DrawText(g, (item.IsSend ? "Sent " : "Asked ") + row.When, tiny,
            new Rectangle(left, y + 2 * h, pill.Left - left - (int)(4 * s), h), Look.Slate, TextFormatFlags.NoPadding | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
    }

    protected override void OnMouseClick(MouseEventArgs e)
    {
        base.OnMouseClick(e);
        // IndexFromPoint returns a negative value below the last row, so a click on empty space
        // does nothing.
        int index = IndexFromPoint(e.Location);
        if (index < 0 || Items[index] is not Row row) return;
        // Only a left click inside the revoke word revokes. Any other click on a row opens it.
        if (e.Button == MouseButtons.Left && RevokeBounds(index).Contains(e.Location))
            Revoke?.Invoke(row.Item);
        else Opened?.Invoke(row.Item);
    }

    /// <summary>Open: asked of the parent for the chosen link.</summary>
    public event Action<ActivityItem>? Opened;

    /// <summary>Give the code: offered on the terms of <see cref="ZensaVik.Core.GiveCode.Offered"/>;
    /// the place it leads is the parent's.</summary>
    public event Action<ActivityItem>? GiveCode;

    /// <summary>Revoke: asked of the parent's action; the menu and the revoke link both come here.</summary>
    public event Action<ActivityItem>? Revoke;

    /// <summary>The row under the pointer at a right click, selected as a left click would, with
    /// its acts in a menu.</summary>
    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        // Only the right button leads to the menu.
        if (e.Button != MouseButtons.Right) return;
        int index = IndexFromPoint(e.Location);
        if (index < 0 || Items[index] is not Row row) return;

        // The row is selected first, so the menu acts on the row the user sees highlighted.
        SelectedIndex = index;
        ShowMenu(row, e.Location);
    }

    /// <summary>The row's own acts as a menu, in Segoe at nine and a half point.</summary>
    private void ShowMenu(Row row, Point at)
    {
        // A new menu is built on every call, so its items reflect the offers as they stand at that
        // moment.
        var menu = new ContextMenuStrip { Font = new Font("Segoe UI", 9.5f) };
        menu.Items.Add("Open", null, (_, _) => Opened?.Invoke(row.Item));

        // Offered only while a code may still be given for this link.
        if (ZensaVik.Core.GiveCode.Offered(row.Item, DateTime.UtcNow))
            menu.Items.Add("Give them a code...", null,
                (_, _) => GiveCode?.Invoke(row.Item));

        // Offered on the same terms the revoke link is.
        if (ZensaVik.Core.RevokeLink.Offered(row.Item, DateTime.UtcNow))
            menu.Items.Add("Revoke...", null, (_, _) => Revoke?.Invoke(row.Item));

        // Disposal is posted to run after the Closed event returns, so the strip is not disposed
        // while it is still raising its own event.
        menu.Closed += (_, _) => BeginInvoke(menu.Dispose);
        menu.Show(this, at);
    }

    /// <summary>Return and Space open the selection, and the context-menu key or Shift+F10 shows
    /// its menu, as a click would.</summary>
    protected override void OnKeyDown(KeyEventArgs e)
    {
        // Setting Handled before calling base means KeyDown subscribers see these keys as already
        // handled.
        if ((e.KeyCode == Keys.Enter || e.KeyCode == Keys.Space) && SelectedItem is Row row)
        {
            Opened?.Invoke(row.Item);
            e.Handled = true;
        }
        else if ((e.KeyCode == Keys.Apps || (e.KeyCode == Keys.F10 && e.Shift)) && SelectedItem is Row near)
        {
            // The menu opens midway down the selected row.
            var bounds = GetItemRectangle(SelectedIndex);
            // The 20 px offset is not scaled with the font.
            ShowMenu(near, new Point(bounds.Left + 20, bounds.Top + bounds.Height / 2));
            e.Handled = true;
        }

        base.OnKeyDown(e);
    }

    /// <summary>The tooltip names the row under the pointer, or what the revoke link does; it is
    /// kept up to date as the pointer moves between rows and onto the link.</summary>
    private readonly ToolTip tips = new();
    private int tipIndex = -1;
    private int hoverRevoke = -1; // The row whose revoke link is under the pointer.

    protected override void OnMouseMove(MouseEventArgs e)
    {
        int over = IndexFromPoint(e.Location);
        bool onAct = over >= 0 && RevokeBounds(over).Contains(e.Location);
        // Each tooltip target gets its own key: a row's index, −2 − index for a row's revoke word
        // (row 0 gives −2, row 3 gives −5), or −1 for empty space. The tooltip is reset only when
        // the key changes.
        int key = onAct ? -2 - over : over;
        if (key != tipIndex)
        {
            tips.SetToolTip(this, onAct ? "Stop this link and delete its files"
                : over >= 0 && Items[over] is Row hovered ? $"{hovered} Click to open." : null);
            tipIndex = key;
        }

        // The link under the pointer lights.
        int prior = hoverRevoke;
        // This is the value OnDrawItem reads to underline the word under the pointer.
        hoverRevoke = onAct ? over : -1;
        if (prior != hoverRevoke)
        {
            // The previous row is checked against Items.Count because the list may have shrunk
            // since it was hovered.
            if (prior >= 0 && prior < Items.Count) Invalidate(GetItemRectangle(prior));
            // Only the row that lost the hover and the row that gained it are repainted.
            if (hoverRevoke >= 0) Invalidate(GetItemRectangle(hoverRevoke));
        }
        base.OnMouseMove(e);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        // Leaving the control clears the underline, since no further mouse move will arrive to
        // reset it.
        if (hoverRevoke >= 0 && hoverRevoke < Items.Count) Invalidate(GetItemRectangle(hoverRevoke));
        hoverRevoke = -1;
        base.OnMouseLeave(e);
    }

    /// <summary>The activity presented to the reader: the service contract's item, with the
    /// wording the rows read.</summary>
    public sealed class Row
    {
        /// <summary>
        /// A Row pairs an item with the wording it is read in and changes neither.
        /// </summary>
        public Row(ActivityItem item, PracticeWords words)
        {
            Item = item;
            Words = words;
        }

        public ActivityItem Item { get; }

        /// <summary>The labels this item's kind names itself by.</summary>
        public PracticeWords Words { get; }

        /// <summary>
        /// A time of unspecified kind is taken as UTC, and a Local time is left as it is. Both are
        /// then shown in local time.
        /// </summary>
        private static DateTime Local(DateTime t) => (t.Kind == DateTimeKind.Unspecified
            ? DateTime.SpecifyKind(t, DateTimeKind.Utc) : t).ToLocalTime();

        /// <summary>
        /// The format gives the day without a leading zero, the short month name and a 12-hour time
        /// with the culture's AM/PM marker.
        /// </summary>
        public string When => Local(Item.At).ToString("d MMM h:mm tt");

        /// <summary>
        /// This text is both the row's tooltip and the ListBox's text for the item, so type-ahead
        /// matches its start, which is "Sent to" or "Requested from", and not the recipient's name.
        /// A null subject leaves out the whole subject sentence.
        /// </summary>
        public override string ToString() =>
            $"{(Item.IsSend ? "Sent to " : "Requested from ")}{Item.Recipient}. " +
            $"{(Item.SubjectText is { } subject ? $"{Words.Terms.SubjectLabel}: {subject}. " : "")}" +
            $"{When}. {ActivityStatuses.Label(Item.Status)}.";
    }
}
