/*
 * Part of the main window: it brings the cloud side up at launch, runs the periodic checks and
 * keeps the start tiles, menu, status panel and notices in step with what the server reports.
 * StartCloudAsync loads or makes this PC's activation, then runs the checks in a fixed order:
 * received files (which first collects approvals and sends queued records), activity, records
 * transfers, records out, usage and hygiene. Only after that does it start the received timer.
 * Each check catches its own cloud and network errors and logs them, so one failing check doesn't
 * stop the others. Most of them finish by calling UpdateStartTiles, which rebuilds every tile from
 * the fields they share (waiting, recordsOut, recordsAvailable, photoIdWaiting, hygieneFiles).
 */
using ZensaVik.Contracts;
using ZensaVik.Core;
using ZensaVik.Platform.Windows;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Updates = ZensaVik.Core.Updates;

namespace PDFCompressor;

internal sealed partial class MainForm : Form
{
    // The server probe, activation and setup release each open a socket, and a
    // sleeping access layer can hold one far longer than the few ticks this
    // awaits before the window's message loop runs - long enough for a flash of
    // blank white before the window paints. None of this gates the window from showing.
    private async Task StartCloudAsync()
    {
        // Set before any await, so other code can tell that startup has begun even while the first
        // awaits are still pending.
        cloudStarted = true;
        // A broken saved activation is logged and startup carries on as not activated, rather than
        // the window failing to open.
        try { cloud.LoadSaved(); }
        catch (Exception ex)
        {
            Log("Couldn't read this PC's ZensaVik activation: " + ex.Message);
            Diag.Error("Reading the saved activation failed", ex);
        }
        // Access is worked out once from whatever was loaded, and again at the end once activation
        // or the licence refresh has had its say.
        UpdateAccess();

        // Activates with IT's preloaded key only when this PC isn't activated yet. On a shared
        // host the user is asked first, and only when the window is showing and wasn't started to
        // the tray. A "Not now" falls through to the licence refresh.
        if (settings.IsActivated == false && settings.PreloadedActivationKey.Length > 0
            && (WindowsPlatform.SharedHost == false
                || (Visible && AppStart.CommandLine.Tray == false
                    && Ask.Show(this, "\uE716", "Set up ZensaVik for you?",
                        "It uses one of your practice's seats. Microsoft confirms it's you.", "Set up", "Not now"))))
        {
            try
            {
                // Activation runs on the thread pool so its network and crypto work stay off the
                // UI thread; the result comes back here to log and apply.
                var info = await Task.Run(
                    () => cloud.ActivateAsync(settings.PreloadedActivationKey, Environment.MachineName, CancellationToken.None));
                Log($"This PC is now activated for {info.Name}.");
                // When activation replaced the practice details kept on this PC, the log says so
                // in the practice's own terms.
                if (cloud.LastPracticeSync.Replaced)
                    Log(PracticeAccount.ReplacedNotice(settings.Words.Terms));
                Diag.Info("Activated with the key IT preloaded in the practice file.");
                // The practice's wording may have come with the activation, so labels are
                // refreshed before the checks below use it.
                ApplyPracticeWords();
            }
            catch (Exception ex) when (ex is CloudException or System.Security.Cryptography.CryptographicException or MailSendException)
            {
                // Only cloud, crypto and mail-send failures are caught here; startup continues
                // unactivated and the key stays where it is.
                Log("Couldn't activate this PC with the key in practice.txt: " + ex.Message);
            }
        }
        else
            await RefreshLicenceAsync();

        // Access is recomputed because activation or the refresh may have changed the licence.
        UpdateAccess();
        licenceTimer.Start();
        // Records the licence and retired state as they stand after startup; the licence timer
        // compares later checks against this key.
        licenceChecked = LicenceChange.Key(cloud.Licence, cloud.Retired);
        // Set before the checks below run, marking that the startup round of checks has begun.
        startChecksRun = true;
        // Received runs first, because it also collects patient approvals and sends any approved
        // queued records.
        await CheckReceivedAsync();
        await RefreshActivityAsync(true);
        await CheckRecordsTransfersAsync();
        await CheckRecordsOutAsync();
        await CheckUsageAsync();
        await CheckHygieneAsync();
        // The received timer starts last, so its first tick can't overlap the startup round above.
        receivedTimer.Start();
    }

