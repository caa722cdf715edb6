/*
 * Drives the main window's send flow: it takes files, a recipient and a reason, makes an encrypted
 * secure link off the UI thread, and then offers the link by email, SMS or a recipient's mailbox.
 * The form's step number in page and the many last* fields are shared state. StartAgain clears all
 * of it, and SendLinkAsync fills it again once a link succeeds. Licence and practice-type changes
 * rebuild the reason tiles and wording through PracticeTypeChanged. A send can only begin after
 * CheckAccess and CheckLinks pass.
 */
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Microsoft.Web.WebView2.WinForms;
using ZensaVik.Contracts;
using ZensaVik.Core;
using ZensaVik.Platform.Windows;
using Shell = ZensaVik.Platform.Windows.Shell;

namespace PDFCompressor;

internal sealed partial class MainForm : Form
{
    /// <summary>
    /// Another program has handed over what it knows about a send - who it is going to and the
    /// reason. ZensaVik starts again with these chosen; it does not send anything.
    /// </summary>
    internal bool OpenSend(SendStart start)
    {
        // A send that is already under way is not interrupted.
        if (running || page == RunPage || page == SendPage)
        {
            // Refusing here leaves the staff member's current send, and its files, exactly as they
            // were.
            return false;
        }

        // The reason is looked up before any access prompt, so a start whose reason this edition
        // doesn't offer is turned down without asking staff anything.
        var reason = reasonTiles.FirstOrDefault(t => t.Tag is ReleaseAuthority a && a == start.Reason);
        if (reason is null)
        {
            Diag.Info("Send: a start's reason isn't in this edition's list; not opened.");
            return false;
        }

        // A refused send is not reported as started.
        if (!CheckAccess() || !CheckLinks())
        {
            return false;
        }

        // StartAgain unticks every tile and clears filesStart, so the chosen kind, start and
        // reason have to be set after it and not before.
        StartAgain();

        // A start with no recipient kind, or with a code that matches no tile, leaves every kind
        // unticked and staff choose one themselves.
        if (start.SendingTo is { } kindCode && kindTiles.FirstOrDefault(t => ((RecipientKind)t.Tag).Code == kindCode) is { } kind)
        {
            kind.Checked = true;
        }

        // Kept so LayoutFiles can show this start's files tip while the same reason stays chosen.
        filesStart = start;
        reason.Checked = true;

        Diag.Info("Send: opened with a reason chosen (" + start.Reason.Short + ").");
        GoTo(SubjectPage);
        // Brings the window forward, because the request came from another program while another
        // window may have been in front.
        Activate();
        return true;
    }

    /// <summary>Back to the start for the next send.</summary>
    private void StartAgain()
    {
        // Everything from the previous send is dropped, so nothing from it can be reused or
        // reported for the next one.
        fileRows.Clear();
        lastFiles.Clear();
        lastEmail = null;
        lastSend = null;
        lastLink = null;
        lastSms = null;
        lastSubject = null;
        lastChecks = null;
        lastPreviews = null;
        lastRecipientName = null;
        lastRecipientCompany = null;
        lastKind = null;
        lastTransfer = null;
        lastSent.Clear();
        lastOriginals = null;
        ResetLinkOptions();
        recipientPanel.Reset();
        txtSubjectName.Clear();
        txtSubjectRef.Clear();
        foreach (var t in kindTiles)
        {
            t.Checked = false;
        }

        sendingTo = null;
        suggestedReason = null;
        txtDob.Clear();
        chkSamePatient.Checked = false;
        requestForm = null;
        filesStart = null;
        ShowForm();
        ShowKind();
        // The reason tiles are unticked before AuthorityChanged runs, so anything that depends on
        // the reason sees that none is chosen.
        foreach (var t in reasonTiles)
        {
            t.Checked = false;
        }

        AuthorityChanged();
        lblFilesNote.Visible = false;
        confirmedRecipient = null;
        lastSms = null;
        donePanel.Visible = false;
        progress.Value = 0;
        // The old send view is taken out of its host before it is disposed, so the host never
        // keeps a disposed control.
        sendHost.Controls.Clear();
        sendView?.Dispose();
        sendView = null;
        printedFiles.Clear();
        RemoveOriginalsPanel();
        Log("---- Ready for the next files.");
        // Only once the form is back on the first step are any waiting prints added, so they land
        // in the fresh send.
        GoTo(SubjectPage);
        AddWaitingPrints();
    }

