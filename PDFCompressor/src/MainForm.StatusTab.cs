/*
 * Keeps the tray window's Status tab and menu in step with the server and with what is stored on
 * this PC. Transfers in and out are fetched, paired with their local records by id, ordered into
 * cards, and repainted only when a cheap text snapshot of their upload states changes. Recent
 * activity is merged from the local store and the server's send and request lists, then photo ID
 * checks and records in are refreshed after it, in that order. Staff actions (transfer buttons,
 * approving photo ID, revoking a link) first check that no other form is open, then force a
 * refresh. The print folder watcher is rebuilt from settings each time it is started.
 */
using System.Security.Cryptography;
using ZensaVik.Contracts;
using ZensaVik.Core;
using ZensaVik.Platform.Windows;

namespace PDFCompressor;

/// <summary>The tray app. Sign in once; after that it just goes quiet in the tray and every scan,
/// print and transfer from then on lands in ZensaVik's inbox on its own. No windows to get wrong.</summary>
internal sealed partial class MainForm : Form
{
    /// <summary>Refreshes Status while it's open, so an upload beginning or finishing shows without clicking anything. Repainting is
    /// what used to make the page jump around on its own, so this only touches it when something has actually changed.</summary>
    private void FollowSends()
    {
        // Only repaints while the window is visible with page at 9 and there is at least one
        // request out to follow; otherwise the timer tick does nothing.
        if (!Visible || page != StartPage || recordsOut.Count == 0 || cloud.RecordsOut == null) return;
        // Compares against the snapshot saved by the last repaint, so an unchanged upload state
        // costs one store load and no repaint.
        if (SendStates() != sendStates) ShowStatusTransfers();
    }

    private void ShowStatusTransfers()
    {
        var now = DateTime.UtcNow;
        var cards = new List<ActivityPanel.TransferCard>();

        if (recordsAvailable)
        {
            // An absent records store gives an empty list, so each card just gets a null Local.
            var ins = cloud.RecordsTransfers?.Load() ?? [];
            foreach (var transfer in recordsIn.Where(t => t.IsMine))
            {
                // Pairs each server transfer with its local record by TransferId; Local stays null
                // when this PC holds none.
                var source = new TransferInSource { Server = transfer, Local = ins.FirstOrDefault(l => l.TransferId == transfer.TransferId) };
                cards.Add(new ActivityPanel.TransferCard(TransferDashboard.In(transfer, source.Local, now), source));
            }
        }
        if (cloud.RecordsOutAvailable)
        {
            var outs = cloud.RecordsOut?.Load() ?? [];
            foreach (var request in recordsOut)
            {
                // Pairs by RequestId, and the card is told whether this request is the one
                // currently being auto-sent.
                var source = new TransferOutSource { Server = request, Local = outs.FirstOrDefault(l => l.RequestId == request.RequestId) };
                cards.Add(new ActivityPanel.TransferCard(
                    TransferDashboard.Out(request, source.Local, cloud.RecordsOutSending == request.RequestId, now), source));
            }
        }

        // Order sorts the rows only, so each sorted row is mapped back to the card that holds it
        // (the first card whose Row equals it).
        statusPanel.ShowTransfers(TransferDashboard.Order(cards.Select(c => c.Row)).Select(r => cards.First(c => c.Row == r)).ToList());
        // Saving the snapshot here means FollowSends won't repaint again until an upload state
        // actually moves.
        sendStates = SendStates();
    }

    private async Task RefreshRecordsInAsync()
    {
        if (!recordsAvailable || cloud.Licence == null) return;
        // On failure the previous recordsIn is kept and still shown, so the cards don't empty on a
        // network hiccup.
        try { recordsIn = await Task.Run(() => cloud.RecordsTransferListAsync(CancellationToken.None)); }
        catch (Exception ex) when (ex is CloudException or HttpRequestException) { Diag.Warn("Couldn't check records in for Status", ex); }
        ShowStatusTransfers();
    }

    /// <summary>
    /// Built once on first use and cached, so all later button and menu actions share one instance.
    /// </summary>
    private TransferRowActions TransferActionsFor() => transferActions ??= new TransferRowActions(this, settings, cloud,
        () => CheckReceivedAsync(),
        owner => OpenReceivedOverAsync(owner),
        (text, problem) => statusPanel.ShowNotice(text, problem));

