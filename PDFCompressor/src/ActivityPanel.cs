/*
 * Shows a practice's sent links, requests and transfers in one of two modes fixed at construction:
 * a plain ActivityList, or a status view with In/Out/All pill tabs, attention cards and a
 * TransferTable. Callers push data in through ShowItems, ShowTransfers, ShowAttention and
 * ShowNotice, and each keeps its input in fields. In tabbed mode each then calls Refill, which
 * rebuilds the attention cards, runs FillTable and then LayoutParts. FillTable sorts the stored
 * rows into open, closed-today and older groups, and adds the last two only when showOld or
 * showHistory is set. Clicks and menu choices are not acted on here; they are raised as events for
 * the host.
 */
using ZensaVik.Core;

namespace PDFCompressor;

/// <summary>
/// The full-page activity list (Activity.jsx): in-progress rows first, then recent.
/// </summary>
internal sealed class ActivityPanel : Panel
{
    private readonly Label title = new(), empty = new(), note = new();
    private readonly LinkLabel refresh = new();
    private readonly ActivityList list = new();
    /// <summary>
    /// The last rows given to ShowTransfers; it is never null because ShowTransfers swaps null for
    /// an empty list.
    /// </summary>
    private IReadOnlyList<TransferCard> transfers = [];
    /// <summary>
    /// Fixed at construction: when false the pills, cards, table and links are never added, and
    /// Refill is never reached.
    /// </summary>
    private readonly bool tabbed;
    /// <summary>
    /// Only "all", "in" or "out", because SelectTab ignores any other key.
    /// </summary>
    private string tab = "all";
    /// <summary>
    /// Kept with lastProblem and lastWords so Refill can rebuild after a tab switch or link toggle
    /// without the caller handing them in again; lastWords stays null until the first ShowItems.
    /// </summary>
    private IReadOnlyList<ActivityItem> allItems = [];
    private string? lastProblem;
    private PracticeWords? lastWords;
    private IReadOnlyList<Attention> attention = [];
    private readonly List<PillButton> tabs = [];
    private readonly Panel cards = new();
    private readonly TransferTableHeader header = new() { Visible = false };
    private readonly TransferTable table = new() { Visible = false };
    private readonly LinkLabel lnkOld = new() { AutoSize = true, LinkBehavior = LinkBehavior.HoverUnderline, Visible = false };
    private readonly LinkLabel lnkHistory = new() { AutoSize = true, LinkBehavior = LinkBehavior.HoverUnderline, Visible = false };
    private bool showHistory;
    /// <summary>
    /// One menu is reused for every row; RowMore clears it before each showing.
    /// </summary>
    private readonly ContextMenuStrip more = new() { ShowImageMargin = false };
    private bool showOld;

    public event Action<ActivityItem>? Opened;     // the Activity page
    public event Action? RefreshRequested;            // Activity's Refresh link
    public event Action<ActivityItem>? GiveCode;      // Give them a code...
    public event Action<ActivityItem>? Revoke;        // Revoke... (SRP §7.12)
    /// <summary>
    /// Hands the row back with its Source object so the host can tell which transfer kind it came
    /// from.
    /// </summary>
    public event Action<TransferRow, object>? TransferAction;                 // Act or Resend, per kind
    /// <summary>
    /// The host fills the shared menu itself; RowMore shows it only if the handler added items.
    /// </summary>
    public event Action<ContextMenuStrip, object>? TransferMore;              // the whole menu, per kind

    /// <summary>One whole-row card on Activity: who it concerns, the line under it, and what the person can do.</summary>
    public sealed record TransferCard(TransferRow Row, object Source);

    /// <summary>An issue a person can fix from Activity — the same one that colours its row.</summary>
    public sealed record Attention(string Text, string Action, bool In, Action Click);

    public ActivityPanel() : this(false) { }   // the form keeps this entry point; the Status tab (§1.2) uses the other

