/*
 * Lists the links sent over the period picked in the drop-down as cards. The list is fetched from
 * the cloud client when the window is first shown, and again on each period change, refresh, code
 * given or revoke. Selecting a card fills the details box and sets the enabled state of the hidden
 * buttons; the card action and the overflow menu read those states and call the same handlers,
 * which all act on the selected card. A link passed in to select can widen the period one step at
 * a time until it is found. Evidence receipts are fetched and checked off the UI thread, then
 * saved as a PDF with JSON beside it.
 */
using System.ComponentModel;
using C = ZensaVik.Contracts;
using ZensaVik.Core;

namespace PDFCompressor;

/// <summary>Staff see the secure links this practice has sent over a chosen period, with when each was
/// opened, and can copy or save the opened note, save a signed evidence receipt, give the recipient a
/// code, or revoke a link that still works.</summary>
internal sealed class SentLinksForm : Form
{
    private readonly CloudClient cloud;
    /// <summary>This PC's record of the links it sent, with the codes given out for them.</summary>
    private readonly SentLinkStore store;
    /// <summary>
    /// Passed to the evidence receipt when its PDF is built.
    /// </summary>
    private readonly string appLabel;
    /// <summary>
    /// Each entry pairs the label shown in the drop-down with how many days back the fetch reaches;
    /// the order matters, because a wanted link that isn't found moves the choice to the next,
    /// wider entry.
    /// </summary>
    private static readonly (string Label, int Days)[] Periods =
        [("Last 30 days", 30), ("Last 12 months", 365), ("Last 7 years", 2557)];
    private readonly ComboBox cboPeriod = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly Label lblTitle = new();
    private readonly Button btnEvidence = new PillButton();
    private readonly CardList lstLinks = new();
    private readonly ContextMenuStrip more = new() { ShowImageMargin = false };
    private readonly Button btnRevoke = new PillButton(), btnCopy = new PillButton(),
        btnRefresh = new PillButton(), btnGiveCode = new PillButton(), btnSaveNote = new PillButton();
    /// <summary>
    /// Set the first time the open-first selection runs, so later reloads keep whatever staff
    /// selected themselves.
    /// </summary>
    private bool openFirstDone;
    private readonly Label lblStatus = new();
    private readonly TextBox txtReleases = new() { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical };
    /// <summary>The link to select on first showing - the one just sent - if it's within the period.</summary>
    private Guid? select;
    /// <summary>
    /// When this is null, cards fall back to a generic title and the give-code dialog gets no
    /// subject.
    /// </summary>
    private readonly Func<Guid, string?>? subjectOf;
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public string? StaffName { get; set; }
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public Func<Guid, string?>? ReferenceOf { get; set; }

    /// <summary>Lists the links that still work first, and selects the first of them once, so the
    /// link to revoke is already at the top.</summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool OpenFirst { get; set; }
    /// <summary>
    /// Math.Max turns the -1 index of an empty selection into 0, so it falls back to the first,
    /// 30-day period.
    /// </summary>
    private int Days => Periods[Math.Max(0, cboPeriod.SelectedIndex)].Days;