    private void WireStatusTransfers()
    {
        // Every action from a transfer card goes through RunTransferAsync, which refuses to run
        // while another is busy or a dialog is open.
        statusPanel.TransferAction += async (row, source) => await RunTransferAsync(() => TransferActionsFor().ActAsync(row, source));
        statusPanel.TransferMore += (menu, source) => TransferActionsFor().FillMore(menu, source, run => RunTransferAsync(run));
        // The timer drives FollowSends, which reads only local state and never calls the server.
        followSends.Tick += (_, _) => FollowSends();
        followSends.Start();
    }

    private async Task RunTransferAsync(Func<Task<(string text, bool problem)?>> run)
    {
        // Silently ignores the click while a transfer action is running, while any second form is
        // open, or when CheckAccess fails.
        if (transferBusy || Application.OpenForms.Count > 1 || !CheckAccess()) return;
        transferBusy = true;
        try
        {
            // Clears the old notice first so a stale message doesn't sit beside the new result.
            statusPanel.ShowNotice(null, false);
            var said = await run();
            var problem = await RefreshTransfersAsync();
            // The action's own message wins; a refresh problem is shown only when the action said
            // nothing.
            if (said is { } s) statusPanel.ShowNotice(s.text, s.problem);
            else if (problem != null) statusPanel.ShowNotice(problem, problem: true);
        }
        finally { transferBusy = false; }
    }

    private async Task<string?> RefreshTransfersAsync()
    {
        // Each failing list adds its own sentence, e.g. both failing gives "Couldn't check records
        // in (a). Couldn't check records out (b)."; no failures returns null.
        var problems = new List<string>();
        if (recordsAvailable && cloud.Licence != null)
        {
            try { recordsIn = await Task.Run(() => cloud.RecordsTransferListAsync(CancellationToken.None)); }
            catch (Exception ex) when (ex is CloudException or HttpRequestException) { problems.Add("Couldn't check records in (" + ex.Message + ")."); }
        }
        // A retired PC doesn't fetch records out, so the last list stays on screen.
        if (cloud.RecordsOutAvailable && !cloud.Retired)
        {
            try { recordsOut = await Task.Run(() => cloud.RecordsOutListAsync(CancellationToken.None)); }
            catch (Exception ex) when (ex is CloudException or HttpRequestException) { problems.Add("Couldn't check records out (" + ex.Message + ")."); }
        }
        ShowStatusTransfers();
        UpdateStartTiles();
        return problems.Count > 0 ? string.Join(" ", problems) : null;
    }

    /// <summary>What each transfer the server holds live is doing with its upload, for telling the auto-send has noticed it. Status
    /// doesn't change while a file goes up, so without this an upload that takes a while looks exactly like one that never started.</summary>
    private string SendStates()
    {
        // Returns an empty string when there is nothing out, which a populated snapshot never
        // equals.
        if (cloud.RecordsOut == null || recordsOut.Count == 0) return "";
        var local = cloud.RecordsOut.Load();
        // One entry per request in list order, comma-joined; with two requests where only the
        // second has a local record the result is "-," followed by that record's state.
        return string.Join(",", recordsOut.Select(r =>
        {
            var l = local.FirstOrDefault(l => l.RequestId == r.RequestId);
            return l == null ? "-" : RecordsAutoSend.State(l, r.Status, cloud.RecordsOutSending == r.RequestId, DateTime.UtcNow);
        }));
    }

/// <summary>Brings ZensaVik forward on Status (the activity and transfers tab).</summary>
    private void ShowStatusTab(string tab)
    {
        ShowFromTray();
        if (running) return;
        GoHome();
        statusPanel.SelectTab(tab);
    }

    /// <summary>What we already know about, shown straight away rather than after a round trip.</summary>
    private void ShowActivityLocal()
    {
        var items = ActivityJoin.Merge(activityStore.Load(), null, null, DateTime.UtcNow).Items;
        ShowActivity(ActivityJoin.Latest(items, CleanPage), activityNote);
    }