    /// <summary>
    /// The list's events are wired in both modes, but in tabbed mode the list is hidden and the
    /// table's events feed the same public events.
    /// </summary>
    public ActivityPanel(bool tabbed)
    {
        this.tabbed = tabbed;
        list.GiveCode += item => GiveCode?.Invoke(item);
        list.Revoke += item => Revoke?.Invoke(item);

        BackColor = Look.Soft;
        title.Text = "Recent activity";
        title.Location = new Point(14, 14);
        title.AutoSize = true;
        title.Font = Look.Heading;
        title.ForeColor = Look.Navy;

        refresh.Text = "Refresh";
        refresh.AutoSize = true;
        refresh.LinkColor = Look.Accent;
        refresh.ActiveLinkColor = Look.AccentInk;
        refresh.LinkBehavior = LinkBehavior.HoverUnderline;
        refresh.Location = new Point(204, 16);
        refresh.LinkClicked += (_, _) => RefreshRequested?.Invoke();

        list.BackColor = Look.Soft;
        list.Opened += item => Opened?.Invoke(item);

        empty.Text = "Your sends and requests show here.";
        empty.AutoSize = false;
        empty.ForeColor = Look.Slate;
        note.AutoSize = false;
        note.ForeColor = Look.WarnInk;
        note.Font = new Font("Segoe UI", 8.5f);
        note.Visible = false;

        Controls.AddRange([title, refresh, list, empty, note]);
        if (tabbed)
        {
            title.Text = "Status";
            empty.Text = "Nothing in progress.";
            // The chained assignment turns both the panel and the hidden list white.
            BackColor = list.BackColor = Color.White;
            list.Visible = false;
            cards.BackColor = Color.White;
            // The pills are made in the order All, In, Out; All starts highlighted because tab
            // starts as "all".
            foreach (var (key, name) in (ReadOnlySpan<(string, string)>)[("all", "All"), ("in", "In"), ("out", "Out")])
            {
                // Count badges appear beside the name as items load (FillTable).
                var p = new PillButton(name, key == tab) { AutoSize = false, Tag = key, AccessibleName = name + " status" };
                // The pill's Tag holds its key, which SelectTab checks against the known keys.
                p.Click += (s, _) => SelectTab((string)((Control)s!).Tag!);
                tabs.Add(p); Controls.Add(p);
            }
            table.BackColor = Color.White;
            table.AccessibleName = "Status";
            lnkOld.LinkColor = Look.AccentInk;
            lnkOld.BackColor = Color.White;
            // Each toggle rebuilds the rows, and FillTable flips the link between its "Show closed
            // (n)" and "Hide closed" wording.
            lnkOld.LinkClicked += (_, _) => { showOld = !showOld; Refill(); };
            lnkHistory.LinkColor = Look.AccentInk;
            lnkHistory.BackColor = Color.White;
            lnkHistory.LinkClicked += (_, _) => { showHistory = !showHistory; Refill(); };
            // Table clicks are turned into this panel's events by RowAction, RowMore and RowOpen.
            table.ActionClicked += RowAction;
            table.MoreClicked += RowMore;
            table.RowOpened += RowOpen;
            Controls.AddRange([cards, header, table, lnkOld, lnkHistory]);
        }
        Resize += (_, _) => LayoutParts();
    }
    public void SelectTab(string key)
    {
        // An unknown key, or any call on an untabbed panel, returns without change.
        if (!tabbed || tabs.All(t => (string)t.Tag! != key)) return;
        tab = key;
        foreach (var t in tabs) t.Primary = (string)t.Tag! == tab;
        Refill();
    }
    public void ShowTransfers(IReadOnlyList<TransferCard> rows)
    {
        // In untabbed mode the rows are stored but nothing is drawn from them.
        transfers = rows ?? [];
        if (tabbed) Refill();
    }
    /// <summary>A line under today — a hint that came back, or a failure (E-25); the colour says which it is.</summary>
    public void ShowNotice(string? text, bool problem) { notice = string.IsNullOrEmpty(text) ? null : (text, problem); ShowNote(); }

    /// <summary>
    /// Any TransferTone without its own case falls to grey.
    /// </summary>
    private static Tone ToneOf(TransferTone t) => t switch { TransferTone.Blue => Tone.Blue, TransferTone.Amber => Tone.Amber, TransferTone.Green => Tone.Green, TransferTone.Red => Tone.Red, _ => Tone.Grey };

    /// <summary>The coloured tag of one status — what the legacy row's red/amber/green edge said, with words now too.</summary>
    private static Tone ToneOf(string status) => status switch
    {
        "downloaded" or "received" => Tone.Green,    // delivered
        "opened" => Tone.Blue,                       // seen (the legacy blue)
        "photo_id" or "revoked" or "email_not_sent" or "photo_id_name" or "photo_id_failed" => Tone.Amber,  // act
        _ => Tone.Grey,                              // still in progress (the legacy grey edge)
    };
    /// <summary>
    /// Same pattern as ShowTransfers: null becomes empty, and only a tabbed panel redraws.
    /// </summary>
    public void ShowAttention(IReadOnlyList<Attention> items) { attention = items ?? []; if (tabbed) Refill(); }