    // Whether the practice has used up its messages or storage this month. One
    // quiet check, so the tile can say so before anyone presses it.
    private async Task CheckUsageAsync()
    {
        // Usage is the practice's, but the licence is this PC's: a seat that hasn't
        // checked in yet has none to ask with.
        if (cloud.Licence is null)
            return;
        // Failures here are caught by type below and only logged, so a missing server never blocks
        // sending.
        try
        {
            var usage = await Task.Run(() => cloud.UsageAsync(CancellationToken.None));
            // Sets the used-up stop on recipient entry from the fresh numbers, whether or not a
            // notice follows.
            recipientPanel.SetUsedUp(RecipientCheck.UsedUp(usage));
            // Text messages running out are told first, then storage.
            if ((UsageText.Warning("SMS", usage.Sms, n => n.ToString("N0"))
                    ?? UsageText.Warning("Storage", usage.Storage, UsageText.Bytes)) is { } warning)
                ShowNotice(new Updates.Notice(warning, Updates.NoticeKind.Warning, "Usage"), () =>
                {
                    // The dialog is created only when the notice is acted on and is disposed as
                    // soon as it closes.
                    using var usageForm = new UsageForm(cloud);
                    usageForm.ShowDialog(this);
                });
        }
        catch (Exception ex) when (ex is CloudException or HttpRequestException)
        {
            // Not reaching the server isn't the practice being over its limit - sending still tries.
            Diag.Warn("Couldn't check usage", ex);
        }
    }

    // Updates only the used-up stop on the recipient entry.
    private async Task RefreshUsedUpAsync()
    {
        // Returns early on the same no-licence rule as CheckUsageAsync, but raises no notice, so
        // it can be called often without adding to the notices.
        if (cloud.Licence is null)
            return;
        // Same narrow catch as the usage check: a failed lookup leaves the current used-up stop as
        // it was.
        try
        {
            var usage = await Task.Run(() => cloud.UsageAsync(CancellationToken.None));
            recipientPanel.SetUsedUp(RecipientCheck.UsedUp(usage));
        }
        catch (Exception ex) when (ex is CloudException or HttpRequestException)
        {
            // Not reaching the server isn't the practice being over its limit - sending still tries.
            Diag.Warn("Couldn't check usage", ex);
        }
    }
    /// <summary>
    /// Walks staff through each records prompt in turn and returns the non-empty results joined
    /// with spaces. The result is an empty string when there were no prompts or every step returned
    /// empty text.
    /// </summary>
    private async Task<string?> RunRecordsStepsAsync(IWin32Window owner)
    {
        // Answered approvals are handled where queued records are sent, not here.
        var prompts = cloud.TakeRecordsPrompts(p => p.Kind != "approval_answered")
            .Where(p => cloud.RecordsTransfers?.Find(p.TransferId) is not null).ToList();
        // Each prompt adds one entry, either the form's own result or a fallback saying where it
        // now waits.
        var results = new List<string>();
        for (var i = 0; i < prompts.Count; i++)
        {
            var prompt = prompts[i];
            // The null-forgiving find relies on the filter above, which kept only prompts that
            // have a transfer on this PC.
            var local = cloud.RecordsTransfers.Find(prompt.TransferId)!;
            // Only set when there is more than one prompt: with three prompts the second form
            // shows " (2 of 3)", and a single prompt shows nothing.
            var of = prompts.Count > 1 ? $" ({i + 1} of {prompts.Count})" : "";
            // A signed consent opens the wizard to carry on. Every other kind goes to the finish
            // form.
            if (prompt.Kind == "consent_signed")
            {
                using var wizard = new RecordsWizardForm(settings, cloud, local) { PathSuffix = of };
                results.Add(wizard.ShowDialog(owner) == DialogResult.OK ? wizard.Result!
                    : $"{local.PatientName}'s consent is waiting under Status.");
            }
            else
            {
                // How far the details have come in is the server's to know; a
                // failed check asks nothing about it rather than guessing.
                RecordsTransferSummary? server = null;
                try
                {
                    // The whole list is fetched and searched by ID. If the server doesn't list
                    // this transfer, server stays null just as it does on failure.
                    var all = await cloud.RecordsTransferListAsync(CancellationToken.None);
                    server = all.FirstOrDefault(t => t.TransferId == local.TransferId);
                } catch (Exception ex) when (ex is CloudException or HttpRequestException)
                { Diag.Warn("Couldn't read the transfer's dates", ex); }
                // The finish form takes the server summary even when it is null.
                using var finish = new RecordsFinishForm(settings, cloud, local, server) { PathSuffix = of };
                results.Add(finish.ShowDialog(owner) == DialogResult.OK ? finish.Result!
                    : $"{local.PatientName}'s records are waiting under Status: finish them there.");
            }
        }
        // Empty results are dropped from both the log and the returned text, so cancelled or
        // silent steps add no blank entries.
        foreach (var result in results.Where(r => r.Length > 0)) Log(result);
        return string.Join(" ", results.Where(r => r.Length > 0));
    }