    /// <summary>
    /// Re-reads the server status of everything we've sent. Refreshed at most once a minute, and not at
    /// all while another refresh is in flight, so opening Status does not stampede the server.
    /// </summary>
    private async Task RefreshActivityAsync(bool force = false)
    {
        // Unforced calls within a minute return at once, e.g. one arriving 40 seconds after the
        // last check; a call during a running refresh always returns.
        if (activityBusy || (!force && DateTime.UtcNow - activityCheckedAt < TimeSpan.FromMinutes(1))) return;
        activityBusy = true;
        try
        {
            var local = activityStore.Load();
            var visible = ActivityJoin.Latest(local, CleanPage);

            IReadOnlyList<TransferSummary>? transfers = null;
            IReadOnlyList<DocumentRequestSummary>? requests = null;
            string? note = null;
            // With nothing visible no server call is made and the note stays null.
            if (visible.Count > 0)
            {
                if (cloud.Retired) note = "This PC can only collect now. Showing the last known status.";
                else if (!settings.IsActivated || cloud.Licence == null) note = "Not activated. Showing the last known status.";
                else
                {
                    var since = ActivityJoin.Since(visible, DateTime.UtcNow);
                    var failed = false;

                    // Each list is fetched only if some visible item needs it: sends need the
                    // transfer list, everything else the request list.
                    if (visible.Any(i => i.IsSend))
                    {
                        try { transfers = await Task.Run(() => cloud.TransfersAsync(since, CancellationToken.None)); }
                        catch (Exception ex) when (ex is CloudException or CryptographicException) { failed = true; }
                    }
                    if (visible.Any(i => i.IsSend == false))
                    {
                        try { requests = await Task.Run(() => cloud.RequestsAsync(false, CancellationToken.None, since)); }
                        catch (Exception ex) when (ex is CloudException or CryptographicException) { failed = true; }
                    }
                    // Either failure sets the note, but a list that did arrive is still merged.
                    if (failed) note = "Can't reach ZensaVik. Showing the last known status.";
                }
            }

            // Stamped even after a failure, so the next unforced retry waits the full minute.
            activityCheckedAt = DateTime.UtcNow;
            activityNote = note;

            await RefreshPhotoIdAsync();
            var photoIds = photoIdWaiting.Select(p => p.TargetId).ToHashSet();
            // Per target, "failed" beats "name_differs", which beats "verified"; a target with one
            // of each of the first two shows "failed".
            var photoStates = photoIdWaiting.GroupBy(p => p.TargetId).ToDictionary(
                g => g.Key,
                g => g.Any(p => p.Status == "failed") ? "failed"
                    : g.Any(p => p.Status == "name_differs") ? "name_differs" : "verified");

            ActivityJoin.Result? result = null;
            IReadOnlyList<ActivityItem> updated;
            try
            {
                // The merge runs inside the store update so it works on what is saved at that
                // moment; result is captured for NewlyOpened below.
                updated = activityStore.Update(saved => (result = ActivityJoin.Merge(saved, transfers, requests, DateTime.UtcNow,
                    photoIds, photoStates)).Items);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException)
            {
                // Couldn't save them, so show what we have found rather than nothing.
                Diag.Warn("Couldn't save the recent activity", ex);
                // Falls back to merging the copy loaded at the start, so the screen still shows
                // the server's news.
                updated = (result = ActivityJoin.Merge(local, transfers, requests, DateTime.UtcNow, photoIds, photoStates)).Items;
            }

            ShowActivity(ActivityJoin.Latest(updated, CleanPage), note);
            // Records in are refreshed after activity and photo ID, and repaint the transfer cards
            // themselves.
            await RefreshRecordsInAsync();
            NotifyOpened(result.NewlyOpened);
        }
        finally { activityBusy = false; }
    }