    /// <summary>Whether an item belongs under the active tab — In is a fax sent to us, Out ours; All takes both.</summary>
    private bool InTab(bool isIn) => InTab(tab, isIn);

    /// <summary>Whether a row would show under this tab: All everything, and In or Out the ones that way round.</summary>
    private static bool InTab(string key, bool isIn) => key == "all" || (key == "in") == isIn;

    /// <summary>Lines the title up with another heading and sizes it to match (the Status tab under "Sent links").</summary>
    public void AlignTitle(int top, Font font)
    {
        // The title gets its own Font object built from the given one, with the same style.
        title.Font = new Font(font, font.Style);
        title.Top = top;
        LayoutParts();
    }

    /// <summary>Where a control's first line of text starts — so two prose labels can share a text line, not a box.</summary>
    private static int Ascent(Font f) =>
        (int)Math.Round(f.SizeInPoints * 96f / 72f * f.FontFamily.GetCellAscent(f.Style) / f.FontFamily.GetEmHeight(f.Style));

    private void LayoutParts()
    {
        // Every size is scaled by the fixed 1.15 and truncated: m is 9, and below is the larger of
        // 48 and 6 px under the title.
        float z = 1.15f; int m = (int)(8 * z), below = Math.Max((int)(42 * z), title.Bottom + (int)(6 * z));
        // The note takes 41 px at the bottom only while it is visible, so the list or table
        // shrinks to make room.
        int noteH = note.Visible ? (int)(36 * z) : 0;
        refresh.Left = ClientSize.Width - refresh.Width - (int)(14 * z);    // the right edge, so it holds under fractional scaling
        // Raises or lowers the link by the difference in pixel ascent; with ascents of 20 and 14
        // the link sits 6 px below title.Top, so both baselines match.
        refresh.Top = title.Top + Ascent(title.Font) - Ascent(refresh.Font); // the same text line as the heading
        // The note is pinned to the bottom edge, 4 px (m / 2) above it.
        note.SetBounds((int)(14 * z), ClientSize.Height - noteH - m / 2, ClientSize.Width - (int)(28 * z), noteH);
        if (tabbed)
        {
            int left = (int)(14 * z), tabH = (int)(30 * z);
            foreach (var t in tabs)         // three pills across the page, always (§1.2)
            {
                t.FitWidth((int)(70 * z));
                t.SetBounds(left, below, t.Width, tabH);
                left += t.Width + (int)(6 * z);
            }
            // The pills are 34 px tall with 11 px under them before the cards start.
            below += tabH + (int)(10 * z);
            // The strip's height is the last card's Bottom, because Refill stacks the cards from y
            // = 0 downward; with no cards it is zero and takes no space.
            cards.SetBounds(m, below, ClientSize.Width - 2 * m, cards.Controls.Count == 0 ? 0 : cards.Controls[^1].Bottom);
            foreach (Control c in cards.Controls) c.Width = cards.Width;  // each card as wide as the strip
            if (cards.Height > 0) below = cards.Bottom + (int)(8 * z);
            // Room for the links is reserved under the table only while at least one of them is
            // shown.
            int linkH = lnkOld.Visible || lnkHistory.Visible ? Math.Max(lnkOld.Height, lnkHistory.Height) + (int)(8 * z) : 0;
            header.SetBounds(m, below, ClientSize.Width - 2 * m, (int)(28 * z));
            int tableTop = header.Bottom + (int)(4 * z);
            // The table takes what is left after the note, links and margin, clamped at zero on a
            // short panel.
            table.SetBounds(m, tableTop, ClientSize.Width - 2 * m, Math.Max(0, ClientSize.Height - tableTop - noteH - linkH - m));
            lnkOld.Location = new Point((int)(14 * z), table.Bottom + (int)(4 * z));
            // when both are open they sit side by side — placed where clicking one must not move the other under the cursor
            lnkHistory.Location = new Point(lnkOld.Visible ? lnkOld.Right + (int)(18 * z) : (int)(14 * z), table.Bottom + (int)(4 * z));
            // The empty label shares the table's place; FillTable shows it only when there are no
            // rows and no cards.
            empty.SetBounds((int)(14 * z), below + (int)(4 * z), ClientSize.Width - (int)(28 * z), (int)(40 * z));
        }
        else
        {
            // Untabbed, the list fills everything below the heading except the note.
            list.SetBounds(m, below, ClientSize.Width - 2 * m, Math.Max(0, ClientSize.Height - below - noteH - m));
            empty.SetBounds((int)(14 * z), below + (int)(4 * z), ClientSize.Width - (int)(28 * z), (int)(40 * z));
        }
    }