    /// Sends practice-to-practice transfers after every patient has answered
    /// their emailed transfer form.
    private async Task SendQueuedRecordsAsync()
    {
        // Nothing to do without transfer-out on this activation, on a retired PC, or without a
        // records-out store.
        if (!cloud.RecordsOutAvailable || cloud.Retired || cloud.RecordsOut is null)
            return;
        // Answered prompts are taken before the queued send, so the notice further down can use
        // them even when nothing was queued.
        var answered = cloud.TakeRecordsPrompts(p => p.Kind == "approval_answered");
        // Read once before any await, so notifications go by whether the window was in front when
        // the check began.
        var inFront = Visible && WindowState != FormWindowState.Minimized
            && Form.ActiveForm is not null;
        // Queued means queued, not yet sent and not cleaned; only then is the server list fetched
        // and the send attempted.
        if (cloud.RecordsOut.Load().Any(l => l.QueuedAt is not null && l.SentAt is null && l.CleanedAt is null))
        {
            IReadOnlyList<CloudClient.RecordsAutoSendResult> results;
            try
            {
                // recordsOut is refreshed first so the send, and the tiles afterwards, work from
                // the server's current list.
                recordsOut = await Task.Run(() => cloud.RecordsOutListAsync(CancellationToken.None));
                // Runs off the UI thread. If the fetch or the send fails, the early return in the
                // catch also skips the answered-patient notice below.
                results = await Task.Run(() => cloud.SendQueuedRecordsOutAsync(recordsOut, CancellationToken.None));
            }
            catch (Exception ex) when (ex is CloudException or HttpRequestException)
            { Diag.Warn("Couldn't check queued records", ex); return; }
            var sent = results.Where(r => r.State == "sent").ToList();
            // Failed results are shown only when they ask to be notified; the others are left out
            // of the log, the toast and the notice.
            var problems = results.Where(r => r.State != "sent" && r.Notify).ToList();
            foreach (var result in sent)
                Log($"Records sent to {result.FromPractice}: the patient approved, so ZensaVik sent them.");
            foreach (var result in problems)
                Log($"Records for {result.FromPractice} not sent: {result.Problem}");
            // Desktop notifications are raised only when the user allows them and the window isn't
            // in front, since the notice covers the in-front case.
            if (settings.Notifications && !inFront)
            {
                if (sent.Count > 0) Notify(NotificationText.RecordsSent(sent.Count), "open");
                if (problems.Count > 0) Notify(NotificationText.RecordsNotSent(problems.Count), "open");
            }
            // A single notice is shown, and problems win over successes: with one sent and two
            // failed, it reads "2 records transfers weren't sent."
            if (problems.Count > 0)
                ShowNotice(new Updates.Notice(
                    problems.Count == 1
                        ? $"Records for {problems[0].FromPractice} not sent: {problems[0].Problem}"
                        : $"{problems.Count} records transfers weren't sent.", Updates.NoticeKind.Warning, "Open"),
                    async () => await OpenRecordsOutAsync());
            else if (sent.Count > 0)
                ShowNotice(new Updates.Notice(
                    sent.Count == 1
                        ? $"Records sent to {sent[0].FromPractice} once the patient approved. Add the note to their file."
                        : $"{sent.Count} records transfers sent once the patients approved.", Updates.NoticeKind.Info, "Open"),
                    async () => await OpenRecordsOutAsync());
            // Tiles are redrawn only when something was attempted, because the records-out counts
            // may have changed.
            if (results.Count > 0) UpdateStartTiles();
        }

        // While another window is open, answered prompts aren't shown here.
        var answeredHere = Application.OpenForms.Count > 1 ? []
            : answered.Select(p => cloud.RecordsOut.Find(p.TransferId))
                .Where(l => l is not null && l.QueuedAt is null && l.SentAt is null
                    && l.SendProblem is null).ToList();
        // Only answers still waiting on staff count here: not queued, not sent and with no send
        // problem.
        if (answeredHere.Count > 0)
        {
            if (settings.Notifications && !inFront)
                Notify(NotificationText.PatientAnswered(answeredHere.Count), "open");
            ShowNotice(new Updates.Notice(
                answeredHere.Count == 1
                    ? "A patient answered. Carry on under Status."
                    : $"{answeredHere.Count} patients answered. Carry on under Status.",
                Updates.NoticeKind.Info, "Open"),
                async () => await OpenRecordsOutAsync());
        }
    }