    public SentLinksForm(CloudClient c, SentLinkStore store, string appLabel, Guid? select = null,
        Func<Guid, string?>? subjectOf = null, string? subjectLabel = null)
    {
        cloud = c;
        this.store = store;
        this.appLabel = appLabel;
        this.select = select;
        this.subjectOf = subjectOf;
        Text = "Sent links";
        // If the executable's icon can't be read, the window keeps its default icon.
        try { Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
        Font = new System.Drawing.Font("Segoe UI", 9.5f); AutoScaleMode = AutoScaleMode.Dpi;
        FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent; ClientSize = new System.Drawing.Size(760, 580);
        Load += (_, _) => Modern.Apply(this);
        BackColor = Color.White;
        Controls.Add(new WindowHeading("Sent links", "Secure links sent from your practice.", "\uE724")
            { Bounds = new System.Drawing.Rectangle(16, 14, 420, 54) });
        foreach (var (label, _) in Periods) cboPeriod.Items.Add(label);
        // This is set before the SelectedIndexChanged handler is attached further down, so
        // building the window starts no load; the first load waits for Shown.
        cboPeriod.SelectedIndex = 0;
        btnRefresh.Text = "Check again"; btnRefresh.Height = 32;
        ((PillButton)btnRefresh).FitWidth(100);
        // FitWidth sizes the refresh button first, then this right-aligns it at x 744, the list's
        // right edge (16 + 728), with the period drop-down 8 pixels to its left.
        btnRefresh.Location = new Point(744 - btnRefresh.Width, 26);
        cboPeriod.SetBounds(btnRefresh.Left - 158, 30, 150, 26);
        Controls.AddRange([cboPeriod, btnRefresh]);
        lstLinks.SetBounds(16, 80, 728, 300); lstLinks.BackColor = Color.White; lstLinks.AccessibleName = "Sent links";
        Controls.Add(new Label { Text = "Details", Location = new System.Drawing.Point(16, 390), AutoSize = true,
            Font = new System.Drawing.Font(Font, System.Drawing.FontStyle.Bold), ForeColor = Look.Navy });
        txtReleases.SetBounds(16, 412, 728, 86); txtReleases.BackColor = Look.Soft; txtReleases.BorderStyle = BorderStyle.None;
        // The actions live on the cards and in the list's overflow menu; these buttons stay
        // hidden and only carry each action's enabled state.
        btnCopy.Text = "Copy opened note"; btnRevoke.Text = "Revoke...";
        btnEvidence.Text = "Evidence receipt...";
        btnGiveCode.Text = "Give them a code...";
        btnSaveNote.Text = "Save note...";
        foreach (Button b in new[] { btnCopy, btnRevoke, btnEvidence, btnGiveCode, btnSaveNote }) b.Visible = false;
        lblStatus.SetBounds(16, 508, 600, 52); lblStatus.ForeColor = Look.Slate;
        var close = new PillButton { Text = "Close", DialogResult = DialogResult.Cancel, Size = new System.Drawing.Size(90, 34), Location = new System.Drawing.Point(654, 534) };
        Controls.AddRange([lstLinks, txtReleases, btnCopy, btnRevoke, btnEvidence, btnGiveCode, lblStatus, btnSaveNote, close]);
        // The card's single action runs the first of copy note, give code and revoke that applies.
        // Card checks them in the same order to choose the button's label, so the two must change
        // together.
        lstLinks.ActionClicked += async item =>
        {
            var t = (C.TransferSummary)item.Tag!;
            if (t.Receipts.Count > 0) CopyNote();
            else if (GiveCode.Offered(t, DateTime.UtcNow)) await GiveCodeAsync();
            else if (RevokeLink.Allowed(t)) await RevokeAsync();
        };
        lstLinks.MoreClicked += (item, at) =>
        {
            // The menu is rebuilt on every click so that its entries match the enabled states
            // UpdateButtons last set for the current selection.
            more.Items.Clear();
            // Each entry follows the enabled state of its hidden button.
            Add("&Copy opened note", btnCopy.Enabled, () => CopyNote());
            Add("&Save note...", btnSaveNote.Enabled, () => SaveNote());
            Add("&Evidence receipt...", btnEvidence.Enabled, async () => await EvidenceAsync());
            Add("Give them a code...", btnGiveCode.Enabled, async () => await GiveCodeAsync());
            more.Items.Add(new ToolStripSeparator());
            Add("&Revoke...", btnRevoke.Enabled, async () => await RevokeAsync());
            // Adds one entry that runs the action when clicked; an async lambda passed as an
            // Action runs without being awaited.
            void Add(string text, bool enabled, Action act)
            {
                var it = more.Items.Add(text); it.Enabled = enabled; it.Click += (_, _) => act();
            }
            more.Show(lstLinks, at);
        };
        btnGiveCode.Click += async (_, _) => await GiveCodeAsync();
        CancelButton = close;
        // A selection change rebuilds the details text and the hidden buttons' states, which the
        // card menu depends on.
        lstLinks.SelectedIndexChanged += (_, _) => UpdateButtons();
        btnCopy.Click += (_, _) => CopyNote();
        btnSaveNote.Click += (_, _) => SaveNote();
        btnRevoke.Click += async (_, _) => await RevokeAsync();
        btnRefresh.Click += async (_, _) => await LoadAsync();
        btnEvidence.Click += async (_, _) => await EvidenceAsync();
        cboPeriod.SelectedIndexChanged += async (_, _) => await LoadAsync();
        // Old entries in this PC's store are pruned before the first load; a file error there is
        // logged and the load still runs.
        Shown += async (_, _) => { try { store?.Prune(DateTime.UtcNow); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Diag.Warn("Couldn't prune the sent links store", ex); } await LoadAsync(); };
        UpdateButtons();
    }

    /// <summary>
    /// Null when nothing is selected or the card's tag isn't a transfer summary.
    /// </summary>
    private C.TransferSummary? Selected => lstLinks.SelectedCard?.Tag as C.TransferSummary;

    private async Task GiveCodeAsync()
    {
        if (Selected is not { } t) return;
        // The dialog's subject reads "the link for" plus the client's name only when a non-empty
        // name comes back; otherwise it gets null.
        using (var giveCode = new GiveCodeForm(cloud, t.TransferId, subjectOf?.Invoke(t.TransferId) is { Length: > 0 } subj ? "the link for " + subj : null,
            StaffName, store, t.CreatedAt, C.IdentityChecks.UsesSignIn(t.IdentityCheck)))
            giveCode.ShowDialog(this);
        // Reloads once the dialog closes, however it closed, so the cards and the details show any
        // code just given.
        await LoadAsync();
    }

    private async Task LoadAsync()
    {
        // Without a licence the cards are left as they are and refresh is disabled; the period
        // drop-down still works, and each change lands here again.
        if (cloud.Licence is null)
        {
            Status("Activate ZensaVik to see sent links (Menu > Activate ZensaVik).", true);
            btnRefresh.Enabled = false;
            return;
        }
        Status("Checking...");
        try
        {
            // The fetch reaches back Days from now in UTC and runs on the thread pool. The list is
            // cleared only after the fetch succeeds, so a failed fetch leaves the previous cards
            // in place.
            var list = await Task.Run(() => cloud.TransfersAsync(DateTime.UtcNow.AddDays(-Days), CancellationToken.None));
            lstLinks.BeginUpdate();
            lstLinks.Items.Clear();
            // Newest first, unless the links that still work are wanted first; that order
            // is the shared rule, not a local copy of it.
            var ordered = !OpenFirst
                ? list.OrderByDescending(t => t.CreatedAt)
                : RevokeLink.OpenFirst(list);
            foreach (var t in ordered)
                lstLinks.Items.Add(Card(t));
            lstLinks.EndUpdate();
            Status(list.Count == 0
                ? "No secure links sent in this time."
                : OpenFirst
                    ? "Links that still work are listed first. Select one, then Revoke."
                    : "Select a link to copy its note, save its evidence receipt or revoke it.");
            // Select the first link that still works: only when listing those first, only
            // once, and only when no particular link is asking to be selected.
            if (OpenFirst && !openFirstDone && select is null)
            {
                // Set before the search, so this automatic selection isn't tried again on later
                // reloads, even when no link still works.
                openFirstDone = true;
                var open = lstLinks.Items.Cast<CardItem>().Select(i => (C.TransferSummary)i.Tag!).ToList()
                    .FindIndex(RevokeLink.Allowed);
                if (open >= 0) { lstLinks.SelectedIndex = open; lstLinks.Select(); }
            }
            if (select is { } want)
            {
                // If the wanted link isn't in this period, the next wider period is chosen and its
                // change handler reloads. For a link sent 40 days ago, the 30-day list misses it,
                // the 12-month list finds it, and select is cleared. Past the widest period the
                // request is dropped. The early return leaves UpdateButtons to that reload.
                var i = lstLinks.Items.Cast<CardItem>().Select(i => (C.TransferSummary)i.Tag!).ToList()
                    .FindIndex(t => t.TransferId == want);
                if (i >= 0) { select = null; lstLinks.SelectedIndex = i; lstLinks.Select(); }
                else if (cboPeriod.SelectedIndex < Periods.Length - 1) { cboPeriod.SelectedIndex++; return; }
                else select = null;
            }
        }
        catch (Exception ex) when (ex is CloudException or System.Security.Cryptography.CryptographicException) { Status(ex.Message, true); }
        UpdateButtons();
    }

    /// <summary>
    /// Builds one card: the tone and muted look come from the status, and the line from the send
    /// time, file size, identity check and first opening.
    /// </summary>
    private CardItem Card(C.TransferSummary t)
    {
        // Without a subject lookup, the title is always "Secure link".
        var file = subjectOf is not null ? SubjectOf(t.TransferId) : "";
        var opened = Opened(t);
        var status = StatusText(t);
        // Green once opened or all used, blue while waiting, amber while uploading,
        // red on a fault, grey when it's done with.
        var tone = t.Status switch
        {
            "active" => t.Opens > 0 ? Tone.Green : t.EmailStatus == "failed" ? Tone.Red : Tone.Blue,
            "exhausted" => Tone.Green,
            "uploading" => Tone.Amber,
            "revoked" when t.EndedBy is "wrong-codes" => Tone.Red,
            _ => Tone.Grey,
        };
        // One file reads "1 file, " and three read "3 files, ", each followed by the total size.
        var size = $"{t.FileCount} file{(t.FileCount == 1 ? "" : "s")}, {Sizes.MB(t.TotalBytes)}";
        // A link with receipts offers Copy note as the primary action, then a code when GiveCode
        // offers one, then Revoke when allowed; otherwise the card has no action.
        return new CardItem
        {
            Title = file.Length > 0 ? file : "Secure link",
            Tag = t, Status = status, Tone = tone,
            Line = $"Sent {t.CreatedAt.ToLocalTime():d MMM h:mm tt}  ·  {size}  ·  {CheckText(t)}"
                   + (opened.Length > 0 ? "  ·  opened " + opened : ""),
            Muted = t.Status is "expired" or "revoked",
            Action = t.Receipts.Count > 0 ? "Copy note"
                   : GiveCode.Offered(t, DateTime.UtcNow) ? "Give them a code"
                   : RevokeLink.Allowed(t) ? RevokeLink.RowLink : "",
            ActionPrimary = t.Receipts.Count > 0,
        };
    }

    /// <summary>The client's name for a link, looked up in this PC's recent activity.</summary>
    private string SubjectOf(Guid id)
    {
        try { return subjectOf!(id) ?? ""; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Diag.Warn("Couldn't read the recent activity", ex); return ""; }
    }

    /// <summary>Who can open a link, as the card shows it: how the code goes out, with the sign-in
    /// that may stand in for it or guard it too, or photo ID.</summary>
    private static string CheckText(C.TransferSummary t)
    {
        // Any channel other than "phone" is shown as SMS with the held last three digits, or "?"
        // when there are none. For example, "signin_sms" with "123" reads "Sign-in and SMS, ending
        // 123"; an unknown check shows the code part alone.
        var code = t.CodeChannel == "phone" ? "code by phone" : "SMS, ending " + (t.ToLast3 ?? "?");
        return t.IdentityCheck switch
        {
            "signin" => "Sign-in, or " + code,
            "signin_sms" => "Sign-in and " + code,
            "photo_id" => "Photo ID",
            _ => code,
        };
    }

    /// <summary>
    /// An active link reads "Opened" after one opening and "Opened 3 times" after three; a status
    /// not listed here is shown as received.
    /// </summary>
    private static string StatusText(C.TransferSummary t) => t.Status switch
    {
        "active" => t.Opens > 0 ? (t.Opens == 1 ? "Opened" : $"Opened {t.Opens} times")
            : t.EmailStatus == "failed" ? "Email not sent" : "Waiting",
        "exhausted" => "Opened (all used)",
        "expired" => "Expired",
        "revoked" => t.EndedBy == "recipient" ? "Saved and deleted by recipient"
            : t.EndedBy == "wrong-codes" ? "Locked (wrong codes)" : "Revoked",
        "uploading" => "Not finished",
        _ => t.Status,
    };

    private static string Opened(C.TransferSummary t)
    {
        if (t.Receipts.Count == 0) return "";
        // Only the earliest opening is shown, and ", saved" depends only on whether files were
        // saved during that first opening.
        var first = t.Receipts.OrderBy(r => r.OpenedAt).First();
        return Local(first.OpenedAt).ToString("d MMM h:mm tt") + (first.FilesSaved.Count > 0 ? ", saved" : "");
    }

    /// <summary>
    /// Times with no kind are taken as UTC before converting, so they aren't shown as if they were
    /// already local.
    /// </summary>
    private static DateTime Local(DateTime t) => (t.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(t, DateTimeKind.Utc) : t).ToLocalTime();

    private void UpdateButtons()
    {
        // The details read, top to bottom: caller reference, email line, release lines with the
        // file check, then this PC's codes. The Where drops the null that Confirmed returns when
        // nothing was reported.
        var t = Selected;
        var text = t is null ? "Select a link to see each time it was opened."
            : t.Receipts.Count == 0 ? "Not opened yet."
            : string.Join(Environment.NewLine, DisclosureRecord.ReleaseLines(t).Append(Confirmed(t)).Where(l => l is not null));
        if (t is not null && SendWays.EmailLine(t) is { } email) text = email + Environment.NewLine + text;
        // The caller's own reference goes first, when they gave one.
        if (t?.CallerReference is { } refer) text = "Caller reference: " + refer + Environment.NewLine + text;
        // And the codes this PC gave out, whether or not the link has been opened.
        if (t is not null && CodesGivenHere(t) is { Count: > 0 } codes)
            text += Environment.NewLine + string.Join(Environment.NewLine, codes.Select(c => "On this PC: " + c + "."));
        txtReleases.Text = text;
        btnCopy.Enabled = btnSaveNote.Enabled = t is not null && t.Receipts.Count > 0;
        // Evidence is offered for any selected link except one still uploading.
        btnEvidence.Enabled = t is not null && t.Status != "uploading";
        btnRevoke.Enabled = t is not null && RevokeLink.Allowed(t);
        btnGiveCode.Enabled = t is not null && GiveCode.Offered(t, DateTime.UtcNow);
    }

    /// <summary>The codes this PC was given in hand for a link, from its local store; null when the
    /// store couldn't be read.</summary>
    private IReadOnlyList<string>? CodesGivenHere(C.TransferSummary t)
    {
        // A missing store or record also gives null, which UpdateButtons treats the same as an
        // empty list.
        try { return store?.Find(t.TransferId, t.CreatedAt)?.CodesGiven; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { Diag.Warn("Couldn't read this PC's sent links store", ex); return null; }
    }

    /// <summary>What the recipient's browser reported about the files: a mismatch if there was one,
    /// otherwise how many were confirmed unaltered; null when it reported nothing.</summary>
    private static string? Confirmed(C.TransferSummary t)
    {
        // Any reported mismatch replaces the count of confirmed files, so the two never show
        // together.
        if (t.FilesMismatched > 0)
            return $"The recipient's browser reported {t.FilesMismatched} file{(t.FilesMismatched == 1 ? "" : "s")} didn't match what was sent.";
        return t.FilesConfirmed > 0
            ? $"The recipient's browser confirmed {t.FilesConfirmed} of {t.FileCount} file{(t.FileCount == 1 ? "" : "s")} unaltered."
            : null;
    }

    /// <summary>Fetches the link's signed record, checks it against the published keys, and saves it
    /// where staff choose as a PDF, with its JSON beside it for checking the signature.</summary>
    private async Task EvidenceAsync()
    {
        if (Selected is not { } t) return;
        // Disabled for the whole fetch and save so it can't run twice at once; the finally's
        // UpdateButtons restores it from the selection.
        btnEvidence.Enabled = false;
        Status("Getting the signed record from ZensaVik...");
        try
        {
            // The fetch, parse, key fetch and store read all run on the thread pool. A receipt
            // that can't be parsed becomes a CloudException, which ends in the status line.
            var onFile = await Task.Run(async () =>
            {
                var evidence = await cloud.TransferReceiptAsync(t.TransferId, CancellationToken.None);
                var signed = ReceiptVerifier.Parse(evidence.Jws)
                    ?? throw new CloudException("The ZensaVik service sent a receipt this version can't read. Update ZensaVik.");
                var keys = await cloud.ReceiptKeysAsync(CancellationToken.None);
                // If the store can't be read, the receipt is still built, just without this PC's
                // record.
                SentLinkRecord? local = null;
                try { local = store?.Find(t.TransferId, t.CreatedAt); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                { Diag.Warn("Couldn't read this PC's sent links store", ex); }
                // The verification result travels with the receipt, so a signature that doesn't
                // check still leads to a saved receipt.
                return new EvidenceReceipt(signed, local, ReceiptVerifier.Verify(signed, keys), evidence.KeysUrl);
            });
            var signatureOk = onFile.SignatureChecked;
            // A failed check is logged and shown as a problem in the status, but saving goes
            // ahead.
            if (!signatureOk)
                Diag.Warn("Sent links: the evidence receipt for transfer " + t.TransferId + " didn't check against the published keys.");
            var when = DateTime.Now;
            var reference = Reference(t.TransferId);
            // The suggested name takes at most the first 8 characters of the public id; a shorter
            // id is used whole.
            var b = SavedFiles.ReceiptName(when, reference, false, t.PublicId?[..Math.Min(8, t.PublicId.Length)]) + ".pdf";
            // The PDF is built before the save dialog opens, so the callback only has to write
            // files.
            var bytes = onFile.ToPdf(appLabel, DateTime.UtcNow);
            var saved = UserFiles.Save(this, "Save the evidence receipt", "PDF (*.pdf)|*.pdf", UserFiles.Folders.ReceiptsFor(when), b, p =>
            {
                File.WriteAllBytes(p, bytes);
                // The JSON is written beside the PDF with the same name and a .json extension; a
                // write failure in either lands in the IO catch below.
                File.WriteAllText(Path.ChangeExtension(p, ".json"), onFile.ToJson());
            });
            // A null path is reported as not saved and skips the log entry.
            if (saved is null) { Status("Not saved."); return; }
            var jsonName = Path.ChangeExtension(saved, ".json")!;
            Diag.Info("Sent links: evidence receipt saved for transfer " + t.TransferId + " (file list " + onFile.FileList + ", signature checked " + signatureOk + ").");
            Status($"Saved {Path.GetFileName(saved)}, and {Path.GetFileName(jsonName)} beside it for checking the signature."
                + (signatureOk ? "" : " The signature couldn't be checked just now; the receipt says so."), !signatureOk);
        }
        catch (CloudException ex) { Status(ex.Message, true); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Status("The receipt couldn't be saved there: " + ex.Message, true); }
        finally { UpdateButtons(); }
    }

    private void CopyNote()
    {
        // Does nothing when no link is selected or no opened note comes back for it.
        if (Selected is not { } t || DisclosureRecord.OpenedNote(t) is not { } note) return;
        Clipboard.SetText(note);
        Status("Copied: " + note);
    }

    private void SaveNote()
    {
        if (Selected is not { } t || DisclosureRecord.OpenedNote(t) is not { } note) return;
        // Saved under the practice's reference for the link, which may be null.
        var saved = UserFiles.SaveRecord(this, "Opened note", Reference(t.TransferId), note);
        Status(saved is null ? "Not saved." : "Saved " + Path.GetFileName(saved) + ".");
    }

    /// <summary>The practice's activity reference for a link, looked up by its id in this PC's index.</summary>
    private string? Reference(Guid id)
    {
        // Null when no lookup was set or it couldn't be read.
        try { return ReferenceOf?.Invoke(id); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Diag.Warn("Couldn't read the recent activity", ex); return null; }
    }

    private async Task RevokeAsync()
    {
        if (Selected is not { } t) return;
        // The question gives when the link was sent and whether it was downloaded; No is the
        // default button, so pressing Enter doesn't revoke.
        if (MessageBox.Show(this, RevokeLink.Question(t.CreatedAt.ToLocalTime(), RevokeLink.Downloaded(t)), Text,
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
        // Disabled while the request runs; after a success the reload sets it again from the
        // refreshed list, and after a cloud failure UpdateButtons does.
        btnRevoke.Enabled = false;
        try
        {
            await Task.Run(() => cloud.RevokeTransferAsync(t.TransferId, CancellationToken.None));
            Diag.Info("Sent links: transfer " + t.TransferId + " revoked by staff.");
            await LoadAsync();
            // Written after the reload so it replaces the status message the reload set.
            Status("Revoked. The link no longer works.");
        }
        catch (CloudException ex) { Status(ex.Message, true); UpdateButtons(); }
    }

    private void Status(string text, bool problem = false)
    {
        lblStatus.Text = text;
        // Problems show in the warning colour and everything else in the usual Slate.
        lblStatus.ForeColor = problem ? Look.WarnInk : Look.Slate;
    }
}
