/*
 * Shows three stacked lists: uploads waiting on the server for this PC, the practice's requests
 * over a chosen period, and files already saved under the received folder. LoadAsync rebuilds all
 * three in that order and is rerun by the refresh button, the period box, closing a request and a
 * successful AfterCollect. It stores the fetched inbox in a field that CollectAllAsync later
 * walks. Request actions always work on SelectedRequest, and each card's menu mirrors the enabled
 * state that UpdateRequestButtons gave the buttons. When the PC is retired, requests come from the
 * local received records instead of the service, and closing is turned off.
 */
using ZensaVik.Core;
using ZensaVik.Contracts;
using ZensaVik.Platform.Windows;
using System.Drawing;

namespace PDFCompressor;

/// <summary>Documents patients sent to this practice's ZensaVik: waiting above, and everything asked for below, with an evidence receipt per request.</summary>
sealed class ReceivedForm : Form
{
    readonly CloudClient cloud;
    readonly IReceivedFiles files;
    readonly string appLabel;
    readonly ComboBox cboPeriod;
    /// <summary>
    /// The check button stays hidden until Shown finds CheckFilesSector set, so that hook must be
    /// assigned before the form is shown.
    /// </summary>
    readonly Button btnEvidence, btnNote, btnSaveNote, btnCheck = new PillButton { Text = "Check files", Visible = false };