    /// <summary>
    /// Refreshes the records-out list, tells the user about newly waiting requests, shares open
    /// requests with colleagues, checks the practice key registry, then shows one notice and
    /// redraws the tiles.
    /// </summary>
    private async Task CheckRecordsOutAsync()
    {
        if (!cloud.RecordsOutAvailable || cloud.Retired)
            return;
        try
        {
            recordsOut = await Task.Run(() => cloud.RecordsOutListAsync(CancellationToken.None));
        }
        catch (Exception ex) when (ex is CloudException or HttpRequestException)
        {
            // A failed fetch returns before the rest, leaving recordsOut and the waiting count as
            // they were.
            Diag.Warn("Couldn't check records requests", ex);
            return;
        }

        var waitingNow = RecordsOutReminders.Waiting(recordsOut);
        var inFront = Visible && WindowState != FormWindowState.Minimized && Form.ActiveForm is not null;
        // A negative recordsOutWaiting skips the notification, so only a rise is notified; if 2
        // were waiting and now 5 are, the notification covers 3.
        if (recordsOutWaiting >= 0 && waitingNow > recordsOutWaiting && settings.Notifications && inFront is false)
            Notify(NotificationText.RecordsOut(waitingNow - recordsOutWaiting), "open");
        // Stored even when no notification went out, so the next check compares against this
        // count.
        recordsOutWaiting = waitingNow;
        // The share and the registry check each have their own catch, so one failing doesn't stop
        // the other or the notice below.
        try
        {
            await cloud.ShareOpenRequestsAsync(CancellationToken.None);
        }
        catch (Exception ex) when (ex is CloudException or HttpRequestException)
        {
            Diag.Warn("Couldn't share records requests with colleagues", ex);
        }
        try
        {
            await cloud.CheckPracticeKeysAsync(CancellationToken.None);
        }
        catch (Exception ex) when (ex is CloudException or HttpRequestException)
        {
            Diag.Warn("Couldn't check the practice key registry", ex);
        }

        // Reminders are worked out from the server list together with this PC's saved records-out
        // entries, as of now in UTC.
        var notice = RecordsOutReminders.Notice(recordsOut, cloud.RecordsOut?.Load() ?? [], DateTime.UtcNow);
        var warning = cloud.RegistryWarning;
        // A registry warning wins over the reminder; only one of the two notices is shown.
        if (warning is not null)
            ShowNotice(new Updates.Notice(warning, Updates.NoticeKind.Warning, "Details"),
                () => PracticeKeyForm.ShowPracticeKey(this, cloud));
        else if (notice is not null)
            ShowNotice(new Updates.Notice(notice, Updates.NoticeKind.Info, "Open"), async () => await OpenRecordsOutAsync());
        UpdateStartTiles();
    }

