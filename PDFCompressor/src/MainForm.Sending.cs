/*
 * Runs the steps around and after a send in the main window, and the app's life in the tray. A
 * finished link send goes through FinishLink: it writes the done text and the disclosure record,
 * remembers the recipient, deletes this send's printed copies, offers to remove originals, then
 * shows page 7. Tray menu items, tray clicks, notification clicks and messages from another
 * instance go through FromTray or ShowFromTray, so the window is shown before anything else opens.
 * Fields such as printedFiles, sentPrinted, keptOriginals, originalsPanel, hygieneNotice and
 * waiting carry state between these steps. The hygiene check and the clean-up dialog both set
 * settings.HygieneLastAt.
 */
using ZensaVik.Contracts;
using ZensaVik.Core;
using ZensaVik.Core.Updates;
using ZensaVik.Platform.Windows;

namespace PDFCompressor;

internal sealed partial class MainForm
{
    /// <summary>Leave the sending process without leaving the files behind to confuse it.</summary>
    private void SendAnotherWay()
    {
        // Only acts while a link exists and the form is on page 6; in any other state it returns
        // without touching the send.
        if (lastLink == null || page != SendPage) return;

        // Runs first, so any change it makes to settings.SendBy is already in place when the
        // link-send step is rebuilt below.
        MoveOffServerEmail();

        // The host is cleared before the view is disposed. The cached send and email results are
        // dropped so nothing from the abandoned attempt is reused.
        sendHost.Controls.Clear();
        sendView?.Dispose();
        sendView = null;
        lastSend = null;
        lastEmail = null;
        BuildLinkSendStep();
        sendPanel?.Start();
        UpdateNav();
    }