    private void SaveSendBy()
    {
        settings.SendBy = SendBy;
        // A failed save is only written to the diagnostic log; the choice still stays in memory
        // for this session.
        try { settings.Save(); }
        catch (Exception ex) { Diag.Warn("Couldn't save this user's settings", ex); }
    }

    // --- Files ---

    private IEnumerable<AddedFile> Files => fileRows.Files;

    private void ShowAbout()
    {
        // The edition name and the person and act words come from the practice wording, so the
        // text follows the current edition.
        var message =
            $"{AppName} {settings.Words.EditionName}  {AppVersion}\n" +
            "Intelligent. Fast. Secure.\n\n" +
            $"ZensaVik encrypts {settings.Words.Person} files on this PC and sends them as a secure link. " +
            $"The recipient proves who they are before they can open them, and you get a record of the {settings.Words.Act}. " +
            "We can't open the files.\n\n" +
            "For Windows 10, 11 and Windows Server (64-bit). Nothing else to install.\n\n" +
            "Northwind Software\nwww.northwind.example\nSupport: support@northwind.example\n\n" +
            "Includes MSAL.NET (MIT), MimeKit (MIT) and the Microsoft Edge WebView2 SDK. " +
            "Choose Licences for their notices and licences.";
        using var dialog = new AboutForm("About ZensaVik", message);
        dialog.ShowDialog(this);
    }

    private void RunSetupWizard()
    {
        // The type is compared before and after the wizard, so the reason tiles are only rebuilt
        // when it really changed.
        var before = settings.PracticeType;
        using var form = new SetupWizardForm(settings, cloud, ack, LicensedEdition() is not null);
        form.ShowDialog(this);
        Diag.Info($"Setup wizard closed: practice {(settings.IsSetUp ? "yes" : "no")}, activated {(settings.IsActivated ? "yes" : "no")}, " +
                  $"send by {settings.SendBy}.");

        // The reasons offered follow the type of practice.
        if (settings.PracticeType != before)
        {
            PracticeTypeChanged();
        }

        // These run every time the wizard closes, because it may have changed activation, wording
        // or the send-by choice even when the type stayed the same.
        ApplyPracticeWords();
        UpdateAccess();
        FillSendBy();
    }

    private bool ShowSetup(bool firstRun)
    {
        var before = settings.PracticeType;
        using var form = new PracticeSetupForm(settings, firstRun, LicensedEdition() is not null);
        if (form.ShowDialog(this) == DialogResult.OK)
        {
            Log("Practice details saved: " + settings.PracticeName + ".");
        }

        if (settings.PracticeType != before)
        {
            PracticeTypeChanged();
            Log("Type of practice: " + settings.Words.Name + ".");
        }

        // The result comes from the settings and not from the dialog result, so cancelling still
        // counts as set up when the practice already was.
        return settings.IsSetUp;
    }

    /// <summary>
    /// The practice type has changed: the reasons and the wording follow it, and a send part way
    /// through goes back to step 3.
    /// </summary>
    private void PracticeTypeChanged()
    {
        BuildReasonTiles(true);
        AuthorityChanged();
        ApplyPracticeWords();
        // Only pages 3 and 4 (steps 4 and 5) go back, since the reason chosen there may no longer
        // exist after the tiles are rebuilt; pages 5 and later are left alone.
        if (page is > 2 and < 5)
        {
            GoTo(ReasonPage);
        }
    }