    /// <summary>
    /// Returns a finished task so it fits the async notice actions that await it.
    /// </summary>
    private Task OpenRecordsOutAsync()
    {
        ShowStatusTab("out");
        return Task.CompletedTask;
    }

    private async Task OpenTransfersAsync()
    {
        // Does nothing while another window is open or when the access check fails.
        if (Application.OpenForms.Count > 1 || !CheckAccess())
            return;
        // With transfer-out on, the practice key is made sure of before the selector opens.
        if (cloud.RecordsOutAvailable)
            await PracticeKeyForm.EnsureAsync(this, cloud);
        bool openOtherSend;
        string? result;
        // Both answers are read inside the using block, before the form is disposed.
        using (var makeSelector = new TransferRecordsForm(settings, cloud, recordsAvailable, cloud.RecordsOutAvailable))
        {
            makeSelector.ShowDialog(this);
            openOtherSend = makeSelector.OpenOtherSend;
            result = makeSelector.Result;
        }
        // Choosing the other send path hands over straight away and skips the refresh below.
        if (openOtherSend)
        {
            OpenTransferSend();
            return;
        }
        // Checks received files and refreshes transfers after the dialog, so the status panel
        // shows what the dialog did.
        await CheckReceivedAsync();
        var outProblem = await RefreshTransfersAsync();
        // A result from the dialog is shown on the incoming tab as a plain notice. Otherwise any
        // transfers problem is shown with the flag set to true.
        if (result is not null)
        {
            statusPanel.SelectTab("in");
            statusPanel.ShowNotice(result, false);
        }
        else if (outProblem is not null)
            statusPanel.ShowNotice(outProblem, true);
    }

    // Opens a records-out link copied from the email.
    private async Task OpenRecordsOutLinkAsync(string text)
    {
        // Brings the window up from the tray first, so the messages below have a visible owner.
        ShowFromTray();
        if (Application.OpenForms.Count > 1) return;
        if (!cloud.RecordsOutAvailable)
        {
            MessageBox.Show(this, "Transfer out isn't on for this practice yet.", AppName);
            return;
        }
        // A null link means the pasted text couldn't be parsed, and the user is asked to copy the
        // whole link again.
        var link = cloud.ParseRecordsOutLink(text);
        if (link is null)
        {
            MessageBox.Show(this, "That link isn't complete. Copy the whole link from the email and try again.", AppName);
            return;
        }
        // CheckReceivedAsync is handed to the form to call, and records out is refreshed once the
        // form is done.
        await RecordsOutForm.OpenLinkAsync(this, settings, cloud, link, CheckReceivedAsync);
        await CheckRecordsOutAsync();
    }