    // ---- the Status tab (§1.2): in-progress first, then the open tasks, then a collapsed archive ----

    // One pair of panels serves every caller: a caller already holds the words and the problem line it renders with, so it
    // hands them in here rather than being asked for them back.
    public void ShowItems(IReadOnlyList<ActivityItem> items, string? problem, PracticeWords words)
    {
        allItems = items ?? []; lastProblem = problem; lastWords = words;
        // A tabbed panel draws from the stored fields and never goes through Fill.
        if (tabbed) { Refill(); return; }
        Fill(allItems, problem, words);
    }
    private void Refill()
    {
        float z = 1.15f;
        cards.SuspendLayout();
        // The cards are copied to a list first because removing from Controls while enumerating it
        // would change the collection; each card is disposed because a new set is built every
        // time.
        foreach (Control c in cards.Controls.Cast<Control>().ToList()) { cards.Controls.Remove(c); c.Dispose(); }
        int y = 0;
        // Only the attention items whose direction matches the current tab get a card.
        foreach (var a in attention.Where(x => InTab(x.In)))    // each problem where it is asked about, with the way out of it beside it
        {
            // Each card is 52 px tall and placed at the running y.
            var row = new Card { Fill = Look.AccentTint, Border = Look.Line, Radius = (int)(8 * z), Bounds = new Rectangle(0, y, cards.Width, (int)(46 * z)) };
            var text = new Label
            {
                Text = a.Text, AutoSize = false, AutoEllipsis = true, BackColor = Look.AccentTint,
                ForeColor = Look.Navy, Font = new Font(Font, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft, UseMnemonic = false,
            };
            var go = new PillButton(a.Action, true) { AutoSize = false };
            go.Click += (_, _) => a.Click();
            row.Controls.Add(go); row.Controls.Add(text);
            void fit()
            {
                // The button is at least 110 px wide, or the text width plus 32 px; the bold label
                // fills the space left of it, ending 20 px short.
                int w = Math.Max((int)(96 * z), TextRenderer.MeasureText(a.Action, go.Font).Width + (int)(28 * z));
                go.SetBounds(Math.Max(0, row.Width - w - (int)(10 * z)), (row.Height - (int)(30 * z)) / 2, w, (int)(30 * z));
                text.SetBounds((int)(12 * z), 0, Math.Max(0, go.Left - (int)(20 * z)), row.Height);
            }
            // LayoutParts later widens every card to the strip, so the button and label are
            // refitted on each resize.
            row.Resize += (_, _) => fit();
            cards.Controls.Add(row);
            row.Width = Math.Max(cards.Width, Width - (int)(16 * z));
            fit();
            // The next card starts 6 px below this one.
            y = row.Bottom + (int)(6 * z);
        }
        cards.ResumeLayout();
        FillTable();
        LayoutParts();
    }

    private void FillTable()
    {
        // Used until ShowItems supplies words, which is also the source of the subject column's
        // heading.
        var words = lastWords ?? PracticeWords.For(PracticeType.Health);
        header.Names = [words.Terms.SubjectLabel, "To / from", "Status", "Action"];
        var now = DateTime.UtcNow;
        // Local times are converted to UTC before the test; UTC and Unspecified times are passed
        // unchanged.
        bool recent(DateTime when) => ActivityStatuses.Recent(when.Kind == DateTimeKind.Local ? when.ToUniversalTime() : when, now);
        var openTransfers = transfers.Where(t => t.Row.Open).ToList();
        var closedTransfers = transfers.Where(t => !t.Row.Open).ToList();
        // The links split by ActivityStatuses.Closed, just as the transfers split by Row.Open.
        var openLinks = allItems.Where(i => !ActivityStatuses.Closed(i.Status)).ToList();
        var closedLinks = allItems.Where(i => ActivityStatuses.Closed(i.Status)).ToList();
        // each pill counts what is current under it
        foreach (var tab in tabs)
        {
            string key = (string)tab.Tag!;
            // A pill counts only what shows without either link: open transfers plus recent
            // unclosed links in its direction. "In" means not outgoing, so for a link it means a
            // request rather than a send.
            int n = openTransfers.Count(c => InTab(key, !c.Row.Out)) + openLinks.Count(i => recent(i.At) && InTab(key, !i.IsSend));
            string basename = key == "all" ? "All" : key == "in" ? "In" : "Out";
            tab.Text = n > 0 ? $"{basename} ({n})" : basename;
            tab.AccessibleName = tab.Text + " status" + (key == this.tab ? ", shown" : "");
        }
        // The selection's key is taken before Clear, because clearing drops the selected row.
        var selected = table.SelectedRow;
        object? selKey = selected is null ? null : KeyOf(selected);
        table.BeginUpdate();
        table.Items.Clear();
        // Row order is open transfers, recent unclosed links, then closed-today rows, then
        // history.
        foreach (var t in openTransfers.Where(c => InTab(!c.Row.Out))) table.Items.Add(ItemOf(t));
        foreach (var i in openLinks.Where(i => recent(i.At) && InTab(!i.IsSend))) table.Items.Add(ItemOf(i, words));
        var closedTodayTransfers = closedTransfers.Where(t => recent(t.Row.When) && InTab(!t.Row.Out)).ToList();
        var closedTodayLinks = closedLinks.Where(i => recent(i.At) && InTab(!i.IsSend)).ToList();
        if (showOld)
        {
            foreach (var t in closedTodayTransfers) table.Items.Add(ItemOf(t));
            foreach (var i in closedTodayLinks) table.Items.Add(ItemOf(i, words));
        }
        // This takes every older link, closed or not, so an unclosed link drops out of the main
        // rows and into history once Recent is false.
        var olderLinks = allItems.Where(i => !recent(i.At) && InTab(!i.IsSend)).ToList();   // the Link tasks older than a day — in for a caller, out for a client
        var olderTransfers = closedTransfers.Where(t => !recent(t.Row.When) && InTab(!t.Row.Out)).ToList();   // the delivered ones past the working day
        if (showHistory) { foreach (var t in olderTransfers) table.Items.Add(ItemOf(t)); foreach (var i in olderLinks) table.Items.Add(ItemOf(i, words)); }
        table.EndUpdate();
        // Reselects whichever new row has the same key; when none matches, no index is set.
        if (selKey is not null)
            for (int i = 0; i < table.Items.Count; i++)
                if (Equals(KeyOf((TransferItem)table.Items[i]), selKey)) table.SelectedIndex = i;
        // For example, two closed transfers and one closed link from today give "Show closed (3)".
        int closedCount = closedTodayTransfers.Count + closedTodayLinks.Count, historyCount = olderLinks.Count + olderTransfers.Count;
        lnkOld.Visible = closedCount > 0;
        lnkOld.Text = showOld ? "Hide closed" : $"Show closed ({closedCount})";
        lnkHistory.Visible = historyCount > 0;
        lnkHistory.Text = showHistory ? "Hide history" : $"Show history ({historyCount})";
        // The header is shown and hidden with the table.
        table.Visible = header.Visible = table.Items.Count > 0;
        empty.Visible = table.Items.Count == 0 && cards.Controls.Count == 0;
        ShowNote();
    }

    /// <summary>What identifies a row, so the selection survives a refill.</summary>
    private static object? KeyOf(TransferItem item) =>
        item.Tag is TransferCard tc ? (tc.Row.Out, tc.Row.Id) : item.Tag is ActivityItem ai ? ai.Id : null;

    /// <summary>One transfer as a row (§2.3, §7.9).</summary>
    private static TransferItem ItemOf(TransferCard t)
    {
        // A transfer row copies the row's own fields; only the tone is mapped, and the Tag keeps
        // the card for RowAction and KeyOf.
        var row = t.Row;
        return new TransferItem
        {
            Patient = row.Patient, Line = row.Line, Direction = row.Out ? "Transfer out" : "Transfer in",
            Other = row.Other, Out = row.Out, Status = row.Status, Tone = ToneOf(row.Tone),
            Action = row.ActionLabel, ActionPrimary = row.Primary, Muted = row.Muted, Tag = t,
        };
    }

    /// <summary>One sent link or request as a row (Activity.jsx's RH shape).</summary>
    private static TransferItem ItemOf(ActivityItem i, PracticeWords words) => new()
    {
        Patient = i.SubjectText ?? (i.IsSend ? "Secure link" : "Request"),
        Line = (i.IsSend ? "Sent " : "Asked ") + Local(i.At).ToString("d MMM h:mm tt"),
        Direction = i.IsSend ? "Sent" : "Request", Other = (i.IsSend ? "to " : "from ") + i.Recipient,
        Out = i.IsSend, Status = ActivityStatuses.Label(i.Status), Tone = ToneOf(i.Status),
        Action = RevokeLink.Offered(i, DateTime.UtcNow) ? RevokeLink.RowLink : "",   // the button says what it does
        Tag = i,
    };

    /// <summary>
    /// An Unspecified time is taken as UTC, so 09:00 Unspecified displays as 19:00 on a machine ten
    /// hours ahead.
    /// </summary>
    private static DateTime Local(DateTime t) => (t.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(t, DateTimeKind.Utc) : t).ToLocalTime();

    /// <summary>A hint that came back, or a failure, shown under the list.</summary>
    private (string Text, bool Problem)? notice;

    private void RowAction(TransferItem item)
    {
        // A transfer row passes its row and Source on for the host to decide what its action
        // means.
        if (item.Tag is TransferCard tc) { TransferAction?.Invoke(tc.Row, tc.Source); return; }
        // A link row acts only on "Revoke", the one label ItemOf gives it, and only when
        // RevokeLink.Offered was true while the rows were built.
        if (item.Tag is ActivityItem ai && item.Action == RevokeLink.RowLink) Revoke?.Invoke(ai);
    }

    private void RowOpen(TransferItem item)
    {
        // A link row opens; a transfer row runs its action if it has a label, or else opens its
        // menu a third of the way across, under the selected row (index clamped to 0 when nothing
        // is selected).
        if (item.Tag is ActivityItem ai) { Opened?.Invoke(ai); return; }
        if (item.Action.Length > 0) { RowAction(item); return; }
        RowMore(item, new Point(table.Width / 3, table.GetItemRectangle(Math.Max(0, table.SelectedIndex)).Bottom));
    }

    /// <summary>More for a row (§7.10): the transfer's own menu, or Open, Give them a code and Revoke for a link.</summary>
    private void RowMore(TransferItem item, Point at)
    {
        // Old items are cleared so a transfer menu never carries a link's entries, and the
        // reverse.
        more.Items.Clear();
        if (item.Tag is TransferCard tc) TransferMore?.Invoke(more, tc.Source);
        else if (item.Tag is ActivityItem ai)
        {
            more.Items.Add("Open", null, (_, _) => Opened?.Invoke(ai));
            // Written in full because GiveCode alone would name this class's event.
            if (ZensaVik.Core.GiveCode.Offered(ai, DateTime.UtcNow)) more.Items.Add("Give them a code...", null, (_, _) => GiveCode?.Invoke(ai));
            if (RevokeLink.Offered(ai, DateTime.UtcNow)) more.Items.Add("Revoke...", null, (_, _) => Revoke?.Invoke(ai));
        }
        // When the host added nothing, or the Tag is neither kind, no menu appears.
        if (more.Items.Count > 0) more.Show(table, at);
    }
    /// <summary>The line under the heading: what the last check brought in, or what went wrong — no text, no line.</summary>
    private void ShowNote()
    {
        // A notice outranks lastProblem; the text is slate only for a notice that is not a
        // problem, so lastProblem always shows in the warning colour.
        string? text = notice?.Text ?? lastProblem;
        note.Text = text ?? "";
        note.ForeColor = notice is { Problem: false } ? Look.Slate : Look.WarnInk;
        bool was = note.Visible;
        note.Visible = text is not null;
        // Layout is redone only when visibility changes, since only that changes the note's
        // reserved height.
        if (was != note.Visible) LayoutParts();
    }

    private void Fill(IReadOnlyList<ActivityItem> items, string? problem, PracticeWords words)
    {
        // The untabbed path sets the note straight from problem rather than through ShowNote.
        list.Words = words;
        list.BeginUpdate();
        // The selected item is captured before Clear and found again by Id afterwards.
        var selected = (list.SelectedItem as ActivityList.Row)?.Item;
        list.Items.Clear();
        foreach (var item in items) list.Items.Add(new ActivityList.Row(item, words));
        if (selected is not null)
            for (int i = 0; i < list.Items.Count; i++)
                if (((ActivityList.Row)list.Items[i]).Item.Id == selected.Id) list.SelectedIndex = i;
        list.EndUpdate();
        list.Visible = items.Count > 0;
        empty.Visible = items.Count == 0;
        note.Text = problem ?? "";
        note.Visible = problem is not null;
        LayoutParts();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        using var p = new Pen(Look.Line);
        // Draws a one-pixel line down the left edge in the Look.Line colour.
        e.Graphics.DrawLine(p, 0, 0, 0, Height);
    }
}
