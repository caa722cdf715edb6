/*
 * Runs a paged release wizard on the form. ValidatePage gates each page before it is left: who the
 * records are about, the recipient, the reason and its yes/no checks, the files, and the link. On
 * failure it shows an error, focuses a field and sometimes jumps back with GoTo. Reason and kind
 * tiles are rebuilt from the practice's words, and their CheckedChanged events drive
 * AuthorityChanged and KindChanged, which rebuild the check card, show the transfer fields and
 * keep the suggested reason in step. UpdateSummary and UpdatePreview render what will be sent from
 * the recipient panel, the file rows and the send-by choice. Saved recipients and contacts are
 * read and written with expected failures logged instead of thrown.
 */
using ZensaVik.Contracts;
using ZensaVik.Core;
using ZensaVik.Platform.Windows;
using System.Text.Json;

namespace PDFCompressor;

sealed partial class MainForm : Form
{
    /// <summary>
    /// Returns true when page p may be left; every false return has already shown an error, and
    /// most of them move focus to the field at fault.
    /// </summary>
    bool ValidatePage(int p)
    {
        switch (p)
        {
            case SubjectPage:
                // Until the practice is set up, the setup dialog opens first; if ShowSetup(true)
                // returns false the page stays put.
                if (!settings.IsSetUp && !ShowSetup(true)) { return false; }
                {
                    // SendingTo.Problem judges the typed name and number against the chosen kind,
                    // using the practice's words for the message.
                    var nameProblem = SendingTo.Problem(sendingTo, txtSubjectName.Text, txtSubjectRef.Text, settings.Words);
                    if (nameProblem != null)
                    {
                        ShowError(nameProblem);
                        // A message starting "Check" belongs to the number field and any other to
                        // the name field; with no kind chosen, focus is left alone.
                        if (sendingTo != null) { if (nameProblem.StartsWith("Check")) { txtSubjectRef.Focus(); } else { txtSubjectName.Focus(); } }
                        return false;
                    }
                    // Null unless the chosen reason needs a signed form, so this adds nothing for
                    // most releases.
                    var patientProblem = TransferPatientProblem();
                    // A message starting "Enter" is about the date of birth; any other is about
                    // the same-patient checkbox.
                    if (patientProblem != null) { ShowError(patientProblem); if (patientProblem.StartsWith("Enter")) { txtDob.Focus(); } else { chkSamePatient.Focus(); } return false; }
                    break;
                }

            case RecipientPage:
                // Cleared before validating, so a failed page never leaves a stale confirmed
                // address; UpdatePreview then falls back to the panel's live address.
                confirmedRecipient = null;
                // The ?? chain reports only the first problem found, in this order: the recipient
                // entry, CheckProblem, the panel's photo-ID problem, then the photo-ID name.
                var recipientProblem = SendFlow.RecipientProblem(recipientPanel.Entry, settings.SignInProviders)
                    ?? CheckProblem() ?? recipientPanel.PhotoIdProblem ?? PhotoIdNameProblem();
                if (recipientProblem != null)
                {
                    // Shown inline where the panel can; otherwise as an error.
                    if (!recipientPanel.ShowProblem(recipientProblem)) { ShowError(recipientProblem); recipientPanel.FocusProblem(recipientProblem); }
                    return false;
                }
                // Re-read now: this is the address the person confirmed on this page.
                confirmedRecipient = recipientPanel.Email;
                break;

            case ReasonPage:
                // Authority is null while no reason tile is checked.
                if (Authority == null) { ShowError("Choose a reason. Not sure? Ask " + settings.Words.Approver + "."); return false; }
                // A YesNo whose Value is still null has not been answered; a No is caught by
                // FirstStop below.
                if (checkAnswers.Any(a => a.Value == null)) { ShowError("Answer the questions above."); return false; }
                {
                    // The first check answered No blocks the page with that check's own IfNot
                    // wording.
                    var stop = FirstStop();
                    if (stop != null) { ShowError(stop.IfNot); return false; }
                    // Checked again here because the reason, and so whether transfer fields apply
                    // at all, may only be chosen on this page after page 0 has passed; the person
                    // is taken back to page 0 to fix it.
                    var tp = TransferPatientProblem();
                    if (tp != null) { GoTo(SubjectPage); ShowError(tp); if (tp.StartsWith("Enter")) { txtDob.Focus(); } else { chkSamePatient.Focus(); } return false; }
                    break;
                }

            case FilesPage:
                {
                    // Files can change after they were checked, so be sure the list
                    // still matches what was inspected before going on.
                    var changed = fileRows.Recheck();
                    // The pattern is false both for null and for an empty list; only the first
                    // changed file is named.
                    if (changed is { Count: > 0 }) { ShowError(changed[0] + " has changed since you checked it. Open Preview and check again, then tick Checked."); return false; }
                    // SendFlow.FilesProblem judges the per-file preview and tick entries.
                    var inspectProblem = SendFlow.FilesProblem(fileRows.Checks);
                    if (inspectProblem != null) { ShowError(inspectProblem); return false; }
                    // Each file goes in as its bare name and byte size; with no licence the limit
                    // passed is 0.
                    var tooBig = SecureLinks.TooBig(Files.Select(f => (Path.GetFileName(f.FilePath), f.Bytes)), cloud.Licence?.MaxFileBytes ?? 0);
                    if (tooBig != null) { ShowError(tooBig); return false; }
                    break;
                }

            // When the files are not all ticked, the message comes from the same check entries
            // that page 3 validates.
            case OptionsPage:
                // An unticked file sends them back to the step where the file is
                // inspected, so the list on this screen is always the one that
                // gets attached.
                if (!fileRows.AllChecked) { GoTo(FilesPage); ShowError(fileRows.Checks.Problem()); return false; }
                {
                    var linkProblem = LinkProblem();
                    if (linkProblem != null) { ShowError(linkProblem); return false; }
                    break;
                }
        }
        // A page with no case here always passes.
        return true;
    }
    /// <summary>What a transfer of care adds to the header; nothing for any other release.</summary>
    string? TransferPatientProblem()
        => (Authority?.SignedForm ?? false)
            ? SendFlow.TransferPatientProblem(txtDob.Text, chkSamePatient.Checked, DateOnly.FromDateTime(DateTime.Today))
            : null;