    private async Task CheckRecordsTransfersAsync()
    {
        try
        {
            // Availability is saved even when the listing below fails, and the Doctors menu item
            // follows it.
            recordsAvailable = await Task.Run(() => cloud.RecordsTransfersAvailableAsync(CancellationToken.None));
            if (menuDoctors is not null)
                menuDoctors.Visible = recordsAvailable;
            // Tiles are redrawn before the early return, so the records tile reflects availability
            // even when nothing else is checked.
            UpdateStartTiles();
            // Listing transfers also needs this PC's staff key to be registered.
            if (recordsAvailable is false || cloud.StaffKeys?.Registration is null)
                return;
            var transfers = await Task.Run(() => cloud.RecordsTransferListAsync(CancellationToken.None));
            // Transfers marked urgent on this PC count as urgent in the reminder.
            var urgent = (cloud.RecordsTransfers?.Load() ?? [])
                .Where(t => t.Urgent).Select(t => t.TransferId).ToHashSet();
            // Urgency comes only from the flags saved on this PC, matched to the server list by
            // transfer ID.
            var notice = RecordsReminder.Notice(transfers, DateTime.UtcNow, urgent);
            if (notice is not null)
                ShowNotice(new Updates.Notice(notice, Updates.NoticeKind.Warning, "Open"),
                    () => recordsTile.PerformClick());
        }
        catch (Exception ex) when (ex is CloudException or HttpRequestException or System.Security.Cryptography.CryptographicException)
        {
            // Cloud, network and crypto failures are only logged; the tiles keep what was set
            // before the failure.
            Diag.Warn("Couldn't check records transfers", ex);
        }
    }

    // Collects anything the recipient has uploaded against a request this
    // client started, then counts what's waiting for them.
    private async Task CheckReceivedAsync()
    {
        // Nothing to collect without collection on this activation and a registered staff key.
        if (cloud.CollectUnavailable() is not null || WindowsPlatform.StaffKeys.Registration is null)
            return;
        // An outer cloud or crypto failure returns before the menu and tile updates at the end, so
        // they keep their last counts.
        try
        {
            // Collecting first - a doctor answering her patient's approval
            // request has to reach her in minutes, not on the next hour's
            // check. Best caught on its own: a failed
            // collection must not hide the files count.
            try { await Task.Run(() => cloud.CollectRecordsApprovalsAsync(CancellationToken.None)); }
            catch (Exception ex) when (ex is CloudException or HttpRequestException or IOException)
            { Diag.Warn("Couldn't collect a patient's approval", ex); }

            // The approved transfers go out before the count.
            await SendQueuedRecordsAsync();

            // The inbox is read after the queued send, so the count reflects this round.
            var inboxResponse = await Task.Run(() => cloud.InboxAsync(CancellationToken.None));

            var inbox = inboxResponse.Files.Count;
            // Logged only when the count goes up; a drop, such as after collecting, logs nothing.
            if (inbox > waiting)
                Log(inbox + " received file(s) waiting: Menu > Received.");
            // NotifyReceived gets the old count and the new one before waiting is overwritten.
            NotifyReceived(waiting, inbox);
            waiting = inbox;

        }
        catch (Exception ex) when (ex is CloudException or HttpRequestException or System.Security.Cryptography.CryptographicException)
        {
            // Received files is an optional tile - it stays blank if the cloud's not set up yet.
            return;
        }
        // The menu item, the Menu button text and its bold all follow the same count, so with 3
        // waiting they read "Received (3)..." and "&Menu (3) ▾".
        menuReceived.Text = waiting > 0 ? $"Received ({waiting})..." : "Received...";
        btnMenu.Text = waiting > 0 ? $"&Menu ({waiting}) ▾" : "&Menu ▾";
        // Bold marks waiting files; the font is rebuilt from the current one each time.
        btnMenu.Font = new Font(btnMenu.Font, waiting > 0 ? FontStyle.Bold : FontStyle.Regular);
        UpdateStartTiles();
        UpdateTray();
    }