    /// <summary>Opening an item sends you to where that item is dealt with: a photo ID is approved, a send shows its links, and
    /// anything received is opened.</summary>
    private async void OpenActivity(ZensaVik.Core.ActivityItem item)
    {
        // Any other open form (a dialog) blocks opening an item.
        if (Application.OpenForms.Count > 1) return;

        if (item.Status == "photo_id_failed") { ShowPhotoIdFailed(); return; }
        if (item.Status is "photo_id" or "photo_id_name")
        {
            // A photo ID item with no check left to decide falls through and opens like an
            // ordinary item.
            var check = photoIdWaiting.FirstOrDefault(p => p.TargetId == item.Id && ToDecide(p));
            if (check != null) { await ApprovePhotoIdAsync(check, PhotoIdExpected.From(item)); return; }
        }

        if (item.IsSend) OpenSentLinks(item.Id);
        else await OpenReceivedAsync(item.Id);
        // Forced so the list reflects whatever was just done, ignoring the one-minute limit.
        await RefreshActivityAsync(force: true);
    }

    /// <summary>Whether there are any photo ID checks to decide, and saying so. The menu only offers it when there is one. A check the
    /// patient failed isn't one of them: the patient got their reason, and there's nothing for you to decide.</summary>
    private async Task RefreshPhotoIdAsync()
    {
        // All of these must hold to ask the server; otherwise the list is cleared below.
        if (cloud.PhotoIdOffered && !cloud.Retired && settings.IsActivated && cloud.Licence != null && WindowsPlatform.StaffKeys.Registration != null)
        {
            try
            {
                var fetched = (await Task.Run(() => cloud.PhotoIdChecksAsync(CancellationToken.None))).ToList();
                // Not rung while this window is in front.
                var foreground = Visible && WindowState != FormWindowState.Minimized && Form.ActiveForm != null;
                var now = fetched.Count(ToDecide);
                var was = photoIdWaiting.Count(ToDecide);
                // Every fetched check that isn't to decide is a failed one, so the difference
                // counts failures.
                var nowFailed = fetched.Count - now;
                var wasFailed = photoIdWaiting.Count - was;
                // A new failure takes priority over new checks for the single notification, but
                // both are logged independently below.
                if (settings.Notifications && !foreground && nowFailed > wasFailed) Notify(NotificationText.PhotoIdFailed(nowFailed), "open");
                else if (settings.Notifications && !foreground && now > was) Notify(NotificationText.PhotoIdChecks(now), "open");
                if (now > was) Log(now + " photo ID check(s) to approve: Menu > Approve photo ID.");
                if (nowFailed > wasFailed) Log(nowFailed + " photo ID check(s) failed: the date of birth didn't match. Nothing was released.");
                photoIdWaiting = fetched;
            }
            catch (Exception ex) when (ex is CloudException or CryptographicException) { /* Not reaching the server must not lose the last list. */ }
        }
        else if (photoIdWaiting.Count > 0) photoIdWaiting = [];
        var count = photoIdWaiting.Count(ToDecide);
        // The menu item appears only when at least one check can be decided.
        menuPhotoId.Visible = count > 0;
        menuPhotoId.Text = "Approve photo ID (" + count + ")...";
    }

    /// <summary>A check the patient can still pick up. Once one has failed there is nothing for you to decide: the patient got their reason.</summary>
    private static bool ToDecide(PhotoIdWaiting p) => p.Status != "failed";

    private void ShowPhotoIdFailed() => MessageBox.Show(this,
        "The date of birth on their ID doesn't match the details you entered. Nothing was released." + Environment.NewLine + Environment.NewLine +
        "It may be the wrong person. Check the mobile or email you used, then send a new link.",
        "Photo ID failed", MessageBoxButtons.OK, MessageBoxIcon.Warning);

    private async Task ApprovePhotoIdAsync(PhotoIdWaiting check, PhotoIdExpected expected)
    {
        // A records transfer is approved against the details recorded for it, not the ones the link carried.
        if (check.Kind != "link")
        {
            // Without records details for that target the expected details passed in are kept.
            var records = cloud.RecordsTransfers?.ForConsent(check.TargetId);
            if (records != null) expected = new PhotoIdExpected(records.PatientName, PhotoIdExpected.Iso(records.DateOfBirth), records.PatientName);
        }

        // Modal, and disposed when it closes, before the forced refresh.
        using (var form = new PhotoIdForm(cloud, check, expected, MyName(), settings.Words.Terms.SubjectLabel)) form.ShowDialog(this);

        await RefreshActivityAsync(force: true);
    }