    /// <summary>
    /// The edition this PC's licence is actually for, or null when the licence is for an edition this
    /// version doesn't have, or there is no licence.
    /// </summary>
    private PracticeType? LicensedEdition() =>
        cloud.Licence is { } licence ? PracticeWords.ForEdition(licence.Edition) : null;

    /// <summary>
    /// Makes ZensaVik into the edition the server says this PC is licensed for: the reasons offered
    /// and the wording. Each edition the licence names is only acted on once.
    /// </summary>
    private void ApplyEdition()
    {
        var licensed = cloud.Licence?.Edition;
        // appliedEdition is set before checking whether the edition is known, so an unknown
        // edition is logged once and not on every licence refresh.
        if (licensed is null || licensed == appliedEdition)
        {
            return;
        }
        appliedEdition = licensed;

        var edition = PracticeWords.ForEdition(licensed);
        if (edition is null)
        {
            // An edition this version doesn't know: ZensaVik stays as it is until it is updated.
            Log("This PC's licence is for an edition this version of ZensaVik doesn't have (" + licensed + "). Update ZensaVik to use it.");
            Diag.Warn($"Licence edition {licensed} isn't in this version; staying on {settings.Words.Edition}.");
            return;
        }

        // When the practice type already matches, nothing is saved and nothing is rebuilt.
        if (edition == settings.PracticeType)
        {
            return;
        }

        settings.PracticeType = edition.Value;
        // A failed save is only warned about; the switch still applies for this session.
        try { settings.SavePractice(); }
        catch (Exception ex) { Diag.Warn("Couldn't save the edition to the practice file", ex); }

        PracticeTypeChanged();
        Log("This PC's licence is for ZensaVik " + settings.Words.EditionName + ", so ZensaVik has switched to it.");
        Diag.Info("Edition: " + settings.Words.Edition + ", from the licence.");
    }

    private void ShowGuide()
    {
        using var form = new GuideForm(settings);
        form.ShowDialog(this);
    }

    private void Log(string msg)
    {
        // Each line carries the local time and ends in CRLF, which the log text box needs to start
        // a new line.
        log.AppendText($"[{DateTime.Now:HH:mm:ss}] {msg}\r\n");
    }