    // The hub tiles - live state beside each one, and the photo ID checks
    // watched like Received files.
    private void UpdateStartTiles()
    {
        // Returns early until the tiles exist, since the checks can finish before the start page
        // has been built.
        if (sendTile is null)
            return;
        var words = settings.Words;
        sendTile.Detail = "Encrypt files and send securely";
        // Send is stopped by the account's access first, then by whatever
        // else blocks sending.
        sendTile.Unavailable = access.CanSend ? cloud.SendBlock()?.Short : access.Short ?? "Locked on this PC";
        requestTile.Detail = "Request files securely";
        requestTile.Unavailable = cloud.RequestsUnavailableShort();
        receivedTile.Badge = waiting > 0 ? waiting.ToString() : null;
        // A collection block's text replaces the count; otherwise the wording is singular for
        // exactly one file, as in "1 file waiting for you".
        receivedTile.Detail = cloud.CollectUnavailableShort()
            ?? (waiting > 0 ? $"{waiting} file{(waiting == 1 ? "" : "s")} waiting for you" : "Collect files sent to you");
        guideTile.Detail = "When and how to release " + words.Items;
        replyTile.Detail = "Ready-made replies";
        // What needs attention, shown in the status panel.
        var attention = new List<ActivityPanel.Attention>();
        // Only while files can be collected on this PC.
        if (waiting > 0 && cloud.CollectUnavailableShort() is null)
            attention.Add(new($"{waiting} file{(waiting == 1 ? "" : "s")} waiting for you", "Collect", true,
                async () => await OpenReceivedAsync()));
        // Failed photo ID checks first, then those waiting for approval.
        var toReview = photoIdWaiting.Count(p => !ToDecide(p));
        // Photo ID checks are split in two: those where ToDecide is false count as failed, the
        // rest as waiting for approval. With 5 waiting and 2 not to decide, that is "2 photo ID
        // checks failed" and "3 photo ID checks to approve".
        var queued = photoIdWaiting.Count - toReview;
        if (toReview > 0)
            attention.Add(new($"{toReview} photo ID check{(toReview == 1 ? "" : "s")} failed", "Review", true, ShowPhotoIdFailed));
        if (queued > 0)
            attention.Add(new(
                $"{queued} photo ID check{(queued == 1 ? "" : "s")} to approve", "Review", true,
                async () => await ApproveNextPhotoIdAsync()));
        // The attention list is rebuilt from scratch each time, so items clear once their counts
        // fall to zero.
        statusPanel.ShowAttention(attention);
        ShowStatusTransfers();
        replyTile.Unavailable = access.CanSend ? null : access.Short ?? "Locked on this PC";
        callerTile.Detail = "Find their link, then give a code";
        // A retired PC is reported before the not-activated case.
        callerTile.Unavailable = cloud.Retired ? "This PC can only collect now"
            : settings.IsActivated is false ? "Activate ZensaVik to look up a reference" : null;
        revokeTile.Detail = "Emergency stop and void";
        recordsTile.Detail = "Ask a previous practice for records";
        recordsOutTile.Detail = RecordsOutReminders.Detail(recordsOut);
        // The badge appears only when more than zero requests are waiting, and shows that number.
        recordsOutTile.Badge = RecordsOutReminders.Waiting(recordsOut) is var w and > 0 ? w.ToString() : null;
        cleanTile.Detail = $"{hygieneFiles} file{(hygieneFiles == 1 ? "" : "s")} still on this PC";
        revokeTile.Unavailable = cloud.Licence is null ? "Activate ZensaVik to see sent links" : null;
        checkTile.Detail = "Signs a file was edited or made with AI";
        // Without a licence the check tile is locked; with one, it is open only when
        // CheckFilesOnPlan is true and otherwise shows CheckFilesPlans.
        checkTile.Unavailable = cloud.Licence is null ? "Activate ZensaVik to check files"
            : CheckFilesOnPlan ? null : CheckFilesPlans;
        btnAssistant.Visible = settings.PrivacyAssistant;
        // Layout runs last, after all the details, badges and unavailable texts are set.
        LayoutStart();
    }
}