    private async Task ApproveNextPhotoIdAsync()
    {
        if (Application.OpenForms.Count > 1) return;
        await RefreshPhotoIdAsync();
        // Failed checks are skipped; only one the patient can still pick up is offered.
        var check = photoIdWaiting.FirstOrDefault(ToDecide);
        if (check == null) { MessageBox.Show(this, "No photo ID checks are waiting for you.", AppName); return; }
        // A link check is matched to a stored send, any other kind to a stored request, by the
        // check's TargetId.
        await ApprovePhotoIdAsync(check, PhotoIdExpected.From(activityStore.ItemOf(check.Kind == "link" ? "send" : "request", check.TargetId)));
    }

    /// <summary>Revoking from the list asks first, because the patient's link stops working the minute it goes.</summary>
    private async Task RevokeFromActivityAsync(ActivityItem item)
    {
        // Does nothing when a dialog is open or RevokeLink doesn't offer revoking this item now.
        if (Application.OpenForms.Count > 1 || !RevokeLink.Offered(item, DateTime.UtcNow)) return;
        if (cloud.Licence == null)
        {
            MessageBox.Show(this, "Activate ZensaVik to revoke a link (Menu > Activate ZensaVik).", AppName, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        var opened = RevokeLink.Downloaded(item);
        // A time stored without a kind is treated as UTC so the local time in the question isn't
        // shifted twice.
        var at = item.At.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(item.At, DateTimeKind.Utc) : item.At;
        // No is the default button, so pressing Enter doesn't revoke.
        var answer = MessageBox.Show(this, RevokeLink.Question(at.ToLocalTime(), opened),
            AppName, MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
        if (answer != DialogResult.Yes) return;

        // If the server refuses or can't be reached, the message is shown and nothing is changed
        // locally.
        try { await Task.Run(() => cloud.RevokeTransferAsync(item.Id, CancellationToken.None)); }
        catch (Exception ex) when (ex is CloudException or CryptographicException)
        {
            MessageBox.Show(this, ex.Message, AppName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        Diag.Info("Recent activity: transfer " + item.Id + " revoked by staff.");
        // Marks only the item with the same kind and id as revoked, so the list shows it at once
        // without waiting for the server.
        try { activityStore.Update(now => now.Select(i => i.Kind == item.Kind && i.Id == item.Id ? i with { Status = "revoked", StatusAt = DateTime.UtcNow } : i)); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException) { Diag.Warn("Couldn't save the recent activity", ex); }
        // Repaints from the store before the forced server refresh, which may take a while.
        ShowActivityLocal();
        await RefreshActivityAsync(force: true);
    }

// ---- The print folder behind Send by print --------------------------------------------------------

/// <summary>What the shared print folder is: the one in the settings, or the default.</summary>
    private string PrintFolderPath => settings.PrintFolder.Length > 0 ? settings.PrintFolder : WindowsInstall.Folders.DefaultPrintFolder;

    private void StartPrintFolder()
    {
        // Disposing the old watcher first means a restart never leaves two watchers raising
        // Printed.
        printFolderWatcher?.Dispose();
        printFolderWatcher = null;
        // Stale prints are cleared even when the print folder is switched off.
        DeleteStalePrints();
        if (!settings.PrintFolderOn) return;

        printFolderWatcher = new PrintFolderWatcher(PrintFolderPath, WindowsInstall.Folders.PrintedFolder);
        printFolderWatcher.Printed += OnPrinted;
        printFolderWatcher.Problem += msg => { Log(msg); Diag.Warn("Print folder: " + msg); };
        printFolderWatcher.Start();
    }

/// <summary>Deletes the prints sent from the inbox, leaving any that are still open to try again later.</summary>
    private void DeleteSentPrints()
    {
        // Iterates over a copy because files are removed from sentPrinted inside the loop.
        foreach (var file in sentPrinted.ToList())
        {
            // A file that is already gone is just dropped from the set; one that can't be deleted
            // stays for the next call.
            try { if (File.Exists(file)) File.Delete(file); sentPrinted.Remove(file); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* still open, will try again */ }
        }
    }
}