    /// <summary>
    /// Shows this PC's own diagnostic log in its folder. Nothing is sent anywhere; it is for finding
    /// out what happened when something goes wrong.
    /// </summary>
    private void OpenDiagnosticLog()
    {
        var log = Diag.Log;
        try
        {
            if (log is null) return;
            // When the log file is missing, writing one entry gives the log the chance to create
            // it before the second check.
            if (!File.Exists(log.CurrentFile))
            {
                Diag.Info("Diagnostic log opened.");
            }

            if (File.Exists(log.CurrentFile))
            {
                Shell.ShowInFolder(log.CurrentFile);
            }
            else
            {
                // LastProblem is added in brackets only when there is one, so the message still
                // reads as a whole sentence without it.
                MessageBox.Show(this,
                    "ZensaVik couldn't write its diagnostic log in " + log.Folder +
                    (log.LastProblem is { } problem ? " (" + problem + ")." : "."),
                    "Diagnostic log");
                if (Directory.Exists(log.Folder))
                {
                    Shell.OpenFolder(log.Folder);
                }
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Couldn't open the diagnostic log folder (" + ex.Message + "). It is in " + log?.Folder + ".", "Diagnostic log");
        }
    }

    private void AddFiles(IEnumerable<string> paths)
    {
        // A null list is treated as empty, and paths that no longer exist are dropped without
        // being reported.
        var existing = (paths ?? Array.Empty<string>()).Where(File.Exists).ToList();
        // Files dropped onto a finished send (page 7 or the clean-up page) begin a new send, so
        // they are never added to the one already sent.
        if (existing.Count > 0 && (page == DonePage || page == CleanPage))
        {
            StartAgain();
        }

        var refused = new List<string>();
        foreach (var path in existing)
        {
            FileCheck check;
            try
            {
                check = FileTypes.Check(path);
            }
            catch (Exception ex)
            {
                // A file that throws while it is checked becomes a refusal with the exception's
                // message, so one unreadable file doesn't stop the others from being added.
                check = new FileCheck(FileKind.Other, "", "it can't be read (" + ex.Message + ")");
            }

            if (check.Problem != null)
            {
                refused.Add(Path.GetFileName(path) + ": " + check.Problem);
            }
            else
            {
                fileRows.Add(new AddedFile(path, check));
            }
        }

        // The text is always set, but the note is only shown when something was refused; for
        // example, one bad file gives "Can't be sent: a.xyz: " followed by its problem.
        lblFilesNote.Text = "Can't be sent: " + string.Join("; ", refused);
        lblFilesNote.Visible = refused.Count > 0;
        FilesChanged();
    }

    private void FilesChanged()
    {
        UpdateSummary();
        UpdateTickHint();
        UpdateNav();
        LayoutFiles();
    }

    private void FilesArrived()
    {
        // With no files there is nothing to move to, so the step stays as it is.
        if (fileRows.Count == 0)
        {
            return;
        }

        // Page 9 goes back to the start and page 4 goes back to the files step (page 3); before
        // step 3 the files only wait, and a log line says so.
        if (page == StartPage)
        {
            GoTo(SubjectPage);
            return;
        }

        if (page == OptionsPage)
        {
            GoTo(FilesPage);
            return;
        }

        if (page < FilesPage)
        {
            Log($"{fileRows.Count} file{(fileRows.Count == 1 ? "" : "s")} ready for step 4 (Files).");
        }
    }

    private void LayoutFiles()
    {
        // Scales a design size by 1.15 and truncates; for example z(6) is 6, z(20) is 23, z(40) is
        // 46 and z(70) is 80.
        static int z(int n) => (int)(n * 1.15f);

        // The tip card only shows while the reason chosen is still the one the outside start came
        // with; picking another reason hides it.
        var showTip = filesStart?.FilesTip != null && Authority != null && Authority == filesStart.Reason;
        exportCard.Visible = showTip;
        if (showTip)
        {
            exportCard.Title = filesStart.FilesTipTitle;
            exportCard.Line = filesStart.FilesTip;
        }

        filesDrop.Top = showTip ? exportCard.Bottom + z(6) : exportCard.Top;
        fileRows.Top = filesDrop.Bottom + z(6);
        // room is never less than one row; with 3 rows of 30 pixels the list wants 3*30+2 = 92,
        // which is capped at room and never goes below 23.
        var room = Math.Max(fileRows.RowHeight, pages[FilesPage].ClientSize.Height - fileRows.Top - z(70));
        fileRows.Visible = fileRows.Count > 0;
        fileRows.Height = Math.Max(z(20), Math.Min(room, fileRows.Count * fileRows.RowHeight + z(2)));
        // When the list is hidden, the area below starts where the list would begin, so no empty
        // gap is left.
        filesFlow.Top = (fileRows.Visible ? fileRows.Bottom : fileRows.Top) + z(6);
        filesFlow.Height = Math.Max(z(40), pages[FilesPage].ClientSize.Height - filesFlow.Top);
    }

    private void SetBusy(bool busy)
    {
        // running is what OpenSend checks, so setting it here also blocks outside starts while
        // work is under way.
        running = busy;
        btnCancel.Visible = busy;
        UpdateNav();
        progress.Style = busy ? ProgressBarStyle.Marquee : ProgressBarStyle.Continuous;
        progress.MarqueeAnimationSpeed = busy ? 30 : 0;
    }

    private static void CopyText(string text)
    {
        Clipboard.SetText(text);
    }

    private static void CopyRich(string html, string text)
    {
        var data = new DataObject();
        data.SetData(DataFormats.Html, html);
        data.SetData(DataFormats.UnicodeText, text);
        // Both HTML and plain text are placed on the clipboard, so the program it is pasted into
        // can take whichever it supports; true keeps the data there after ZensaVik closes.
        Clipboard.SetDataObject(data, true);
    }

    private string PhotoIdNameProblem()
    {
        // The result is null both when no photo ID is asked for and when a name to match can be
        // found; a message comes back only when photo ID is on and there is no name.
        if (recipientPanel.PhotoIdDob is null ||
            PhotoIdExpected.NameFor(sendingTo, RecordSubject.From(txtSubjectName.Text, txtSubjectRef.Text), recipientPanel.RecipientName) != null)
        {
            return null;
        }

        return RecipientCheck.PhotoIdNameMissing(sendingTo is { Person: false });
    }

    private LinkOptions LinkChoice()
    {
        // A blank mobile is passed as null. A SelectedIndex of -1 (nothing chosen) falls back to
        // the first expiry entry. An email the recipient has confirmed takes the place of the one
        // typed.
        return new LinkOptions(
            recipientPanel.Check,
            recipientPanel.MobileText.Length > 0 ? recipientPanel.MobileText : null,
            LinkOptions.ExpiryDays[Math.Max(0, cboLinkDays.SelectedIndex)],
            chkLinkReceipt.Checked,
            confirmedRecipient ?? recipientPanel.Email,
            MyName(),
            recipientPanel.PhotoId);
    }

    private string SignInName => RecipientCheck.SignInName(settings.SignInProviders);

    private bool CheckLinks()
    {
        if (secureLinks.Available)
        {
            return true;
        }

        // A block reported by the server supplies the message; without one, secureLinks' own
        // reason is shown.
        var block = cloud.SendBlock();
        var why = block?.Why ?? secureLinks.Why;
        Diag.Info("Send stopped: secure links can't be used now (" + (block?.Fix.ToString() ?? "unknown") + ").");
        // Activation is only offered when the block's Fix is its default value; any other fix, or
        // no block at all, just shows the message and refuses.
        if (block is null || block.Fix != default)
        {
            MessageBox.Show(this, why, AppName, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return false;
        }

        if (MessageBox.Show(this, why + "\n\nActivate ZensaVik now?", AppName, MessageBoxButtons.YesNo, MessageBoxIcon.Information) != DialogResult.Yes)
        {
            return false;
        }

        OpenActivation();
        // Availability is checked again after activation, so a cancelled or failed activation
        // still refuses the send.
        return secureLinks.Available;
    }

    private string CheckProblem()
    {
        return SecureLinkSend.CheckRecipient(LinkChoice());
    }

    private string LinkProblem()
    {
        var files = Files.Select(f => (Path.GetFileName(f.FilePath), f.Bytes)).ToList();
        // When there is no licence, 0 is passed as the size limit.
        return SecureLinkSend.Check(files, LinkChoice(), cloud.Licence?.MaxFileBytes ?? 0L);
    }

    private void ResetLinkOptions()
    {
        // When 7 isn't among the expiry choices, IndexOf gives -1 and nothing is selected, and
        // LinkChoice then uses the first entry.
        cboLinkDays.SelectedIndex = Array.IndexOf(LinkOptions.ExpiryDays, 7);
        chkLinkReceipt.Checked = true;
    }

    private async Task SendLinkAsync()
    {
        lblRunTitle.Text = "Encrypting and uploading...";
        donePanel.Visible = false;
        sendHost.Controls.Clear();
        sendView?.Dispose();
        sendView = null;

        // Every value is read from the controls here, before the background task starts, because
        // the send itself runs off the UI thread and must not touch them.
        var files = Files.ToList();
        var choice = LinkChoice();
        var subject = RecordSubject.From(txtSubjectName.Text, SubjectNumber);
        var kind = sendingTo;
        var callBack = recipientPanel.PickedContact?.Phone;
        var recipientName = recipientPanel.RecipientName;
        var recipientCompany = recipientPanel.Company;
        var idDob = recipientPanel.PhotoIdDob;
        // A name to match is only worked out when photo ID is asked for, that is when a date of
        // birth was entered.
        var idName = idDob is null ? null : PhotoIdExpected.NameFor(kind, subject, recipientName);
        var smsMobile = recipientPanel.LinkSmsMobile;
        var mailbox = recipientPanel.Mailbox;
        var toMailbox = mailbox is null
            ? null
            : new MailboxSend(mailbox,
                new MailboxDetails(subject?.Name, settings.Words.Terms.SubjectLabel, subject?.Reference, "Reference", MyName(), null),
                Reference.Length > 0 ? Reference : null);
        if (recipientPanel.MailboxProblem is { } mailboxProblem)
        {
            Log(mailboxProblem);
        }

        var checks = fileRows.Checks.CheckTimes;
        var previews = fileRows.Checks.PreviewTimes;
        var transfer = TransferNow();
        var sentAs = files.Select(f => SentAs(f.FilePath)).Where(s => s != null).ToList();

        cts = new CancellationTokenSource();
        // The previous link's results are cleared before sending, so a failed or cancelled send
        // leaves nothing behind for the finish step to show.
        lastFiles.Clear();
        lastEmail = null;
        lastSend = null;
        lastLink = null;
        lastSubject = null;
        lastChecks = null;
        lastPreviews = null;
        lastRecipientName = null;
        lastRecipientCompany = null;
        lastSent.Clear();
        lastOriginals = null;
        lastTransfer = null;
        RemoveOriginalsPanel();
        SetBusy(true);
        // SetBusy switches the bar to marquee, so it is set straight back to continuous to show
        // real upload progress.
        progress.Style = ProgressBarStyle.Continuous;
        progress.Maximum = 1000;
        progress.Value = 0;
        var bar = new Progress<(long Done, long Total)>(p =>
            progress.Value = (int)Math.Min(1000L, 1000L * p.Done / Math.Max(1L, p.Total)));
        IProgress<string> status = new Progress<string>(Log);

        try
        {
            var send = new SecureLinkSend(cloud, status.Report);
            var result = await Task.Run(() => send.SendAsync(
                files.Select(f => f.FilePath).ToList(),
                choice,
                bar,
                cts.Token,
                new LocalOnly(recipientName, subject, recipientCompany, kind, callBack, idName, idDob),
                toMailbox));

            lastLink = result;
            // An SMS of the link is only prepared when a mobile was given and the link didn't go
            // to a mailbox.
            lastSms = smsMobile == null || result.Mailbox != null ? null : new LinkSmsSend(cloud, result.TransferId, result.Link, smsMobile);
            lastFiles.AddRange(files.Select(f => Path.GetFileName(f.FilePath)));
            lastSent.AddRange(sentAs);
            // For a recipient kind that isn't a person, only the name is kept as the subject,
            // without its reference.
            lastSubject = kind is { Person: false } ? RecordSubject.From(txtSubjectName.Text, null) : subject;
            lastChecks = checks;
            lastPreviews = previews;
            lastTransfer = transfer;
            lastRecipientName = recipientName;
            lastRecipientCompany = recipientCompany;
            lastKind = kind;
            ShowActivityLocal();
            // The receipt record is only written after every last* field has been filled from this
            // result.
            KeepForReceipt(result, choice.Email, smsMobile);
            progress.Value = progress.Maximum;

            Log($"Secure link ready: {result.FileCount} file{(result.FileCount == 1 ? "" : "s")}, expires {result.ExpiresAt.ToLocalTime():d MMM h:mm tt}.");
            // The check actually used can differ from the one chosen, and staff are told so.
            if (result.Check != choice.Check)
            {
                Log("Sign-in isn't switched on for ZensaVik yet, so this link uses a code instead.");
            }

            if (result.DataUse is { } dataUse)
            {
                Log($"This link uses {Sizes.MB(dataUse.ReservedBytes)} of your plan's data; {dataUse.RemainingBytes / 1e9:0.#} GB left this month.");
            }

            if (result.PhoneCode != null)
            {
                Log("Code to read to them by phone: " + result.PhoneCode);
            }

            var kinds = string.Join(", ", files.GroupBy(f => f.Check.Kind).Select(g => g.Count() + " " + g.Key));
            Diag.Info($"Secure link made: {result.FileCount} file(s) ({kinds}), " +
                      $"check by {result.Check}, code by {result.Channel}, {choice.Days} days, send by {(HasEmail ? SendBy : "none")}{(smsMobile != null ? ", link by SMS" : "")}.");

            if (result.MailboxProblem != null)
            {
                Log(result.MailboxProblem);
            }

            if (result.Mailbox != null)
            {
                Log("Sent to " + result.Mailbox + "'s ZensaVik mailbox. We've emailed them.");
                lblRunTitle.Text = "Sent";
            }
            else
            {
                lblRunTitle.Text = "Ready to send";
                BuildLinkSendStep();
            }
        }
        catch (OperationCanceledException)
        {
            Log("Cancelled. Nothing was sent, and anything uploaded has been removed.");
            Diag.Info("Secure link cancelled by staff.");
            lblRunTitle.Text = "Cancelled";
        }
        catch (Exception ex) when (ex is CloudException or IOException or UnauthorizedAccessException or CryptographicException)
        {
            Log("The secure link couldn't be made: " + ex.Message + " Nothing was sent.");
            // Cloud errors are shown to staff without a diagnostic error entry; local file, access
            // and encryption failures are logged with their details as well.
            if (ex is not CloudException)
            {
                Diag.Error("Making a secure link failed", ex);
            }

            lblRunTitle.Text = "Something went wrong";
            ShowError(ex.Message);
        }
        finally
        {
            SetBusy(false);
            // A failed or cancelled send puts the bar back to empty, while a successful one leaves
            // it full.
            if (lastLink == null)
            {
                progress.Value = 0;
            }

            // The token source is disposed and set to null in every case, so a later send always
            // creates a new one.
            cts.Dispose();
            cts = null;
        }

        // A mailbox delivery finishes straight away; otherwise the send step opens when there is
        // something to send with, and if neither applies the done panel is shown in the same step.
        if (lastLink?.Mailbox != null)
        {
            FinishLink();
        }
        else if (sendPanel != null && lastLink != null)
        {
            GoTo(SendPage);
        }
        else
        {
            donePanel.Visible = true;
        }
    }

    private static SentLinkStore SentLinks => SentLinkStore.For(WindowsPlatform.Paths, WindowsPlatform.Secrets);

    private void KeepForReceipt(SecureLinkResult link, string recipient, string smsMobile = null)
    {
        try
        {
            // The "(pre-release)" mark is taken out of the version written into the record.
            SentLinks.Add(SentLinkRecord.From(link, recipient, MyName(), "ZensaVik " + AppVersion.Replace(" (pre-release)", ""), DateTime.UtcNow, smsMobile));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException)
        {
            // Failing to keep the record doesn't undo the send; only the receipt's file list is
            // lost.
            Diag.Warn("Couldn't keep this link's file list for its evidence receipt", ex);
            Log("This PC couldn't keep the file list for this link's evidence receipt. The receipt will still show the signed timeline.");
        }
    }

    private void BuildLinkSendStep()
    {
        var link = lastLink;
        var signIn = IdentityChecks.UsesSignIn(link.Check) ? "They sign in with " + SignInName + " for this email address. " : "";
        // The wording follows the check that was actually used: photo ID alone, an SMS code
        // followed by photo ID, a code read by phone, or an SMS code.
        var howCode = link.Check == "photo_id"
            ? "When they open the link, they check their photo ID with Stripe. The files open when it matches the name and date of birth you entered."
            : recipientPanel.PhotoId
                ? "When they open the link, they get it by SMS to their mobile ending " + link.ToLast3 + ", then check their photo ID with Stripe."
                : link.PhoneCode != null
                    ? "If they need it, read it to them by phone: " + link.PhoneCode + ". It's shown again when you finish."
                    : "When they open the link, they get it by SMS to their mobile ending " + link.ToLast3 + ".";
        // The sign-in sentence and the "code isn't in this email" sentence are only added when the
        // check isn't photo ID alone.
        var note = link.Check == "photo_id" ? howCode : signIn + "The code isn't in this email. " + howCode;
        var emailView = HasEmail ? BuildEmailView(link, note) : null;
        if (lastSms != null)
        {
            var smsNote = link.Check == "photo_id" ? howCode : "They need a code as well. " + howCode;
            // When an SMS is ready, the SMS panel wraps the email view, so both ways of sending
            // appear in one place.
            sendView = new SmsSendPanel(lastSms, emailView, smsNote) { Dock = DockStyle.Fill };
        }
        else
        {
            sendView = emailView;
        }

        if (sendView == null)
        {
            return;
        }

        sendPanel.Changed += UpdateNav;
        Ui.Enlarge(sendView);
        sendHost.Controls.Add(sendView);
    }

    private UserControl BuildEmailView(SecureLinkResult link, string note)
    {
        var email = EmailText.BuildLink(settings, link.Link, link.FileCount, link.ExpiresAt, link.Check, Reference, link.Channel);
        var title = $"Secure link ({link.FileCount} file{(link.FileCount == 1 ? "" : "s")})";
        if (SendBy == "server" && settings.ServerEmailOff)
        {
            MoveOffServerEmail();
        }

        // An account that is no longer connected gives null, and the email then falls through to
        // being opened in the mail program below.
        IMailAccount account = SendBy == "account" ? WindowsMailAccounts.Current(settings) : null;
        if (SendBy == "account" && account is null)
        {
            Log("The email account isn't connected any more - opening the email instead.");
        }

        var sendBy = SendBy;
        // sendBy is a local copy, so falling back to mailto here affects only this email and
        // leaves the saved choice unchanged.
        if (SendBy == "server")
        {
            var problem = cloud.ServerEmailProblem(false);
            if (problem != null)
            {
                Log("ZensaVik can't send this email: " + problem + " Opening it in your email app instead.");
                sendBy = "mailto";
            }
            else
            {
                account = new ServerMailAccount(cloud, link.TransferId, link.Link, Reference, false);
                note = "Sent by ZensaVik's separate mail service, which never has your files. " + note;
            }
        }

        if (account != null)
        {
            lastSend = new DirectSend(account, EmailText.ForAccount(settings, confirmedRecipient, email), title);
            var panel = new AccountSendPanel(lastSend, note) { Dock = DockStyle.Fill };
            if (account is ServerMailAccount)
            {
                // The other ways are posted with BeginInvoke, so SendAnotherWay runs after the
                // current event has finished on the UI thread.
                panel.OtherWays = () => BeginInvoke(new Action(SendAnotherWay));
            }

            return panel;
        }

        // The "account" mode only reaches this point when no account is connected, and it is
        // handed over as "outlook".
        var linkEmail = new LinkEmail(sendBy == "account" ? "outlook" : sendBy, confirmedRecipient, email, CopyText, CopyRich);
        lastEmail = linkEmail;
        return new SendPanel(linkEmail, title, (email.Subject, email.Text()), note) { Dock = DockStyle.Fill };
    }
}