    /// <summary>The request to select once the list has loaded, widening the period until it shows.</summary>
    Guid? select;
    readonly CardList lstWaiting, lstRequests;
    /// <summary>
    /// One shared menu, cleared and rebuilt by whichever list raised MoreClicked, so items never
    /// leak between lists.
    /// </summary>
    readonly ContextMenuStrip more = new() { ShowImageMargin = false };
    readonly CardList lstSaved;
    readonly Button btnCollect, btnRefresh, btnClose, btnOpen, btnDelete;
    readonly Label lblStatus, lblElsewhere, lblRetired, lblNothing;
    InboxResponse? inbox;
    /// <summary>
    /// Run after a collection that saved at least one file; a non-empty returned text triggers a
    /// reload and then becomes the status line.
    /// </summary>
    public Func<IWin32Window, Task<string?>>? AfterCollect;
    public string? CheckFilesSector;
    public Func<IWin32Window, bool>? CheckFilesAllowed;
    /// <summary>
    /// Each label pairs with a day count; 0 means no start date, and the index of this array is the
    /// combo box index.
    /// </summary>
    static readonly (string Text, int Days)[] Periods = { ("Open requests", 0), ("Last 30 days", 30), ("Last 12 months", 365), ("Last 7 years", 2557) };
    public ReceivedForm(CloudClient c, IReceivedFiles received, string appLabel, Guid? select = null)
    {
        // Styling is applied on Load, after every control has been added by the constructor.
        Load += (_, _) => Modern.Apply(this);
        cloud = c;
        files = received;
        this.appLabel = appLabel;
        this.select = select;
        Text = "Received files";
        // Icon extraction failures are ignored, leaving the default form icon.
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
        Font = new Font("Segoe UI", 9.5F);
        AutoScaleMode = AutoScaleMode.Dpi;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(700, 664);

        Heading("Waiting for you", 12);
        lstWaiting = new CardList { Bounds = new Rectangle(16, 40, 668, 136), BackColor = Color.White, AccessibleName = "Waiting for you" };
        lstWaiting.MoreClicked += (item, at) =>
        {
            more.Items.Clear();
            // Mirrors the Collect all button, so the menu can't start a collection while one is
            // running or nothing is waiting.
            var all = more.Items.Add("&Collect all");
            all.Enabled = btnCollect.Enabled;
            all.Click += async (_, _) => await CollectAllAsync();
            more.Show(lstWaiting, at);
        };
        // Placed over the waiting list and brought to front so it shows inside the empty list
        // area.
        lblNothing = new Label { Text = "Nothing waiting for you.", Bounds = new Rectangle(32, 96, 636, 24), ForeColor = Look.Muted, BackColor = Color.White, TextAlign = ContentAlignment.MiddleCenter, Visible = false };
        Controls.Add(lblNothing);
        lblNothing.BringToFront();
        btnCollect = new PillButton { Text = "Collect all", Bounds = new Rectangle(16, 182, 120, 30), Font = new Font(Font, FontStyle.Bold) };
        btnRefresh = new PillButton { Text = "Check again", Bounds = new Rectangle(144, 182, 110, 30) };
        lblElsewhere = new Label { Bounds = new Rectangle(262, 186, 422, 24), ForeColor = Look.Slate };
        Controls.AddRange(new Control[] { lstWaiting, btnCollect, btnRefresh, lblElsewhere });

        Heading("Your practice's requests", 224);
        cboPeriod = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        foreach (var (Text, _) in Periods) cboPeriod.Items.Add(Text);
        // Set before the change handler is attached, so no load runs here; a request to select
        // starts at 30 days because it may no longer be open.
        cboPeriod.SelectedIndex = select is null ? 0 : 1;
        cboPeriod.Bounds = new Rectangle(534, 222, 150, 26);
        lstRequests = new CardList { Bounds = new Rectangle(16, 252, 668, 136), BackColor = Color.White, AccessibleName = "Your practice's requests" };
        btnClose = new PillButton { Text = "Close request" };
        btnEvidence = new PillButton { Text = "Evidence receipt..." };
        btnNote = new PillButton { Text = "Copy note" };
        btnSaveNote = new PillButton { Text = "Save note..." };
        foreach (var b in new[] { btnClose, btnEvidence, btnNote, btnSaveNote }) b.Visible = false;
        lblRetired = new Label { Bounds = new Rectangle(16, 390, 668, 20), ForeColor = Look.WarnInk, Visible = false };
        lstRequests.ActionClicked += async item =>
        {
            // Matches the card's action from Card: copy the note once anything was collected,
            // otherwise close; both act on the selected request.
            if (((DocumentRequestSummary)item.Tag!).FilesCollected > 0) CopyNote(); else await CloseRequestAsync();
        };
        lstRequests.MoreClicked += (item, at) =>
        {
            more.Items.Clear();
            // These items act on SelectedRequest and copy their enabled state from the buttons, so
            // they follow the last UpdateRequestButtons run.
            Add("&Copy note", btnNote.Enabled, CopyNote);
            Add("&Save note...", btnSaveNote.Enabled, SaveNote);
            Add("&Evidence receipt...", btnEvidence.Enabled, async () => await EvidenceAsync());
            more.Items.Add(new ToolStripSeparator());
            Add("C&lose request", btnClose.Enabled, async () => await CloseRequestAsync());
            more.Show(lstRequests, at);
        };
        Controls.AddRange(new Control[] { cboPeriod, lstRequests, btnClose, btnEvidence, btnNote, btnSaveNote, lblRetired });

        Heading("Saved on this PC", 412);
        Controls.Add(new Label { Text = "Once a document is in the clinical or practice software, delete the copy here.", Location = new Point(16, 438), Size = new Size(668, 20), ForeColor = Look.Slate });
        lstSaved = new CardList { Bounds = new Rectangle(16, 460, 668, 136), BackColor = Color.White, AccessibleName = "Saved on this PC" };
        // A saved card's Tag is the full file path, set in ShowSaved.
        lstSaved.ActionClicked += item => OpenSaved((string)item.Tag!);
        lstSaved.MoreClicked += (item, at) =>
        {
            more.Items.Clear();
            var path = (string)item.Tag!;
            more.Items.Add("&Open").Click += (_, _) => OpenSaved(path);
            // The /select switch opens Explorer with the file highlighted; a failure to start it
            // is ignored.
            more.Items.Add("&Show in folder").Click += (_, _) => { try { System.Diagnostics.Process.Start("explorer.exe", $"/select,\"{path}\""); } catch { } };
            // Offered only when a sector is configured, because CheckFolder passes
            // CheckFilesSector on without a null check.
            if (CheckFilesSector is not null) more.Items.Add("&Check files...").Click += (_, _) => CheckFolder(path);
            more.Items.Add(new ToolStripSeparator());
            more.Items.Add("&Delete...").Click += (_, _) => DeleteSaved();
            more.Show(lstSaved, at);
        };
        btnOpen = new PillButton { Text = "Open folder", Bounds = new Rectangle(16, 602, 110, 30) };
        btnDelete = new PillButton { Text = "Delete", Bounds = new Rectangle(134, 602, 100, 30) };
        btnCheck.Bounds = new Rectangle(242, 602, 110, 30);
        btnCheck.Click += (_, _) => { if (lstSaved.SelectedCard is { } card) CheckFolder((string)card.Tag!); };
        Controls.AddRange(new Control[] { lstSaved, btnOpen, btnDelete, btnCheck });

        // Shares the bottom row with the buttons; Shown narrows it to the right when the check
        // button becomes visible.
        lblStatus = new Label { Bounds = new Rectangle(244, 604, 340, 50) };
        var close = new PillButton { Text = "Close", DialogResult = DialogResult.Cancel, Size = new Size(90, 30), Location = new Point(594, 626) };
        Controls.AddRange(new Control[] { lblStatus, close });
        // Escape closes the form through this button.
        CancelButton = close;
        btnCollect.Click += async (_, _) => await CollectAllAsync();
        btnRefresh.Click += async (_, _) => await LoadAsync();
        btnClose.Click += async (_, _) => await CloseRequestAsync();
        btnEvidence.Click += async (_, _) => await EvidenceAsync();
        btnNote.Click += (_, _) => CopyNote();
        btnSaveNote.Click += (_, _) => SaveNote();
        lstRequests.SelectedIndexChanged += (_, _) => UpdateRequestButtons();
        cboPeriod.SelectedIndexChanged += async (_, _) => await LoadAsync();
        // The folder is created first so Explorer always has something to open, even before any
        // collection.
        btnOpen.Click += (_, _) => { Directory.CreateDirectory(files.Folder); Shell.OpenFolder(files.Folder); };
        btnDelete.Click += (_, _) => DeleteSaved();
        Shown += async (_, _) =>
        {
            // The status label is moved and narrowed so it doesn't cover the newly shown check
            // button.
            if (CheckFilesSector is not null) { btnCheck.Visible = true; lblStatus.Bounds = new Rectangle(362, 604, 222, 50); }
            // Old received records are pruned before the first load; a file error is only logged
            // so the form still loads.
            try { cloud.ReceivedRecords?.Prune(DateTime.UtcNow); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { Diag.Warn("Couldn't prune the received records", e); }
            await LoadAsync();
        };
        // Sets the initial state with no selection: every request button is disabled.
        UpdateRequestButtons();
    }

    /// <summary>
    /// Adds an item to the shared menu with a given enabled state; the action runs on click.
    /// </summary>
    void Add(string text, bool enabled, Action act)
    {
        var item = more.Items.Add(text);
        item.Enabled = enabled;
        item.Click += (_, _) => act();
    }

    /// <summary>
    /// Close needs a request that is open or submitted and a PC that isn't retired; the note
    /// buttons need at least one file collected.
    /// </summary>
    void UpdateRequestButtons()
    {
        var r = SelectedRequest;
        btnClose.Enabled = r is not null && !cloud.Retired && (r.Status == "open" || r.Status == "submitted");
        btnEvidence.Enabled = r is not null;
        btnNote.Enabled = btnSaveNote.Enabled = r is not null && r.FilesCollected > 0;
    }

    /// <summary>
    /// Section headings share one style and a fixed left margin; only the vertical position varies.
    /// </summary>
    void Heading(string text, int y) => Controls.Add(new Label { Text = text, Location = new Point(16, y), AutoSize = true, Font = Look.Section, ForeColor = Look.Navy });

    /// <summary>
    /// Math.Max turns a SelectedIndex of -1 into the first period, so no selection behaves as 0
    /// days.
    /// </summary>
    int Days => Periods[Math.Max(0, cboPeriod.SelectedIndex)].Days;
    DocumentRequestSummary? SelectedRequest => lstRequests.SelectedCard?.Tag as DocumentRequestSummary;

    void ShowRetired()
    {
        lblRetired.Visible = cloud.Retired;
        // The collect deadline is added only when CollectUntil has a value, shown in local time as
        // day and month.
        lblRetired.Text = "This PC was removed from the practice, so it can only collect" + (cloud.CollectUntil is { } until ? ", until " + until.ToLocalTime().ToString("d MMM") : "") + ".";
    }

    /// <summary>
    /// Refreshes the saved list first so it stays current even when the service can't be reached.
    /// </summary>
    async Task LoadAsync()
    {
        ShowSaved();
        // A non-null reason means nothing can be collected now: the reason is shown, every action
        // is disabled and no request is sent.
        if (cloud.CollectUnavailable() is { } unavailable)
        {
            Status(unavailable, true);
            btnCollect.Enabled = btnClose.Enabled = btnEvidence.Enabled = btnNote.Enabled = btnSaveNote.Enabled = false;
            return;
        }
        Status("Checking...", false);
        ShowRetired();
        try
        {
            var requests = new List<DocumentRequestSummary>();
            // Period 0 sends true and no start date; for example 30 days sends false and a start
            // 30 days before now in UTC.
            DateTime? since = Days == 0 ? null : DateTime.UtcNow.AddDays(-Days);
            if (!cloud.Retired)
                try { requests = await Task.Run(() => cloud.RequestsAsync(Days == 0, CancellationToken.None, since)); }
                catch (CloudException) when (cloud.Retired) { ShowRetired(); }
            // Retired PCs list their own records, going back 30 days when the period has no start
            // date.
            if (cloud.Retired) requests = OwnRequests(since ?? DateTime.UtcNow.AddDays(-30));
            lstRequests.BeginUpdate();
            lstRequests.Items.Clear();
            foreach (var r in requests) lstRequests.Items.Add(Card(r));
            lstRequests.EndUpdate();
            // When the wanted request isn't listed, raising the period index runs LoadAsync again
            // through the change handler, so this pass returns early and the newer pass loads the
            // inbox; after the widest period finds nothing, the wish is dropped.
            if (select is { } want)
            {
                var index = lstRequests.Items.Cast<CardItem>().ToList().FindIndex(i => ((DocumentRequestSummary)i.Tag!).RequestId == want);
                if (index >= 0) { select = null; lstRequests.SelectedIndex = index; }
                else if (cboPeriod.SelectedIndex < Periods.Length - 1) { cboPeriod.SelectedIndex++; return; }
                else select = null;
            }
            UpdateRequestButtons();
            // Kept in the field because CollectAllAsync collects against this inbox, not a fresh
            // one.
            inbox = await Task.Run(() => cloud.InboxAsync(CancellationToken.None));
            lstWaiting.Items.Clear();
            var types = await cloud.DocumentTypesAsync(CancellationToken.None);
            foreach (var file in inbox.Files)
            {
                // Falls back to the raw type code when the type list has no matching label.
                var label = types.FirstOrDefault(t => t.Code == file.DocumentType)?.Label ?? file.DocumentType;
                lstWaiting.Items.Add(new CardItem { Title = label, Status = "Waiting", Tone = Tone.Amber, Tag = file,
                    Line = $"Uploaded {file.UploadedAt.ToLocalTime():d MMM h:mm tt}  ·  {file.CiphertextBytes / 1024 + 1} KB" });
            }
            // Lists other devices with files waiting, for example "2 more waiting for you on X; 1
            // more waiting for you on Y".
            lblElsewhere.Text = inbox.Elsewhere.Count == 0 ? "" : string.Join("; ", inbox.Elsewhere.Select(w => $"{w.Files} more waiting for you on {w.DeviceName}"));
            btnCollect.Enabled = inbox.Files.Count > 0;
            lblNothing.Visible = inbox.Files.Count == 0;
            // One file gives "1 document waiting."; none leaves the status blank because the
            // empty-list label already says so.
            Status(inbox.Files.Count == 0 ? "" : $"{inbox.Files.Count}{(inbox.Files.Count == 1 ? " document waiting." : " documents waiting.")}", false);
        }
        catch (Exception e) when (e is CloudException or System.Security.Cryptography.CryptographicException)
        {
            // Lists filled before the failure keep what they had.
            Status(e.Message, true);
        }
    }

    /// <summary>
    /// Unknown status codes are shown as they came.
    /// </summary>
    static string StatusText(string s) => s switch { "open" => "Open", "submitted" => "Sent to you", "closed" => "Closed", "expired" => "Expired", "collected" => "Collected here", _ => s };

    static CardItem Card(DocumentRequestSummary r) => new()
    {
        Title = r.DocumentTypeLabel,
        Tag = r,
        Status = StatusText(r.Status),
        Line = $"Asked {r.CreatedAt.ToLocalTime():d MMM} by {r.RequestedBy}{(r.IsMine ? " (you)" : "")}{(r.ToLast3 is null ? "" : "  ·  mobile ending " + r.ToLast3)}  ·  {FilesText(r)}",
        Tone = r.FilesMismatched > 0 ? Tone.Red : r.Status switch { "open" => Tone.Blue, "submitted" => Tone.Amber, "collected" => Tone.Green, _ => Tone.Grey },
        Muted = r.Status is "closed" or "expired" && r.FilesWaiting == 0,
        // a collected request is resolved: the note is what's left to do, so it is the one default
        Action = r.FilesCollected > 0 ? "Copy note" : r.Status == "open" ? "Close request" : "",
        ActionPrimary = r.FilesCollected > 0
    };

    /// <summary>
    /// Waiting files take precedence; for example 0 waiting, 3 collected and 1 mismatched gives "3
    /// collected, 1 NOT matching".
    /// </summary>
    static string FilesText(DocumentRequestSummary r) =>
        r.FilesWaiting > 0 ? $"{r.FilesWaiting} waiting"
        : r.FilesMismatched > 0 ? $"{r.FilesCollected} collected, {r.FilesMismatched} NOT matching"
        : $"{r.FilesCollected} collected";

    /// <summary>The requests made from this PC while the link is retired, read from the local record folder. Every file on this PC was collected from that request, so the remaining count is zero.</summary>
    List<DocumentRequestSummary> OwnRequests(DateTime since)
    {
        try
        {
            // Missing records give an empty list; each record becomes a collected summary marked
            // as this PC's own, with nothing waiting or mismatched.
            return [.. (cloud.ReceivedRecords?.Requests(since) ?? Array.Empty<(Guid RequestId, DateTime CreatedAt, string? DocumentType, int Files)>())
                .Select(x => new DocumentRequestSummary(x.RequestId, x.DocumentType ?? "", x.DocumentType ?? "Documents", "collected", "", true, null, x.CreatedAt, x.CreatedAt, 0, x.Files, 0, 0))];
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { Diag.Warn("Couldn't read the received records", e); return []; }
    }

    async Task CollectAllAsync()
    {
        // Nothing to do until a load has fetched the inbox.
        if (inbox is null) return;
        // Disabled for the whole run so a second click can't start a parallel collection.
        btnCollect.Enabled = false;
        var problems = new List<string>();
        var mismatched = new List<string>();
        var saved = 0;
        var blocked = false;
        // Walks a copy because collected items are removed from the list inside the loop.
        foreach (var item in lstWaiting.Items.Cast<CardItem>().ToList())
        {
            var file = (InboxFile)item.Tag!;
            Status($"Collecting {item.Title}...", false);
            try
            {
                var result = await Task.Run(() => cloud.CollectAsync(file, inbox, CancellationToken.None));
                // A file counts as saved whenever a path comes back, even if its fingerprint
                // didn't match; those are reported separately below.
                if (result.SavedPath is not null)
                {
                    saved++;
                    lstWaiting.Items.Remove(item);
                    if (result.Mismatch) mismatched.Add(Path.GetFileName(result.SavedPath));
                }
                else problems.Add($"{item.Title}: {result.Problem}");
            }
            catch (Exception e) when (SavedFiles.IsBlocked(e))
            {
                // every further file would fail the same way, and the documents are still on the server
                Diag.Warn("Received: Windows blocked saving to Documents\\ZensaVik\\Received", e);
                blocked = true;
                break;
            }
            catch (Exception e) when (e is CloudException or System.Security.Cryptography.CryptographicException or IOException)
            {
                problems.Add($"{item.Title}: {e.Message}");
            }
        }
        // Shown after the loop so the user sees one message, not one per file.
        if (blocked) MessageBox.Show(this, "Windows blocked ZensaVik from saving to your Documents folder. Ask your IT to allow ZensaVik.exe in Controlled folder access. The documents are still waiting and can be collected later.", "ZensaVik", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        // Newly saved files appear in the saved list before the summary messages.
        ShowSaved();
        Status($"{saved} saved." + (problems.Count > 0 ? " Not saved: " + string.Join(" ", problems) : ""), problems.Count > 0);
        if (problems.Count > 0) MessageBox.Show(this, string.Join("\n\n", problems) + "\n\nAsk the person to send it again, or call them.", "Some documents weren't saved", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        if (mismatched.Count > 0)
        {
            Diag.Warn($"Received: {mismatched.Count} collected file(s) didn't match the uploader's fingerprint.");
            MessageBox.Show(this, string.Join("\n", mismatched) + "\n\n" + (mismatched.Count == 1 ? "This document was" : "These documents were") + " saved, but " + (mismatched.Count == 1 ? "its" : "their") + " fingerprint doesn't match what the uploader's browser reported. It may have changed after upload. Check with the sender before relying on it. The evidence receipt records this.", "Check these documents", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        // Whatever is left is the files that failed or weren't tried after a block, so Collect all
        // stays available for them.
        btnCollect.Enabled = lstWaiting.Items.Count > 0;
        lblNothing.Visible = lstWaiting.Items.Count == 0;
        string? next = null;
        // The hook runs only when something was saved; it gets this form as the owner window.
        if (saved > 0 && AfterCollect is not null) next = await AfterCollect(this);
        if (!string.IsNullOrEmpty(next))
        {
            // The status text is set after the reload because LoadAsync writes its own status.
            await LoadAsync();
            Status(next, false);
        }
    }

    async Task EvidenceAsync()
    {
        if (SelectedRequest is not { } r) return;
        // Re-enabled by UpdateRequestButtons in the finally block, on every way out.
        btnEvidence.Enabled = false;
        Status("Getting the signed record from ZensaVik...", false);
        try
        {
            RequestEvidenceReceipt receipt;
            try
            {
                // Download, parsing, key fetch, record read and signature check all run off the UI
                // thread in one task.
                receipt = await Task.Run(async () =>
                {
                    var doc = await cloud.RequestReceiptAsync(r.RequestId, CancellationToken.None);
                    // An unreadable receipt is raised as a CloudException so the catch below shows
                    // it as a service message.
                    var parsed = ReceiptVerifier.ParseRequest(doc.Jws) ??
                        throw new CloudException("The ZensaVik service sent a receipt this version can't read. Update ZensaVik.");
                    var keys = await cloud.ReceiptKeysAsync(CancellationToken.None);
                    IReadOnlyList<ReceivedRecord>? records = null; // this PC's own record of what it collected, which the list above can't always see
                    // The request's time from the signed payload is preferred to the listed one,
                    // falling back when it can't be parsed; a failed read leaves records null and
                    // the receipt is still built.
                    try { records = cloud.ReceivedRecords?.ForRequest(r.RequestId, Receipts.ParseTime(parsed.Payload.Request.CreatedAt) ?? r.CreatedAt); }
                    catch (Exception e) when (e is IOException or UnauthorizedAccessException) { Diag.Warn("Couldn't read the received records", e); }
                    return new RequestEvidenceReceipt(parsed, records, ReceiptVerifier.Verify(parsed, keys), doc.KeysUrl);
                });
                // A receipt whose signature didn't check is still offered for saving; the failure
                // is logged here and stated in the status.
                if (!receipt.SignatureChecked) Diag.Warn($"Received: the evidence receipt for request {r.RequestId} didn't check against the published keys.");

                var now = DateTime.Now;
                var reference = Reference(r.RequestId);
                // The name uses the local time, the Activity reference and the first eight hex
                // digits of the request id.
                var name = SavedFiles.ReceiptName(now, reference, true, r.RequestId.ToString("N")[..8]) + ".pdf";
                var pdf = receipt.ToPdf(appLabel, DateTime.UtcNow);
                var saved = UserFiles.Save(this, "Save the evidence receipt", "PDF (*.pdf)|*.pdf", UserFiles.Folders.ReceiptsFor(now), name,
                    p =>
                    {
                        // the signed file next to it, so anyone can retrieve and check the publisher's signature rather than only reading the pdf
                        File.WriteAllBytes(p, pdf);
                        File.WriteAllText(Path.ChangeExtension(p, ".json"), receipt.ToJson());
                    });
                // A null path means nothing was written, reported without flagging a problem.
                if (saved is null) { Status("Not saved.", false); return; }
                // Recomputed from the chosen path, matching the name the save callback used for
                // the JSON copy.
                var json = Path.ChangeExtension(saved, ".json");
                Diag.Info($"Received: evidence receipt saved for request {r.RequestId} (file list {receipt.FileList}, signature checked {receipt.SignatureChecked}).");
                // The status is coloured as a problem when the signature wasn't checked.
                Status($"Saved {Path.GetFileName(saved)}, and {Path.GetFileName(json)} beside it for checking the signature." + (receipt.SignatureChecked ? "" : " The signature couldn't be checked just now; the receipt says so."), !receipt.SignatureChecked);
            }
            catch (CloudException e) { Status(e.Message, true); return; }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // Covers file errors from the save callback, such as a folder the user can't write
                // to.
                Status("The receipt couldn't be saved there: " + e.Message, true);
                return;
            }
        }
        finally { UpdateRequestButtons(); }
    }

    /// <summary>The Activity reference recorded when the link was made, so the note and receipt can be tied to a letter without opening Activity.</summary>
    string? Reference(Guid id) { try { return cloud.Activity?.ReferenceOf("request", id); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { Diag.Warn("Couldn't read the recent activity", e); return null; } }

    /// <summary>A one-paragraph note for the patient's or client's file, using the reference recorded when the link was made.</summary>
    void SaveNote()
    {
        // Does nothing without a selected request; the note includes when the last file was
        // collected, if that is known.
        if (SelectedRequest is not { } r) return;
        var saved = UserFiles.SaveRecord(this, "Received note", Reference(r.RequestId), DisclosureRecord.ReceivedNote(r, CollectedAt(r)));
        Status(saved is null ? "Not saved." : "Saved " + Path.GetFileName(saved) + ".", false);
    }

    /// <summary>When the last file under this request was collected here, from the local record folder.</summary>
    DateTime? CollectedAt(DocumentRequestSummary r)
    {
        // The latest time among this request's "file" records; null when there are none, no record
        // store or a read error.
        try { var last = cloud.ReceivedRecords?.ForRequest(r.RequestId, r.CreatedAt).Where(x => x.Kind == "file").ToList(); if (last is { Count: > 0 }) return last.Max(x => x.At); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { Diag.Warn("Couldn't read the received records", e); }
        return null;
    }

    void CopyNote()
    {
        if (SelectedRequest is not { } r) return;
        // Stays null when no file record is found, and the note is built without a collection
        // time.
        DateTime? collectedAt = null;
        try
        {
            var last = cloud.ReceivedRecords?.ForRequest(r.RequestId, r.CreatedAt).Where(x => x.Kind == "file").ToList();
            if (last is { Count: > 0 }) collectedAt = last.Max(x => x.At);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { Diag.Warn("Couldn't read the received records", e); }
        // Clipboard.SetText raises ExternalException when the clipboard can't be taken, so the
        // user is asked to retry.
        try { Clipboard.SetText(DisclosureRecord.ReceivedNote(r, collectedAt)); Status("Received note copied. Paste it into the patient's or client's file.", false); }
        catch (System.Runtime.InteropServices.ExternalException) { Status("The note couldn't be copied. Try again.", true); }
    }

    async Task CloseRequestAsync()
    {
        if (SelectedRequest is not { } r) return;
        // Anything other than Yes cancels before any request is sent.
        if (MessageBox.Show(this, "Close this request? The link stops working. Files already uploaded can still be collected.", Text, MessageBoxButtons.YesNo) != DialogResult.Yes) return;
        // Reloads after closing so the card shows its new status and buttons.
        try { await Task.Run(() => cloud.CloseRequestAsync(r.RequestId, CancellationToken.None)); await LoadAsync(); }
        catch (CloudException e) { Status(e.Message, true); }
    }

    void ShowSaved()
    {
        // Cleared first so the list is empty, not stale, when the folder is gone.
        lstSaved.Items.Clear();
        if (!Directory.Exists(files.Folder)) return;
        // Includes files in every subfolder, newest write time first.
        foreach (var path in Directory.EnumerateFiles(files.Folder, "*", SearchOption.AllDirectories).OrderByDescending(File.GetLastWriteTime))
        {
            lstSaved.Items.Add(new CardItem
            {
                Title = Path.GetFileName(path),
                Tag = path,
                Action = "Open",
                Line = $"{Path.GetFileName(Path.GetDirectoryName(path))}  ·  saved {File.GetLastWriteTime(path):d MMM h:mm tt}"
            });
        }
    }

    void OpenSaved(string path)
    {
        // Any failure to open, whatever the exception, is shown in the status rather than raised.
        try { Shell.OpenFile(path); }
        catch (Exception e) { Status(e.Message, true); }
    }

    /// <summary>
    /// Checks every file directly in the selected file's folder, not only that file and not
    /// subfolders.
    /// </summary>
    void CheckFolder(string path)
    {
        var folder = Path.GetDirectoryName(path);
        if (folder is null || !Directory.Exists(folder)) return;
        // The optional gate can refuse, in which case nothing is shown.
        if (CheckFilesAllowed is not null && !CheckFilesAllowed(this)) return;
        // Sorted by path ignoring case so the order is stable between runs.
        var paths = Directory.EnumerateFiles(folder).OrderBy(p => p, StringComparer.OrdinalIgnoreCase).ToList();
        if (paths.Count == 0) return;
        // The folder's last write time is the point used to find received records around it.
        var saved = Directory.GetLastWriteTime(folder);
        using var form = new CheckFilesForm(paths, Path.GetFileName(folder), reference: null, CheckFilesSector!,
            records: () => cloud.ReceivedRecords?.FilesAround(saved) ?? Array.Empty<ReceivedRecord>(),
            provenance: cloud.Licence?.Provenance == true ? cloud.ProvenanceCheckAsync : null);
        form.ShowDialog(this);
    }

    void DeleteSaved()
    {
        // Acts on the selected card, not on a card whose menu was opened without selecting it.
        if (lstSaved.SelectedCard is not { } card) return;
        if (MessageBox.Show(this, $"Permanently delete {card.Title} from this PC? Only once it's in the clinical or practice software.", Text, MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
        var path = (string)card.Tag!;
        // The parent folder is removed once it has no entries left, so empty folders don't pile
        // up.
        try { File.Delete(path); var folder = Path.GetDirectoryName(path); if (folder is not null && !Directory.EnumerateFileSystemEntries(folder).Any()) Directory.Delete(folder); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { Status($"Couldn't delete {card.Title}: {e.Message}", true); }
        // Reloads even after a failure so the list matches what is on disk.
        ShowSaved();
    }

    /// <summary>
    /// Problems use the warning colour; other messages use the normal slate text.
    /// </summary>
    void Status(string text, bool problem) { lblStatus.Text = text; lblStatus.ForeColor = problem ? Look.WarnInk : Look.Slate; }
}