    /// <summary>
    /// Built only for a reason that needs a signed form. The date of birth is parsed against today,
    /// the same-patient time is included only while the box is ticked, and the request form may be
    /// null.
    /// </summary>
    TransferCheck? TransferNow()
        => (Authority?.SignedForm ?? false)
            ? new TransferCheck(DateOfBirth.Parse(txtDob.Text, DateOnly.FromDateTime(DateTime.Today)),
                chkSamePatient.Checked ? samePatientAt : null, requestForm)
            : null;

    /// <summary>The number as typed; empty when the field is off this recipient.</summary>
    string SubjectNumber => sendingTo?.Person == false ? txtSubjectRef.Text : "";
    /// <summary>
    /// Null whenever RecordSubject.From returns null; UpdateFilesFor and UpdateSummary then leave
    /// the subject out of their text.
    /// </summary>
    string? SubjectName
        => RecordSubject.From(txtSubjectName.Text, SubjectNumber)?.Display;
    /// <summary>The one the receiver matches files by: two spellings of one name, and
    /// two leading zeros, must not look like two cases. Null with nothing to say who.</summary>
    string? SubjectKey
        => RecordSubject.Key(txtSubjectName.Text, SubjectNumber);

    /// <summary>
    /// Names the subject when SubjectName has one, otherwise falls back to the practice's word for
    /// the person.
    /// </summary>
    void UpdateFilesFor()
    {
        var w = settings.Words;
        lblFilesFor.Text = SubjectName is string who
            ? "Open Preview and check for each file. Tick Checked once you're sure it's for " + who + "."
            : "Open Preview and check for each file. Tick Checked once you're sure it's for the right " + w.Person + ".";
    }

    void UpdateTickHint()
    {
        // A file counts as outstanding unless it is both previewed and ticked. For example, with
        // three files where one is done and one is ticked but not previewed, this gives 2 and the
        // hint reads "(2 to go)".
        var unticked = fileRows.Checks.Entries.Count(e => !e.Checked || !e.Previewed);
        // Hidden when there are no files, even though the count is then 0 anyway.
        lblTickHint.Visible = fileRows.Count > 0 && unticked > 0;
        lblTickHint.Text = unticked == 1
            ? "Preview and check the file above, then tick Checked to go on."
            : $"Preview and check each file above, then tick Checked to go on ({unticked} to go).";
    }