    /// <summary>
    /// "Let ZensaVik send it" is off for this practice: move this user's link emails
    /// to another way, and tell them where they went.
    /// </summary>
    private void MoveOffServerEmail()
    {
        // Passes the detected email app, whether each of the two mail account kinds is ready, the
        // practice address and false. A null note ends the method with nothing saved, logged or
        // shown.
        var env = new SendWays.Environment(
            EmailApp.Detect(), WindowsMailAccounts.MicrosoftReady(settings),
            WindowsMailAccounts.GoogleReady(settings), settings.PracticeEmail, false);
        var note = SendWays.MoveOffServer(settings, env);
        if (note == null) return;

        // A failed save is only logged as a warning, and the rest still runs: the send-by list and
        // summary are refilled, and the note goes to the log and a message box.
        try { settings.Save(); }
        catch (Exception e) { Diag.Warn("Couldn't save this user's settings", e); }
        Diag.Info($"Let ZensaVik send it is off for this practice: this user's link emails moved to {settings.SendBy}.");

        FillSendBy();
        UpdateSummary();
        Log(note);
        MessageBox.Show(this, note, AppName, MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    private void FinishLink()
    {
        // Reads lastLink without a null check, so this must be called only after a link send has
        // set it.
        var l = lastLink;

        // Two shapes of text. With no Mailbox it describes the secure link, adds the SMS line when
        // lastSms was sent, and picks the check wording in this order: photo_id, then any
        // PhoneCode, then signin, then signin_sms, else an SMS code. With a Mailbox it names the
        // recipient's mailbox and says no code is needed. FileCount 1 gives "1 file sent", and 3
        // gives "3 files sent". The one-record-per-document line appears only when more than one
        // file was sent.
        lblDoneText.Text =
            l.Mailbox == null
                ? $"{l.FileCount} file{(l.FileCount == 1 ? "" : "s")} sent by secure link. " +
                  "No copies were saved on this PC. Recent activity, on the right, shows when it's opened.\r\n" +
                  (lastSms?.Sent == true ? lastSms.SentLine + " " : "") +
                  (IdentityChecks.UsesSignIn(l.Check)
                      ? $"They sign in with {SignInName} for the address it went to. "
                      : "") +
                  (l.Check == "photo_id"
                      ? "They check their photo ID with Stripe. You'll be asked to approve the name and date of birth."
                      : l.PhoneCode != null
                          ? $"If they call for the code, read them this: {l.PhoneCode}"
                          : l.Check == "signin"
                              ? $"If they can't sign in, they get an SMS code on their mobile ending {l.ToLast3}."
                              : l.Check == "signin_sms"
                                  ? $"Then they enter an SMS code sent to their mobile ending {l.ToLast3}."
                                  : $"They'll get the code by SMS on their mobile ending {l.ToLast3}.") +
                  (lastFiles.Count > 1
                      ? $"\r\nOne record per document below: paste each into {settings.Words.RightFile}."
                      : "")
                : $"{l.FileCount} file{(l.FileCount == 1 ? "" : "s")} sent to {l.Mailbox}'s ZensaVik mailbox. " +
                  $"No copies were saved on this PC. Recent activity, on the right, shows when it's opened.\r\nThey open it there, with no code." +
                  (lastFiles.Count > 1
                      ? $"\r\nOne record per document below: paste each into {settings.Words.RightFile}."
                      : "");

        // Rebuilds the record, then remembers the recipient. It uses the confirmed address when
        // there is one. For the mobile it uses the typed mobile text, else the SMS mobile
        // formatted for display, else an empty string.
        txtRecord.Text = BuildDisclosureRecord();
        RememberRecipient(savedRecipients, recipientPanel.RecipientName, recipientPanel.Company,
            confirmedRecipient ?? recipientPanel.Email,
            recipientPanel.MobileText.Length > 0 ? recipientPanel.MobileText :
                lastSms != null ? Mobile.Display(lastSms.Mobile) : "", lastKind?.Code);
        // Called without await and given Log to report through, so the done page goes on without
        // waiting for it.
        SaveContactAsync(cloud, recipientPanel, confirmedRecipient ?? recipientPanel.Email, Log);

        // These copies have now gone out, and they are the largest things on a PC
        // that nobody looks at again.
        DeletePrintedCopies();

        // After a send, and nowhere else.
        ShowOriginalsOffer(SendOutcome.Sent);

        // Layout comes after the done text is set, because the label height is measured from that
        // text. Page 7 is then shown and Copy record gets focus.
        LayoutDone();
        GoTo(DonePage);
        btnCopyRecord.Select();
    }

    /// <summary>
    /// Remove the printed copies this sent, since they are the largest things on the PC
    /// and no one looks at them again.
    /// <para>
    /// Only this send's own files: an error log, a receipt or a file somebody dropped in
    /// there by hand is never touched.
    /// </para>
    /// </summary>
    private void DeletePrintedCopies()
    {
        // The delete set joins two lists: this send's paths that OwnCopies accepts for the printed
        // folder, and paths already tracked in printedFiles that belong to this send. Both
        // comparisons ignore case, so a path found by both is listed once.
        var paths = Files.Select(f => f.FilePath).ToList();
        var fromThisSend = WorkingFolders.OwnCopies(paths, WindowsInstall.Folders.PrintedFolder)
            .Union(printedFiles.Where(p => paths.Contains(p, StringComparer.OrdinalIgnoreCase)), StringComparer.OrdinalIgnoreCase)
            .ToList();

        var deleted = 0;
        foreach (var path in fromThisSend)
        {
            // Tracking is dropped before the delete is tried, so each path is handled once here. A
            // locked or denied file is added to sentPrinted instead, only if it isn't already
            // there.
            printedFiles.Remove(path);
            try
            {
                // A missing file is skipped and not counted. Example: three paths, one missing and
                // one locked, give deleted = 1 and the log reads "1 printed copy".
                if (!File.Exists(path)) continue;
                File.Delete(path);
                deleted++;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                Diag.Warn("Couldn't delete a printed copy after sending it; trying again later", e);
                if (!sentPrinted.Contains(path, StringComparer.OrdinalIgnoreCase)) sentPrinted.Add(path);
            }
        }
        if (deleted > 0) Log($"Deleted {deleted} printed cop{(deleted == 1 ? "y" : "ies")} sent in this link.");
    }

    /// <summary>When a check is due, offer to clean up files that can go.</summary>
    private async Task CheckHygieneAsync()
    {
        // Returns at once unless DataHygiene.Due finds a check due from the stored last time.
        if (!DataHygiene.Due(settings.HygieneLastAt, DateTime.UtcNow)) return;

        try
        {
            var scan = await CleanUpForm.ScanAsync(cloud, keptOriginals, originalFiles);
            var notice = DataHygiene.Notice(scan.Files, settings.HygieneLastAt, DateTime.UtcNow);
            // With no notice nothing is recorded, so HygieneLastAt stays as it was and the next
            // call scans again.
            if (notice == null) return;

            // The count and notice text are kept for the start tiles and for OpenCleanUpAsync. The
            // time is saved before the notice shows. Only IO and access errors, from the scan or
            // the save, are caught and logged; they end the check.
            hygieneFiles = scan.Files;
            hygieneNotice = notice;
            settings.HygieneLastAt = DateTime.UtcNow;
            settings.Save();
            UpdateStartTiles();
            ShowNotice(new Notice(notice, NoticeKind.Info, "Review"), async () => await OpenCleanUpAsync());
            Diag.Info($"Clean up files offered: {scan.Files} file(s).");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Diag.Warn("Checking for files to clean up failed", e);
        }
    }

    private async Task OpenCleanUpAsync()
    {
        // Returns when any other form is open, so the clean-up dialog never stacks over another
        // window.
        if (Application.OpenForms.Count > 1) return;

        using (var form = new CleanUpForm(cloud, keptOriginals))
        {
            form.ShowDialog(this);
            if (form.Result != null) Log(form.Result);
        }

        // Closing the dialog counts as a check whether or not anything was removed, so the next
        // due time runs from now.
        settings.HygieneLastAt = DateTime.UtcNow;
        try { settings.Save(); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        { Diag.Warn("Couldn't save when files were cleaned up", e); }

        hygieneFiles = 0;
        // Hides the notice only when the visible notice box is the one this clean-up raised,
        // matched by AccessibleName against the stored text. Any other notice stays up. Received
        // files are then checked again.
        if (hygieneNotice != null && noticeBox?.Visible == true && noticeBox.AccessibleName == hygieneNotice)
            HideNotice();
        hygieneNotice = null;
        UpdateStartTiles();
        await CheckReceivedAsync();
    }

    // ----------------------------------------------------- after the send: originals

    /// <summary>One kept original, or null when it can't be looked at again at all.</summary>
    private static SentOriginal? SentAs(string path)
    {
        try
        {
            // Captures the full path, size and last write time as they are now. A missing file, or
            // a path that can't be read, gives null instead of throwing.
            var info = new FileInfo(path);
            return info.Exists ? new SentOriginal(info.FullName, info.Length, info.LastWriteTimeUtc) : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        { return null; }
    }

    private void ShowOriginalsOffer(SendOutcome outcome)
    {
        // Any earlier panel is removed first. So when the setting is off or the send failed, the
        // clean page falls back to the note.
        RemoveOriginalsPanel();

        if (!settings.AskRemoveOriginals || outcome != SendOutcome.Sent) return;

        var install = WindowsInstall.Folders;
        var userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // Desktop and Documents always count as visible places. Downloads under the user profile
        // is added only when the profile path is known. The printed folder and user data go to
        // Plan as a separate list.
        var visible = new List<(string Folder, string Root)>
        {
            (install.Desktop, "Desktop"),
            (install.Documents, "Documents"),
        };
        if (userProfile.Length > 0) visible.Add((Path.Combine(userProfile, "Downloads"), "Downloads"));

        IReadOnlyList<OriginalOffer> offers;
        try
        {
            offers = OriginalFiles.Plan(lastSent, new[] { install.PrintedFolder, install.UserData },
                originalFiles, visible);
        }
        catch (Exception e)
        {
            // Any failure while planning is logged, and no offer is shown.
            Diag.Warn("Checking the original files failed", e);
            return;
        }

        // Only when something would really be deleted. Everything else keeps the files.
        if (!OriginalFiles.ShouldAsk(outcome, settings.AskRemoveOriginals, offers))
        {
            // Some files were checked, but none could be deleted: say that in the log.
            if (offers.Count > 0)
                Diag.Info("Originals: none could be deleted ("
                    + string.Join(", ", offers.GroupBy(o => o.State)
                        .Select(g => $"{g.Count()} {g.Key}")) + "); not asked.");
            return;
        }

        var deleter = new WindowsOriginalDeleter();

        // Offered originals are recorded as kept, stamped now, before the user answers. Only those
        // the results mark deleted are later removed from that record.
        keptOriginals.Add(offers.Where(o => o.Offered).Select(o => o.Sent), DateTime.UtcNow);

        // The panel's callback deletes the ticked offers through OriginalFiles.Remove with the
        // Windows deleter.
        originalsPanel = new OriginalsPanel(offers, ticked =>
            OriginalFiles.Remove(offers, ticked, originalFiles, deleter));

        originalsPanel.Decided += results =>
        {
            // Null results mean everything was kept, and only the count that could have gone is
            // logged. Otherwise the record line is rebuilt into the record, and Copy record again
            // shows only if something was deleted.
            if (results != null)
            {
                keptOriginals.Remove(results.Where(r => r.Deleted).Select(r => r.Path));
                lastOriginals = OriginalFiles.RecordLine(results);
                txtRecord.Text = BuildDisclosureRecord();
                btnCopyAgain.Visible = results.Any(r => r.Deleted);
                Log(OriginalFiles.Summary(results));
                Diag.Info($"Originals: {results.Count(r => r.Deleted)} of {results.Count} deleted" +
                          (results.Any(r => !r.Deleted)
                              ? " (kept: " + string.Join(", ", results.Where(r => !r.Deleted)
                                  .GroupBy(r => r.Reason).Select(g => $"{g.Count()} {g.Key}")) + ")."
                              : "."));
            }
            else
            {
                Diag.Info($"Originals: kept ({offers.Count(o => o.Offered)} could have been deleted).");
            }
            // Both branches lay the page out again, so Send more becomes primary once the panel is
            // answered.
            LayoutClean();
            UpdateNav();
        };

        Ui.Enlarge(originalsPanel);
        pages[CleanPage].Controls.Add(originalsPanel);
        // The panel is a row of controls: it must come first on Tab, so the keyboard
        // visits its Yes / No / checkboxes before Save again or Send more.
        originalsPanel.TabIndex = 0;
        doneButtons.TabIndex = 1;
        LayoutClean();
    }

    private void RemoveOriginalsPanel()
    {
        if (originalsPanel == null) return;
        // Detached, disposed and set to null, so LayoutClean shows the note and hides Copy record
        // again.
        pages[CleanPage].Controls.Remove(originalsPanel);
        originalsPanel.Dispose();
        originalsPanel = null;
        LayoutClean();
    }

    /// <summary>Size the done text, and put the record buttons and box below it.</summary>
    private void LayoutDone()
    {
        // S scales a design size by 1.15 and truncates: S(4) is 4, S(8) is 9, S(34) is 39, S(42)
        // is 48, S(84) is 96 and S(180) is 207.
        static int S(int n) => (int)(n * 1.15f);

        // The label height is the wrapped text height at the label's width plus 4, and never below
        // 48. The buttons sit at 96, or 9 below the label, whichever is lower.
        lblDoneText.Height = Math.Max(S(42), TextRenderer.MeasureText(lblDoneText.Text, lblDoneText.Font,
            new Size(lblDoneText.Width, 0), TextFormatFlags.WordBreak).Height + S(4));
        var below = Math.Max(S(84), lblDoneText.Bottom + S(8));
        btnCopyRecord.Top = btnSaveRecord.Top = below;
        lblRecord.Top = below + S(8);
        txtRecord.Top = below + S(34);
        txtRecord.Height = S(180);
    }

    /// <summary>The panel, or the calm note in its place, sits on top of the buttons.</summary>
    private void LayoutClean()
    {
        // Here S(44) is 50 and S(14) is 16.
        static int S(int n) => (int)(n * 1.15f);

        cleanNothing.Visible = originalsPanel == null;
        if (originalsPanel != null) originalsPanel.Location = new Point(0, S(44));

        var placed = (Control?)originalsPanel ?? cleanNothing;
        // Send more is primary when there is no panel or once it is answered. The buttons sit 16
        // below whichever is shown, the panel or the note.
        btnMore.Primary = originalsPanel == null || originalsPanel.Answered;
        doneButtons.Top = placed.Bottom + S(14);

        if (originalsPanel == null)
        {
            // With no panel, Copy record again is hidden and its text reset.
            btnCopyAgain.Visible = false;
            btnCopyAgain.Text = "Copy record again";
        }
    }

    private void SetUpTray()
    {
        var args = AppStart.CommandLine;
        // The window starts hidden only for a tray start with no files.
        startHidden = args.Tray && args.Files.Count == 0;

        // Every item except Exit goes through FromTray, so the window is shown first. trayReceived
        // is kept so UpdateTray can add the waiting count.
        var menu = new ContextMenuStrip { Font = new Font("Segoe UI", 9.5F) };
        menu.Items.Add("Open ZensaVik", null, (_, _) => FromTray(() => ShowFromTray())).Font =
            new Font("Segoe UI", 9.5f, FontStyle.Bold);
        menu.Items.Add("Send files", null, (_, _) => FromTray(() => OpenFileChooser()));
        menu.Items.Add("Request files", null, (_, _) => FromTray(OpenRequest));
        trayReceived = menu.Items.Add("Received files", null, (_, _) => FromTray(async () => await OpenReceivedAsync(null)));
        menu.Items.Add("Code by phone", null, (_, _) => FromTray(OpenCallerCode));
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Exit", null, (_, _) => ExitFromTray());

        tray = new NotifyIcon
        {
            Text = AppName,
            ContextMenuStrip = menu,
            Visible = true,
        };
        // Uses the form's icon, else the icon tied to the executable. Any failure falls back to
        // the standard application icon.
        try { tray.Icon = Icon ?? Icon.ExtractAssociatedIcon(Application.ExecutablePath); }
        catch { tray.Icon = SystemIcons.Application; }

        tray.MouseClick += (_, e) =>
        {
            // When KeepInTray is true the window is brought forward. Otherwise it is hidden, and
            // shown again once it is no longer visible after Hide.
            if (e.Button == MouseButtons.Left)
                FromTray(() =>
                {
                    if (KeepInTray) { ShowFromTray(); return; }
                    Hide();
                    if (!Visible) ShowFromTray();
                });
        };

        // Opening ZensaVik must happen from a user's click, or Windows won't
        // put the window in front of whatever the user was using. So a
        // notification never opens it by itself: the next click on ours does.
        tray.BalloonTipClicked += (_, _) => OpenFromNotification(balloonVerb);
        FormClosing += OnClosing;
        // Hides and lets go of the tray icon once the form has closed, with the print watcher and
        // the sent prints.
        FormClosed += Handlers.Closed;
        // Mono's Application.Exit closes the form without FormClosed, and a tray icon left
        // undisposed crashes in its finalizer once the display is gone.
        Disposed += (_, _) => tray.Dispose();

        var listening = false;
        // StartTray runs now if the handle exists, or else once the handle is created.
        if (IsHandleCreated) StartTray();
        else HandleCreated += (_, _) => StartTray();

        receivedTimer.Tick += async (_, _) => await CheckReceivedAsync();

        // Links from the command line are acted on only once the window has been shown.
        if (args.Link == "received") Shown += async (_, _) => await OpenReceivedAsync(null);

        // A records-out link waits for the start checks, as the licence refresh brings the offer.
        var recordsLink = args.RecordsOutLink;
        if (recordsLink != null)
        {
            Handlers.recordsLink = recordsLink;
            Shown += Handlers.OpenRecordsOut;
        }

        StartPrintFolder();
        ShowPinTip();
        startTips.SetToolTip(sendTile, $"Or print to Microsoft Print to PDF and save in {PrintFolderPath}");
        UpdateTray();
        SetUpUpdater();
    }

    /// <summary>"Start with Windows" started the app in the tray: don't show at all.</summary>
    protected override void SetVisibleCore(bool value)
    {
        // For a tray start, any request to show becomes hidden. If there is no handle yet, one is
        // created so BeginInvoke can run, and the cloud start is queued unless it already began.
        if (startHidden && value)
        {
            // The tray icon and window must exist, or nothing can ever bring the app back.
            if (!IsHandleCreated)
            {
                CreateHandle();
                BeginInvoke(new Action(() =>
                {
                    if (!cloudStarted) _ = StartCloudAsync();
                }));
                Diag.Info("Started in the tray.");
            }
            value = false;
        }
        base.SetVisibleCore(value);
    }

    /// <summary>Whether the app starts with Windows; false when that can't be read.</summary>
    private static bool KeepInTray
    {
        get
        {
            // Any exception while reading the startup setting counts as false.
            try { return AppStart.StartWithWindows().StartsWithWindows; }
            catch { return false; }
        }
    }

    /// <summary>Part-way through a send.</summary>
    private bool SendBusy => running || page >= RunPage && page <= SendPage;

    /// <summary>A send, or another window such as a dialog, is open.</summary>
    private bool BusyForClose => SendBusy || Application.OpenForms.Count > 1;

    private void ShowFromTray()
    {
        // startHidden is cleared before Show, or SetVisibleCore would turn the show back into
        // hidden.
        if (!Visible) { startHidden = false; Show(); }
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        Activate();

        // Activate() is refused when another app was just in front of us (and a
        // balloon / toast click is exactly that situation). This is the standard
        // workaround: the window pops forward, stops being topmost, and keeps focus.
        TopMost = true;
        TopMost = false;
    }

    /// <summary>
    /// A tray menu item after the window was closed: show the window again FIRST,
    /// because an open dialog or another save window owns it and would block
    /// anything that comes to the front from opening.
    /// </summary>
    private void FromTray(Action action)
    {
        ShowFromTray();
        if (Application.OpenForms.Count > 1) return; // something modal is already there; don't stack
        action();
    }

    private void ExitFromTray()
    {
        // The question defaults to No, and only an explicit Yes goes on. exiting is set just
        // before Application.Exit.
        if (SendBusy && MessageBox.Show(this,
            $"{AppName} is part-way through a send. Exit anyway?",
            AppName, MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2)
            != DialogResult.Yes) return;
        exiting = true;
        Application.Exit();
    }

    /// <summary>The notification was clicked — possibly long after it appeared.</summary>
    private void OpenFromNotification(string verb)
    {
        // Only "received" opens something; any other verb, such as "open", just brings the window
        // forward.
        if (verb == "received") { FromTray(async () => await OpenReceivedAsync(null)); return; }
        ShowFromTray();
    }

    private string OnInstanceMessage(AppInstance.Message m)
    {
        try
        {
            // Runs the handler on the form's thread and returns its reply. If the form can't be
            // invoked or is disposed, the reply is "busy".
            return (string)Invoke(() => HandleInstanceMessage(m));
        }
        catch (Exception e) when (e is InvalidOperationException or ObjectDisposedException)
        {
            return "busy";
        }
    }

    private string HandleInstanceMessage(AppInstance.Message m)
    {
        // Replies are "ok" or "busy". "close" answers "busy" while a send or dialog is open.
        // Otherwise it queues Application.Exit with BeginInvoke, so "ok" is returned first. "tray"
        // does nothing. "records-out" opens only the first file as its link. Any other command
        // brings the window forward and takes any files.
        switch (m.Command)
        {
            case "close":
                // An update or the uninstaller while a send is part-way through waits:
                // Exit asks, and this would not.
                if (BusyForClose) { ShowFromTray(); return "busy"; }
                Diag.Info("Closing for an update or uninstall.");
                exiting = closingForInstaller = true;
                BeginInvoke(new Action(Application.Exit));
                return "ok";
            case "tray":
                return "ok";
            case "received":
                // Posted like records-out, so the reply goes before Received opens as a dialog.
                BeginInvoke(new Action(() => OpenFromNotification("received")));
                return "ok";
            case "records-out":
                if (m.Files.Count > 0)
                {
                    var link = m.Files[0];
                    BeginInvoke(new Action(async () => await OpenRecordsOutLinkAsync(link)));
                }
                return "ok";
        }

        // Brought forward, with any files to send.
        ShowFromTray();
        if (m.Files.Count > 0) TakeFiles(m.Files);
        return "ok";
    }

    /// <summary>Add files delivered to this (running) instance, and start sending them.</summary>
    private void TakeFiles(IReadOnlyList<string> files)
    {
        // Files are refused with an error mid-send or while another window is open, instead of
        // joining the current send.
        if (SendBusy || Application.OpenForms.Count > 1)
        {
            ShowError("Finish this send first, then add the files.");
            return;
        }
        AddFiles(files);
        FilesArrived();
    }

    private void UpdateTray()
    {
        if (trayReceived == null) return; // tray menu not built yet
        // Example: waiting 3 gives "Received files (3)" and tray text "AppName: 3 received". At 0
        // both go back to plain text.
        trayReceived.Text = waiting > 0 ? $"Received files ({waiting})" : "Received files";
        tray.Text = waiting > 0 ? $"{AppName}: {waiting} received" : AppName;
    }

    /// <summary>A toast or balloon for newly received files, unless the window's already open.</summary>
    private void NotifyReceived(int before, int now)
    {
        // The window counts as open only when it is visible, not minimised and a form is active.
        // NotificationText decides using the counts, the notification setting and that flag.
        var open = Visible && WindowState != FormWindowState.Minimized && ActiveForm != null;
        if (!NotificationText.ShouldNotifyReceived(before, now, settings.Notifications, open)) return;
        Notify(NotificationText.Received(now), "received");
    }

    /// <summary>"They opened it", unless the window's already open.</summary>
    private void NotifyOpened(int newlyOpened)
    {
        var open = Visible && WindowState != FormWindowState.Minimized && ActiveForm != null;
        if (!NotificationText.ShouldNotifyOpened(newlyOpened, settings.Notifications, open)) return;
        Notify(NotificationText.LinksOpened(newlyOpened), "open");
    }

    /// <summary>An Action Center toast where Windows allows one; the balloon otherwise.</summary>
    private void Notify(NotificationText.Note note, string verb)
    {
        // When Windows shows a toast, it carries the verb in a protocol link. Only otherwise is
        // balloonVerb stored and a balloon shown, asking for 10000 ms.
        if (WindowsToasts.Show(note, Protocol.Link(verb))) return;

        balloonVerb = verb;
        tray.ShowBalloonTip(10000, note.Title, note.Body, ToolTipIcon.Info);
    }

    /// <summary>The activity list, in both panels.</summary>
    private void ShowActivity(IReadOnlyList<ActivityItem> items, string? note)
    {
        // The items and note are stored for later, then shown in both the activity and status
        // panels with the practice's words.
        lastActivity = items;
        lastActivityNote = note;
        activityPanel.ShowItems(items, note, settings.Words);
        statusPanel.ShowItems(items, note, settings.Words);
    }
}