    /// <summary>Saved recipients; an unreadable file reads as none, never a crash.</summary>
    IReadOnlyList<SavedRecipient> SavedRecipientsNow()
    {
        // Only IO, access and cryptography failures are swallowed; any other exception still
        // propagates.
        try { return savedRecipients.Load(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException)
        { Diag.Warn("Couldn't read the saved recipients", ex); return []; }
    }

    /// <summary>Remember the recipient for next time; a failure to write this file is
    /// not worth failing the send, and autocomplete is only a convenience.</summary>
    internal static void RememberRecipient(ZensaVik.Core.SavedRecipientStore store, string name, string company, string email, string mobile,
        string? kind = null)
    {
        // SavedRecipient.From can return null, and then nothing is stored; the timestamp is taken
        // in UTC.
        var saved = SavedRecipient.From(name, company, email, mobile, DateTime.UtcNow, kind);
        if (saved == null) { return; }
        // Write failures of the same three kinds are logged and dropped, so the caller carries on.
        try { store.Remember(saved); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException)
        { Diag.Warn("Couldn't save the recipient for next time", ex); }
    }

    // The chosen reason, whichever the practice offered.
    ReleaseAuthority? Authority => reasonTiles.FirstOrDefault(t => t.Checked)?.Tag as ReleaseAuthority;

    /// <summary>Lay out a reason tile per authority, in order, four across;
    /// <paramref name="enlarge"/> scales them for the start screen.</summary>
    void BuildReasonTiles(bool enlarge = false)
    {
        // Rebuilt whenever the practice's set of reasons differs from the
        // one on screen.
        foreach (var t in reasonTiles) { pReason.Controls.Remove(t); t.Dispose(); }
        // reasonsFor records which practice type the tiles were built for, so other code can tell
        // when they need rebuilding.
        reasonTiles.Clear();
        reasonsFor = settings.PracticeType;
        var reasons = settings.Words.Reasons;
        const int w = 174;
        // At most eight tiles, in two rows of four; a reason past the eighth gets no tile and
        // cannot be chosen.
        for (int i = 0; i < reasons.Count && i < 8; i++)
        {
            var a = reasons[i];
            var tile = new Tile { Text = a.Short, Glyph = a.Glyph, Tag = a, AccessibleName = a.Label };
            // Column is i % 4 and row is i / 4. For i = 5 that gives x = 1 × 182 = 182 and y = 40
            // + 58 = 98.
            tile.SetBounds(i % 4 * (w + 8), 40 + (i / 4) * 58, w, 50);
            // Only a tile becoming checked calls AuthorityChanged; unchecking alone calls nothing,
            // which is why the code elsewhere calls AuthorityChanged by hand after clearing tiles.
            tile.CheckedChanged += (s, e) => { if (((Tile)s!).Checked) { AuthorityChanged(); } };
            if (enlarge) { Ui.Enlarge(tile); }
            reasonTiles.Add(tile);
            pReason.Controls.Add(tile);
        }
    }

    void BuildKindTiles(bool enlarge = false)
    {
        // The kind chosen before, so the rebuilt tiles can restore it.
        var was = sendingTo?.Code;
        // Old tiles are removed from the panel and disposed before the list is cleared.
        foreach (var t in kindTiles) { pWhoseRecords.Controls.Remove(t); t.Dispose(); }
        kindTiles.Clear();
        // kindsFor is compared with the practice type in ApplyPracticeWords to decide whether to
        // rebuild.
        kindsFor = settings.PracticeType;

        var kinds = SendingTo.Kinds(settings.PracticeType);
        // Splits 720 pixels evenly, leaving 8-pixel gaps; for 3 kinds each tile is (720 − 16) / 3
        // = 234 wide.
        int w = (720 - (kinds.Count - 1) * 8) / kinds.Count;
        for (int i = 0; i < kinds.Count; i++)
        {
            var k = kinds[i];
            var tile = new Tile { Text = k.TileLabel, Glyph = k.Glyph, Tag = k, AccessibleName = "Sending to: " + k.TileLabel };
            tile.SetBounds(i * (w + 8), 50, w, 60);
            // The tile's Tag carries its RecipientKind into KindChanged.
            tile.CheckedChanged += (s, e) => { if (((Tile)s!).Checked) { KindChanged((RecipientKind)((Tile)s!).Tag); } };
            if (enlarge) { Ui.Enlarge(tile); }
            kindTiles.Add(tile);
            pWhoseRecords.Controls.Add(tile);
        }
        // Cleared so that checking the matching new tile goes through KindChanged, which sets it
        // again and refreshes everything that depends on it.
        sendingTo = null; // set by the restoring tile's event
        var back = kindTiles.FirstOrDefault(t => ((RecipientKind)t.Tag!).Code == was);
        // With no earlier kind, or one the new practice type doesn't offer, no tile is checked,
        // and ShowKind lays the fields out for no kind.
        if (back != null) { back.Checked = true; } else { ShowKind(); }
    }

    void KindChanged(RecipientKind kind)
    {
        sendingTo = kind;
        ShowError(null);
        // A suggestion made for one recipient must not survive into another.
        if (suggestedReason != null && Authority == suggestedReason)
        {
            // Only a reason that was suggested is cleared; a reason the person chose stays.
            // AuthorityChanged is called by hand because unticking fires nothing.
            foreach (var t in reasonTiles) { t.Checked = false; }
            suggestedReason = null;
            AuthorityChanged();
        }
        ShowKind();
        UpdateSummary();
        ShowMode();
    }

    void ShowKind()
    {
        // A null label means this kind has no number field.
        var about = SendingTo.NumberLabel(sendingTo);
        // The number field shows before any kind is chosen, and for any kind that has a number
        // label.
        var person = sendingTo == null || about != null;
        lblSubjectRef.Visible = txtSubjectRef.Visible = person;
        // With a kind-specific label the field is marked optional; otherwise it takes the
        // practice's generic reference wording.
        lblSubjectRef.Text = about == null ? settings.Words.Terms.ReferenceField : about + " (optional)";
        lblSubject.Text = sendingTo?.Person == true ? settings.Words.Terms.FullNameField : settings.Words.Terms.SubjectField;
        txtSubjectName.Label = settings.Words.Terms.SubjectLabel;
        // Only Person == false gets the note about the number in the subject; no kind or a person
        // kind gets the stays-on-this-PC note.
        lblSubjectNote.Text = sendingTo?.Person == false
            ? "The " + settings.Words.Person + "'s name stays on this PC. Their number goes in the email subject, so they can file it."
            : "These details stay on this PC for your records. We never put them in the email or SMS, or send them to ZensaVik.";
        // Placed after the label changes, so the lock note is positioned against the current field
        // visibility.
        PlaceLockNote();
        recipientPanel?.SetKind(sendingTo);
    }

    /// <summary>Shows the transfer fields when the reason needs them, and puts the
    /// lock note below whichever fields are showing.</summary>
    void PlaceLockNote()
    {
        // Uses the same rule as ShowKind for when the number field shows.
        var personal = sendingTo == null || SendingTo.NumberLabel(sendingTo) != null;
        var patient = Authority?.SignedForm ?? false;
        lblDob.Visible = txtDob.Visible = lblDobText.Visible = chkSamePatient.Visible = patient;
        // Before lockNoteRow exists, only the transfer fields' visibility is updated.
        if (lockNoteRow == null) { return; }
        // The note sits under whichever visible field is lowest: the number or name box, or the
        // same-patient checkbox when transfer fields show.
        var under = Math.Max(personal ? txtSubjectRef.Bottom : txtSubjectName.Bottom,
            patient ? chkSamePatient.Bottom : 0);
        // The 16-pixel gap grows once startReady is set, to (int)(16 × 1.15) = 18.
        lockNoteRow.Top = under + (int)(16 * (startReady ? 1.15f : 1));
    }

    // Checks the reason suggested for this recipient, unless the person chose another.
    void PickSuggestedReason()
    {
        // A reason the person picked that differs from the last suggestion is never overridden.
        if (Authority != null && Authority != suggestedReason) { return; }
        var pick = ReleaseAuthority.Suggested(settings.Words.Reasons, sendingTo?.Code);
        // When the suggestion is already the chosen reason, only its note is shown.
        if (pick == Authority && pick != null) { lblSuggested.Visible = true; return; }

        suggestedReason = pick;
        // Tags are compared by reference. A null pick, or one without a tile, matches nothing and
        // falls to the else branch, which clears every tile.
        var tile = reasonTiles.FirstOrDefault(t => t.Tag == (object?)pick);
        if (tile != null) { tile.Checked = true; }
        else
        {
            // Unticking fires nothing, so update by hand.
            foreach (var t in reasonTiles) { t.Checked = false; }
            AuthorityChanged();
        }
        // The note is empty unless there is both a suggestion and a chosen kind.
        lblSuggested.Text = pick != null && sendingTo != null ? SendingTo.SuggestedNote(sendingTo) : "";
        lblSuggested.Visible = pick != null;
    }

    /// <summary>The contact dialog; null on cancel.</summary>
    ContactInfo? PickContact(string kind)
    {
        // The dialog is disposed when the method returns, after Picked has been read.
        using var dialog = new ContactsForm(cloud, settings.PracticeType, kind);
        return dialog.ShowDialog(this) == DialogResult.OK ? dialog.Picked : null;
    }


    /// <summary>Fresh contacts if the cloud answers, else what was fetched last
    /// time. With contacts switched off, the contact picker goes.</summary>
    async Task RefreshContactsAsync()
    {
        // Gets fresh contacts if the cloud answers, otherwise the ones fetched last time.
        var fresh = await cloud.ContactsOrLastAsync(CancellationToken.None);
        // The form may have closed while awaiting, so its controls are left alone.
        if (IsDisposed) { return; }
        // Only an explicit false removes the picker; a null ContactsOn leaves it in place.
        if (cloud.ContactsOn == false) { recipientPanel.PickContact = null; }
        recipientPanel.LoadContacts(fresh);
    }

    /// <summary>Saves the recipient to the practice's contacts when the person
    /// asked to, for any kind of recipient other than the person the records
    /// are about.</summary>
    /// <param name="email">The approved address.</param>
    internal static async Task SaveContactAsync(CloudClient cloud, RecipientPanel panel, string email, Action<string> log)
    {
        // Nothing is saved unless the box was ticked and the kind is known and is not the person
        // the records are about.
        if (!panel.SaveToContacts || panel.Kind is not { Person: false }) { return; }
        string? mobile;
        // Only these four choices are carried into the contact change; any other choice leaves
        // that field null.
        if (panel.Choice is "sms" or "phone" or "signin" or "photo_id") { mobile = panel.Choice; } else { mobile = null; }
        try
        {
            var saved = await cloud.SaveContactAsync(null,
                new ContactChange(panel.Kind!.Code, panel.Company, null, email, null, mobile, false), CancellationToken.None);
            // The saved contact's display name comes back from the cloud and goes into the log
            // message.
            log("Saved " + saved.Display + " to your contacts. Confirm its mailbox from Menu > Contacts.");
        }
        catch (Exception ex) when (ex is CloudException or HttpRequestException)
        { log("Couldn't save it to your contacts: " + ex.Message); }
    }

    /// <summary>Puts the practice's own words on the window's title, tips, labels
    /// and tiles.</summary>
    void ApplyPracticeWords()
    {
        var w = settings.Words;
        var terms = w.Terms;
        lblEdition.Edition = w.Edition;
        // Sets the window title from the app name, the edition, the version and the website.
        Text = (AppName + " " + w.EditionName + " " + AppVersion) + " - " + Website;

        // Finds the first InfoTip on page i; First throws if that page has none.
        InfoTip Tip(int i) => pages[i].Controls.OfType<InfoTip>().First();
        Tip(3).SetTip("PDFs, Office files, photos, scans and other files. Each is encrypted on this PC and sent as a secure link. The originals and " + w.Untouched + " never change. Open Preview and check for each one, then tick Checked, before you go on. Your antivirus usually checks files as ZensaVik opens them; ZensaVik's server can't see inside them, so keep real-time protection on.");
        Tip(2).SetTip(w.ReasonTip);
        lblSendingTo.Text = "Whose " + w.Items + "?";
        lblSubject.Text = terms.SubjectField;

        // Kind tiles are rebuilt only when the practice type differs from the one they were built
        // for.
        if (settings.PracticeType != kindsFor) { BuildKindTiles(enlarge: true); }
        ShowKind();
        UpdateFilesFor();
        lblRecord.Text = "Record this " + w.Act + " in " + w.File;
        // Replies show only where the practice's words offer health guides.
        menuReplies.Visible = replyTile.Visible = w.HealthGuides;
        // Called last, so the start tiles see the words and visibility set above.
        UpdateStartTiles();
    }

    #region What you can send

    /// <summary>The first check answered No, or null when none of them stops the send.</summary>
    ReleaseCheck? FirstStop()
        => checkAnswers.FirstOrDefault(a => a.Value == false)?.Tag as ReleaseCheck;

    void AuthorityChanged()
    {
        // S scales design pixels by startScale, so the check card lines up with the enlarged start
        // layout.
        int S(int x) => (int)(x * startScale);
        ShowError(null);
        // The controls are copied with ToList first because disposing a control takes it out of
        // the collection being walked.
        foreach (Control c in checkCard.Controls.Cast<Control>().ToList()) { c.Dispose(); }
        checkAnswers.Clear();
        var a = Authority;
        // The set of checks depends on whether photo ID is in play; with no reason chosen it is
        // empty.
        var checks = a?.ChecksFor(recipientPanel.PhotoId || recipientPanel.Choice == "photo_id")
            ?? [];
        checkCard.Visible = checks.Count > 0;
        if (checks.Count > 0)
        {
            var card = new Panel { BackColor = Look.Soft, Font = new Font("Segoe UI", 9.5f) };
            card.Controls.Add(new Label { Text = "Before you release it", AutoSize = true, Location = new Point(0, 0), ForeColor = Look.Slate, Font = new Font("Segoe UI", 9.5f, FontStyle.Bold) });
            int y = 26;
            foreach (var c in checks)
            {
                // The approval question says "Not yet" rather than "No".
                var yes = new YesNo(c.Question, c.Question.StartsWith("Approved") ? "Not yet" : "No")
                { Location = new Point(546, y), Tag = c };
                yes.Changed += ChecksChanged;
                card.Controls.Add(new Label { Text = c.Question, Location = new Point(0, y + 7), AutoSize = true, ForeColor = Look.Ink });
                card.Controls.Add(yes);
                checkAnswers.Add(yes);
                // Rows are 38 pixels apart from y = 26; with three checks y ends at 140 and the
                // card is 696 × 176 before Enlarge.
                y += 38;
            }
            // The note for an answer that stops the send, under the questions.
            lblCheckNote = new Label { Bounds = new Rectangle(0, y + 2, 696, 32), ForeColor = Look.WarnInk, BackColor = Look.WarnTint, Padding = new Padding(8, 7, 8, 0), Visible = false };
            card.Controls.Add(lblCheckNote);
            card.Size = new Size(696, y + 36);
            Ui.Enlarge(card);
            card.Location = new Point(S(12), S(CardY));
            checkCard.Controls.Add(card);
            checkCard.Height = card.Height + S(20);
        }
        // Later controls stack under the check card, or take its place at its top when it is
        // hidden.
        int under = checks.Count > 0 ? checkCard.Bottom + S(8) : checkCard.Top;

        var patient = a?.SignedForm ?? false;
        formCard.Visible = patient;
        if (patient)
        {
            // The transfer form card goes under the checks, and anything after it moves below it.
            formCard.Top = under;
            under = formCard.Bottom + S(8);
        }

        lblSuggested.Top = under;
        // The suggestion note shows only while the suggested reason is chosen.
        lblSuggested.Visible = a != null && a == suggestedReason;
        // The transfer fields on the first page depend on the reason, so they are laid out again
        // here.
        PlaceLockNote();
        UpdateNav();
    }

    /// <summary>The signed form card says whether a form is attached.</summary>
    void ShowForm()
    {
        // Title, line and button text all switch on whether requestForm is set.
        formCard.Title = requestForm == null ? "Request form (optional)" : requestForm.Name;
        formCard.Line = requestForm == null
            ? "The signed form, scanned or emailed. It isn't sent."
            : "Not sent. Named in the record and saved with it.";
        formCard.Action.Text = requestForm == null ? "Attach" : "Remove";
    }

    /// <summary>Attach the request form, or take it off: a form someone attached and
    /// then decided not to send shouldn't need restarting the transfer to lose.</summary>
    void AttachOrRemoveForm()
    {
        ShowError(null);
        // A second press removes the attached form without opening the picker.
        if (requestForm != null) { requestForm = null; ShowForm(); return; }
        using var dialog = new OpenFileDialog
        {
            Title = "Attach the signed request form",
            Filter = "PDFs and scans|*.pdf;*.jpg;*.jpeg;*.png;*.tif;*.tiff;*.heic|All files (*.*)|*.*",
        };
        if (dialog.ShowDialog(this) != DialogResult.OK) { return; }
        // Only read and access failures are caught and shown; requestForm then keeps its null
        // value.
        try { requestForm = SignedRequestForm.From(dialog.FileName); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { ShowError("Couldn't read " + Path.GetFileName(dialog.FileName) + ": " + ex.Message); return; }
        // Only the size is logged, never the file name.
        Diag.Info($"Send: request form attached for a transfer of care ({requestForm.Bytes} bytes).");
        ShowForm();
    }

    void ChecksChanged()
    {
        // The note under the checks shows the first No answer's IfNot text, or hides when no
        // answer stops the send.
        var stop = FirstStop();
        if (lblCheckNote != null) { lblCheckNote.Visible = stop != null; lblCheckNote.Text = stop?.IfNot ?? ""; }
        ShowError(null);
        UpdateNav();
    }
    #endregion

    /// <summary>The practice's own reference for this item, or null.</summary>
    string? Reference => TheirReference.Clean(SubjectNumber);

    void UpdateSummary()
    {
        // Adds up the bytes of every file, for the size shown in both summary lines.
        var total = Files.Sum(f => f.Bytes);
        int n = fileRows.Count;
        // The plural follows the count: 1 gives "1 file", 2 gives "2 files".
        var body = $"{n} file{(n == 1 ? "" : "s")}, {Sizes.MB(total)}";
        lblProtect.Text = body + "  ·  encrypted on this PC and sent as a secure link";
        lblFits.Text = "✓  " + body + ": one email with a secure link, no attachments, no copies on this PC";

        // A mailbox recipient gets the files in their mailbox, so the send row
        // and the server note are for everyone else.
        var mailbox = recipientPanel.Mailbox;
        // The server note shows only when the server sends and there is no mailbox recipient.
        lblServerNote.Visible = SendBy == "server" && mailbox == null;
        sendRow.Visible = mailbox == null;
        // The name falls back from the mailbox practice, to the recipient's name, to their
        // company.
        var who = mailbox != null ? mailbox.PracticeName + "'s ZensaVik mailbox" : recipientPanel.RecipientName ?? recipientPanel.Company;
        var email = recipientPanel.Email;
        var sms = recipientPanel.LinkSmsMobile;
        // Each part is added only when present; with no email but an SMS, the SMS part follows a
        // comma instead of "and".
        lblReady.Text = $"{n} file{(n == 1 ? "" : "s")}" + (SubjectName is string w ? " for " + w : "") +
            (email.Length == 0 ? "" : ", to " + (who != null ? who + " (" + email + ")" : email)) +
            (sms == null ? "" : (email.Length == 0 ? ", " : " and ") + "by SMS to " + Mobile.Display(sms)) + ".";

        UpdatePreview();
    }

    /// <summary>What will be sent, as the recipient will see it.</summary>
    void UpdatePreview()
    {
        // With no link-days selection yet, the preview is left as it is.
        if (cboLinkDays.SelectedIndex < 0) { return; }
        var mailbox = recipientPanel.Mailbox;
        if (mailbox != null)
        {
            // The files travel to the practice's own ZensaVik mailbox
            // now; what lands in the inbox is a notice, never the
            // contents. So that's what has to be reviewed.
            var notice = LinkEmailText.MailboxNewFiles(
                settings.PracticeName ?? "Your practice", fileRows.Count, Reference, "[mailbox link]");
            txtPreview.Text =
                "ZensaVik emails " + mailbox.PracticeName + ". The files go to their ZensaVik mailbox, and they open them there with no code.\r\n\r\n" +
                $"To: {mailbox.Email}\r\nSubject: {notice.Subject}\r\n\r\n{notice.Text()}";
            return;
        }

        // LinkChoice supplies the days, check and channel, so the expiry shown is now plus that
        // many days.
        var link = LinkChoice();
        var e = ZensaVik.Core.EmailText.BuildLink(settings, "[secure link]", fileRows.Count,
            DateTime.Now.AddDays(link.Days), link.Check, Reference, link.Channel);
        // Sent from the account or the server, the email carries the practice's
        // signature.
        if (SendBy == "account" || SendBy == "server") { e = ZensaVik.Core.EmailText.Signed(settings, e); }

        // With an SMS going too, the preview notes it; with no email address,
        // the note is all there is.
        var mobile = recipientPanel.LinkSmsMobile;
        var note = mobile != null ? "SMS to " + Mobile.Display(mobile) + ": ZensaVik sends the link." : null;
        // The address confirmed on the recipient page takes precedence over whatever the panel now
        // holds.
        var to = confirmedRecipient ?? recipientPanel.Email;
        txtPreview.Text = note != null && string.IsNullOrWhiteSpace(to)
            ? note
            : (note != null ? note + "\r\n\r\n" : "") + "To: " + to + "\r\nSubject: " + e.Subject + "\r\n\r\n" + e.Text();
    }

    /// <summary>The stored key for the item selected, whatever its wording.</summary>
    string SendBy => cboSendBy.SelectedIndex < 0 ? settings.SendBy : sendByKeys[cboSendBy.SelectedIndex];

    /// <summary>Rebuilt each time the page is reached, because it depends
    /// on whether Outlook, another mail program or an account is available.</summary>
    void FillSendBy()
    {
        // The flag is raised for the whole rebuild and lowered at the end.
        fillingSendBy = true;
        var current = settings.SendBy;
        sendByKeys.Clear();
        cboSendBy.Items.Clear();
        // The account option is offered only with a mail account; Outlook and mailto are always
        // listed.
        if (settings.HasMailAccount) { AddSendBy("account"); }
        AddSendBy("outlook");
        AddSendBy("mailto");
        // The ZensaVik server only while it is the saved choice and not
        // switched off.
        if (current == "server" && !settings.ServerEmailOff) { AddSendBy("server"); }
        // If the saved choice isn't listed, the default for the detected email app is picked; if
        // that isn't listed either, IndexOf gives −1 and nothing is selected.
        var i = sendByKeys.IndexOf(current);
        cboSendBy.SelectedIndex = i >= 0 ? i
            : sendByKeys.IndexOf(SendWays.DefaultFor(
                new SendWays.Environment(EmailApp.Detect(), false, false, null, true), false));
        fillingSendBy = false;
    }

    /// <summary>Looks like an address: one @, something on each side,
    /// no spaces; with a name before it, no leading angle bracket.</summary>
    static bool IsEmail(string s) => SendFlow.IsEmail(s);

    #region Replies and canned messages

    /// <summary>Opened from the menu or the tile. From the Reply page this is
    /// Back, so coming off the picker doesn't lose the way back.</summary>
    void OpenReplies()
    {
        // The return page is kept only when coming from elsewhere, so reopening from the reply
        // page keeps the earlier way back.
        if (page != ReplyPage) { replyReturn = page; }
        replyPanel.ShowPicker();
        GoTo(ReplyPage);
    }

    /// <summary>Back to the start screen, <b>and end a send the person
    /// has begun</b> rather than leaving it sitting there.</summary>
    void GoHome()
    {
        // Does nothing while a send is running.
        if (running) { return; }
        // Leaving page 7 or the clean page resets the send with StartAgain before the start screen
        // on page 9 is shown.
        if (page == DonePage || page == CleanPage) { StartAgain(); }
        GoTo(StartPage);
    }
    #endregion

    /// <summary>Opens a send for one transfer of care; false when no main window
    /// is open or it doesn't take the send.</summary>
    internal static bool OpenTransferSend()
    {
        // Only the first open MainForm is asked, and the result is whatever its OpenSend returns.
        var form = System.Windows.Forms.Application.OpenForms.OfType<MainForm>().FirstOrDefault();
        return form != null && form.OpenSend(SendFlow.TransferOut);
    }
}
