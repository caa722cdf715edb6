/*
 * Runs the receiving practice's two wizards for an incoming records transfer. RecordsWizardForm
 * takes staff through four steps: the signed consent, a name and date-of-birth check against their
 * own entry, the old practice's contact details, and a request sent through CloudClient. A
 * mismatch can be settled by updating the entry, retyping it in PatientEntryForm, resending the
 * consent link or cancelling the transfer. RecordsFinishForm later lists the received files,
 * builds the record PDF and, once staff confirm filing, deletes the transfer's files and marks it
 * done. Each form holds a RecordsTransferLocal that is replaced whenever a CloudClient call
 * returns an updated copy, and NextAsync checks each step before moving on.
 */
using System.Diagnostics;
using ZensaVik.Contracts;
using ZensaVik.Core;
using ZensaVik.Platform.Windows;

namespace PDFCompressor;

/// <summary>Receiving side: checking the consent against the record, and requesting the records.</summary>
internal sealed class RecordsWizardForm : StepForm
{
    private readonly AppSettings settings;
    private readonly CloudClient cloud;
    /// <summary>
    /// Replaced rather than changed whenever a cloud call returns an updated transfer, such as a
    /// correction or the review mark, so later steps and Differences read the latest copy.
    /// </summary>
    private RecordsTransferLocal local;
    /// <summary>
    /// Null when there is no consent JSON on disk; every step then treats the consent as a paper
    /// one.
    /// </summary>
    private RecordsConsentAnswers? answers;
    /// <summary>
    /// Kept on the form rather than read from the control, so the tick survives the check step
    /// being rebuilt.
    /// </summary>
    private bool checkedAgainstRecord;
    /// <summary>
    /// practiceName and practiceEmail follow the step 2 text boxes and are read by step 3 and
    /// SendAsync, so they outlast rebuilds of each step.
    /// </summary>
    private string practiceName;
    private string practiceEmail;

    /// <summary>
    /// Indices 0 to 3 match the cases in Build and NextAsync; the last index also turns the Next
    /// button into Send request.
    /// </summary>
    protected override string[] Steps => ["Review", "Check details", "Previous practice", "Send"];
    protected override string[] Titles =>
        ["Review the consent", "Check the details", "Who has the records now?", "Send the request"];

    public RecordsWizardForm(AppSettings s, CloudClient c, RecordsTransferLocal l)
        : base("Process consent", "\uE8E5", 608, 356)
    {
        ModeText = "Transfer in";
        StepPrefix = "Process consent";
        settings = s;
        cloud = c;
        local = l;
        practiceName = l.OldPracticeName ?? "";
        practiceEmail = l.OldPracticeEmail ?? "";
        if (l.ConsentJsonPath is { } p && System.IO.File.Exists(p))
        {
            // Only the first item of the Parse result is used.
            answers = RecordsConsentAnswers.Parse(System.IO.File.ReadAllBytes(p)).Item1;
        }

        // Falls back to the previous practice the patient named in the consent only when the
        // transfer had none stored; the email has no such fallback.
        if (answers is not null && practiceName.Length == 0)
        {
            practiceName = answers.PreviousPractice.Name;
        }

        // The first step is built only once the form is on screen.
        Shown += (_, _) => Show(0);
    }

    /// <summary>
    /// The sibling of the received-files folder: if Received sits in Documents\ZensaVik, this
    /// gives Documents\ZensaVik\Records. The finish form reuses it.
    /// </summary>
    public static string RecordsFolder =>
        Path.Combine(Path.GetDirectoryName(WindowsPlatform.ReceivedFiles.Folder)!, "Records");

    /// <summary>
    /// Text for the done screen; stays empty until a request, resend or cancel completes.
    /// </summary>
    public string Result { get; private set; } = "";

    /// <summary>
    /// Recomputed on every read, so a correction to local shows at once. It is empty when there are
    /// no parsed answers, so a paper consent never blocks step 1.
    /// </summary>
    private IReadOnlyList<string> Differences =>
        answers is null ? [] : RecordsTransferCheck.Differences(answers, local);

    protected override void Build(int i)
    {
        btnNext.Text = i == Steps.Length - 1 ? "&Send request" : "&Next";
        switch (i)
        {
            case 0:
            {
                // An electronic consent shows when and by whom it was signed, plus its scope. An
                // urgent scope adds the reason in brackets only if one was given, so reason
                // "surgery" gives ". Urgent: within 7 days (surgery)". With no answers, a paper
                // consent shows a fixed line and anything else shows nothing.
                var summary = answers is null
                    ? (local.PaperConsent ? "Signed on paper." : "")
                    : $"Signed {answers.SignedAt.ToLocalTime():d MMMM yyyy 'at' h:mm tt} by {answers.Signature.Name}.\n"
                      + $"Send: {answers.Scope.SendText}"
                      + (answers.Scope.Urgent
                          ? ". Urgent: within 7 days" +
                            (answers.Scope.Reason.Length > 0 ? " (" + answers.Scope.Reason + ")" : "")
                          : ".");
                // InfoCard returns its control, so its Bottom plus a gap becomes the next card's
                // top.
                var y = InfoCard(0, "\uE8A5", $"Consent from {local.PatientName}", summary).Bottom + 10;
                y = InfoCard(y, "\uE73E", "How the patient was checked",
                    $"By {RecordsTransferCheck.IdentityWords(local)}.", Look.GoodTint, Look.Good).Bottom + 14;

                var open = new PillButton("Open the consent", false, "\uE8A5") { Location = new Point(0, y), Height = 34 };
                open.FitWidth(160);
                open.Click += (_, _) =>
                {
                    // Prefers the electronic consent PDF and falls back to the paper scan; the
                    // click does nothing when neither path is set.
                    if ((local.ConsentPdfPath ?? local.PaperConsentPath) is { } pdf)
                    {
                        Open(pdf);
                    }
                };
                body.Controls.Add(open);
                break;
            }
            case 1:
                BuildCheck();
                break;
            case 2:
            {
                var txtName = Field("Practice name", practiceName, 0, 440, 200);
                var txtEmail = Field("Their email", practiceEmail, 66, 440, 254);
                var hint = new Label
                {
                    Location = new Point(0, 122),
                    Size = new Size(600, 22),
                    ForeColor = Look.Slate
                };
                // Sets the hint's text and colour: neutral guidance when the box is empty or only
                // whitespace, otherwise good or warning depending on LinkEmailText.IsAddress.
                void Hint()
                {
                    var good = LinkEmailText.IsAddress(txtEmail.Text);
                    hint.Text = txtEmail.Text.Trim().Length == 0
                        ? "They sign in with this email to open the link."
                        : good ? "Looks right." : "That email address doesn't look right.";
                    hint.ForeColor = txtEmail.Text.Trim().Length == 0
                        ? Look.Slate
                        : good ? Look.Good : Look.WarnInk;
                }

                // Edits go straight into the fields, so NextAsync checks what was typed without
                // reading the controls.
                txtName.TextChanged += (_, _) => practiceName = txtName.Text;
                txtEmail.TextChanged += (_, _) => { practiceEmail = txtEmail.Text; Hint(); };
                Hint();

                var look = new PillButton("Look up on healthdirect...", false, "\uE897")
                { Location = new Point(0, 160), Height = 34 };
                look.FitWidth(200);
                // The trimmed practice name is copied to the clipboard before the directory page
                // opens, so staff can paste it into its search. A clipboard error does not stop
                // the page from opening.
                look.Click += (_, _) =>
                {
                    try
                    {
                        if (practiceName.Trim().Length > 0)
                        {
                            System.Windows.Forms.Clipboard.SetText(practiceName.Trim());
                        }
                    }
                    catch
                    {
                    }

                    Open("https://www.healthdirect.gov.au/australian-health-services");
                    Status(practiceName.Trim().Length > 0
                        ? "Opened healthdirect. The practice name is copied: paste it into their search."
                        : "Opened healthdirect.");
                };
                body.Controls.AddRange([hint, look]);
                break;
            }
            case 3:
            {
                // The server path is described only when settings choose it and
                // ServerEmailProblem(true) reports nothing. Otherwise the text names the current
                // Windows mail account, or says that a draft email opens.
                var byServer = settings.SendBy == "server" && cloud.ServerEmailProblem(true) is null;
                var y = InfoCard(0, "\uE715", $"Ask {practiceName.Trim()} for the records",
                    $"To {practiceEmail.Trim()}, with {local.PatientName}'s signed consent.").Bottom + 10;
                var how = byServer
                    ? "ZensaVik emails it for you. Sent by ZensaVik's separate mail service, which never has your files."
                    : WindowsMailAccounts.Current(settings) is { } m
                        ? $"It goes from {m.Address}."
                        : "An email opens for you to check and send.";
                InfoCard(y, "\uE946", "How it goes",
                    how +
                    "\nThey sign in with that email, or call you for a code. Records arrive under Received.");
                break;
            }
        }
    }

    /// <summary>
    /// Shows one of three states: a paper consent with no answers, mismatched details with four
    /// ways out, or a match. Only the paper and match states add the confirmation tick; the
    /// mismatch branch returns early, and NextAsync refuses to go on while differences remain.
    /// </summary>
    private void BuildCheck()
    {
        var diffs = Differences;
        if (answers is null)
        {
            InfoCard(0, "\uE8A5", "Signed on paper",
                "Check the paper consent against the patient's record.");
        }
        else if (diffs.Count > 0)
        {
            var y = InfoCard(0, "\uE7BA", "The patient's details don't match yours",
                "Fix this before you go on:\n" + string.Join("\n", diffs), Look.WarnTint, Look.Warn).Bottom + 12;
            var update = new PillButton("The patient's details are right: update mine", true, "")
            { Location = new Point(0, y), Size = new Size(380, 34) };
            var correct = new PillButton("Correct my entry...")
            { Location = new Point(0, y + 42), Size = new Size(380, 34) };
            var ask = new PillButton("Ask the patient to sign again...")
            { Location = new Point(0, y + 84), Size = new Size(380, 34) };
            var cancel = new PillButton("Cancel this transfer and start again...")
            { Location = new Point(0, y + 126), Size = new Size(380, 34) };

            // Takes the patient's consent answers as correct and writes them over the practice's
            // entry. It then rebuilds step 1 so Differences is worked out again.
            update.Click += (_, _) =>
            {
                local = cloud.CorrectPatient(local, answers.Patient.FirstName, answers.Patient.Surname,
                    answers.Patient.DateOfBirth, answers.Patient.OtherNames);
                Show(1);
            };
            // Staff retype the entry. Only an OK result applies it, but step 1 is rebuilt either
            // way.
            correct.Click += (_, _) =>
            {
                using var entry = new PatientEntryForm(local);
                if (entry.ShowDialog(this) == System.Windows.Forms.DialogResult.OK)
                {
                    local = cloud.CorrectPatient(local, entry.FirstName, entry.Surname,
                        entry.DateOfBirth, entry.MiddleName);
                }

                Show(1);
            };
            ask.Click += async (_, _) =>
            {
                // Email is used only when the transfer has no mobile number but does have a
                // consent email; every other case goes by SMS.
                var byEmail = local.Mobile is null && local.ConsentEmail is not null;
                var where = byEmail ? "by email to " + local.ConsentEmail : "by SMS";
                if (System.Windows.Forms.MessageBox.Show(this,
                        $"Close this consent and send {local.PatientName} a new consent link {where}?",
                        Text, System.Windows.Forms.MessageBoxButtons.YesNo,
                        System.Windows.Forms.MessageBoxIcon.Question)
                    != System.Windows.Forms.DialogResult.Yes)
                {
                    return;
                }

                try
                {
                    var doctors = await cloud.DoctorsAsync(CancellationToken.None);
                    // The same two folders are passed as keep to every call here that closes or
                    // cleans up a transfer.
                    var keep = new[] { WindowsPlatform.ReceivedFiles.Folder, RecordsFolder };
                    if (byEmail)
                    {
                        // The email path gets back a new link and its expiry, which ConsentEmail
                        // then sends. A null result from it means the link exists but was not
                        // emailed.
                        var (updated, link, expiresAt) = await cloud.ResendEmailConsentAsync(
                            local, doctors, CancellationToken.None, keep);
                        var mentioned = await ConsentEmail.SendAsync(this, settings, cloud,
                            updated.ConsentRequestId!.Value, updated.ConsentEmail!, link, expiresAt,
                            t => Status(t));
                        Result = (mentioned ?? "A new consent link is ready, but it wasn't emailed.")
                                 + " This one is closed.";
                    }
                    else
                    {
                        await cloud.ResendConsentAsync(local, doctors, CancellationToken.None, keep);
                        Result = "A new consent link has gone to the patient by SMS. This one is closed.";
                    }

                    ShowDone("New link sent", Result);
                }
                catch (Exception ex) when (ex is CloudException or HttpRequestException)
                {
                    Status(ex.Message, true);
                }
            };
            cancel.Click += async (_, _) =>
            {
                // Nothing happens unless staff confirm in the dialog.
                if (!Ask.Show(this, "\uE711", "Cancel and start again?",
                        "This transfer's links stop working, and its files are deleted from this PC. "
                        + "New automated transfer opens with " + local.PatientName + "'s details filled in.",
                        "Cancel and start again", "Keep it"))
                {
                    return;
                }

                try
                {
                    var keep = new[] { WindowsPlatform.ReceivedFiles.Folder, RecordsFolder };
                    // old keeps the transfer as it was before cancelling, so the new-transfer form
                    // opens with this patient's details filled in.
                    var old = local;
                    await cloud.CancelRecordsTransferAsync(local.TransferId, local, keep, CancellationToken.None);
                    using var next = new NewRecordsTransferForm(settings, cloud, old);
                    // Either outcome of the new-transfer dialog ends this wizard on the done
                    // screen, because this transfer is already cancelled.
                    Result = next.ShowDialog(this) == System.Windows.Forms.DialogResult.OK
                        ? "Transfer cancelled. " + next.Result
                        : "Transfer cancelled. Start a new one from Transfer in when you're ready.";
                    ShowDone("Transfer cancelled", Result);
                }
                catch (Exception ex) when (ex is CloudException or HttpRequestException)
                {
                    Status(ex.Message, true);
                }
            };
            body.Controls.AddRange([update, correct, ask, cancel]);
            return;
        }
        else
        {
            InfoCard(0, "\uE73E", "Details match",
                "The patient's name and date of birth match what you entered.",
                Look.GoodTint, Look.Good);
        }

        // The tick sits at 84, below the single info card of the paper or match branch.
        Confirm(84,
            "I've checked the consent against the patient's record",
            "In your practice software.", checkedAgainstRecord,
            on => checkedAgainstRecord = on);
    }

    /// <summary>
    /// Each case checks its step before Show moves on. A failed check only sets a red status and
    /// leaves the step as it is.
    /// </summary>
    protected override async Task NextAsync()
    {
        switch (step)
        {
            case 0:
                Show(1);
                break;
            case 1:
                // Differences is read again here, so a mismatch already corrected no longer
                // blocks.
                if (Differences.Count > 0)
                {
                    Status("Fix the difference first.", true);
                    break;
                }

                if (!checkedAgainstRecord)
                {
                    Status("Tick that you've checked it against the patient's record.", true);
                    break;
                }

                // The review mark is stored only after both checks pass, and its returned copy
                // replaces local.
                local = cloud.MarkConsentReviewed(local);
                Show(2);
                break;
            case 2:
                if (practiceName.Trim().Length == 0)
                {
                    Status("Enter the previous practice's name.", true);
                    break;
                }

                // The name only has to be non-blank; the email must pass the same IsAddress check
                // the hint uses.
                if (!LinkEmailText.IsAddress(practiceEmail))
                {
                    Status("Enter a valid email for the previous practice.", true);
                    break;
                }

                Show(3);
                break;
            case 3:
                await SendAsync();
                break;
        }
    }

    /// <summary>
    /// Next is disabled while the request runs and is enabled again only on failure, so the request
    /// cannot be sent twice. On success the done screen takes over.
    /// </summary>
    private async Task SendAsync()
    {
        btnNext.Enabled = false;
        Status("Making the request...");
        try
        {
            // Sends the electronic consent PDF if there is one, otherwise the paper scan.
            var consentFile = local.ConsentPdfPath ?? local.PaperConsentPath!;
            var bytes = File.ReadAllBytes(consentFile);
            var ext = Path.GetExtension(consentFile).TrimStart('.').ToLowerInvariant();
            // Maps the extension to a type: pdf and png keep their names, and every other
            // extension, such as jpg, is sent as jpeg.
            var type = ext == "pdf" ? "pdf" : ext == "png" ? "png" : "jpeg";
            // The last argument is a callback that shows PracticeKeyForm.AskCode with the check
            // value and the practice's own code.
            var made = await cloud.RequestRecordsAsync(local, practiceName, practiceEmail,
                [(Path.GetFileName(consentFile), type, bytes)], CancellationToken.None,
                settings.PracticeName, settings.PracticePhone,
                check => PracticeKeyForm.AskCode(this, check, cloud.OwnPracticeCode));
            // RecordsEmail works from made.Local, the transfer as returned by the request, and
            // reports its progress in the status line.
            var mentioned = await RecordsEmail.SendAsync(this, settings, cloud, made.Local, status => Status(status));
            // Result starts with how the request was delivered: a direct delivery in ZensaVik
            // names the recipient, otherwise any delivery note is used. The email outcome follows,
            // or a prompt to use Remind when none was reported.
            Result = (made.DeliveredTo is { } to
                ? $"It went straight to {to} in ZensaVik. "
                : made.DeliveryNote is { } note ? note + " " : "")
                + (mentioned ?? "Request made. Use Remind to email the link.");
            // The title follows the email outcome: none gives Request made, a message starting
            // "Email opened" means a draft still needs sending, and anything else means it was
            // sent.
            ShowDone(mentioned is null ? "Request made"
                : mentioned.StartsWith("Email opened") ? "Check and send the email" : "Request sent",
                Result);
        }
        catch (Exception ex) when (ex is CloudException or HttpRequestException or IOException or ArgumentException)
        {
            Status(ex.Message, true);
            btnNext.Enabled = true;
        }
    }
}

/// <summary>Name and date of birth, typed from scratch.</summary>
internal sealed class PatientEntryForm : Form
{
    /// <summary>
    /// The name properties read these boxes live and trimmed; DateOfBirth is set only when Ok
    /// accepts the entry.
    /// </summary>
    private readonly TextBox txtFirst, txtMiddle, txtSurname, txtDob;

    public string FirstName => txtFirst.Text.Trim();
    public string MiddleName => txtMiddle.Text.Trim();
    public string Surname => txtSurname.Text.Trim();
    /// <summary>
    /// Stays unset until Ok succeeds, so callers should read it only after an OK dialog result.
    /// </summary>
    public string DateOfBirth { get; private set; }

    public PatientEntryForm(RecordsTransferLocal local)
    {
        Text = "The patient's details";
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
        Font = new Font("Segoe UI", 9.5f);
        AutoScaleMode = AutoScaleMode.Dpi;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        ShowInTaskbar = false;
        BackColor = Color.White;
        ClientSize = new Size(420, 270);
        Controls.Add(new Label
        {
            Text = "Type them from your practice software, not from the consent " + local.PatientName + " signed.",
            Bounds = new Rectangle(16, 14, 388, 36), ForeColor = Look.Slate, UseMnemonic = false
        });
        int y = 56;
        // One row per box: the label on the left and the box at x 150, 40 apart.
        TextBox Row(string label, int width)
        {
            Controls.Add(new Label { Text = label, Location = new Point(16, y + 3), AutoSize = true });
            var box = new TextBox { Location = new Point(150, y), Width = width, AccessibleName = label };
            Controls.Add(box);
            y += 40;
            return box;
        }
        txtFirst = Row("First name", 254);
        txtMiddle = Row("Middle name (optional)", 254);
        txtSurname = Row("Surname", 254);
        txtDob = Row("Date of birth", 120);
        DobBox.Mask(txtDob);

        var ok = new PillButton { Text = "OK", Size = new Size(90, 30), Location = new Point(216, y + 6), Font = new Font(Font, FontStyle.Bold) };
        var cancel = new PillButton { Text = "Cancel", DialogResult = System.Windows.Forms.DialogResult.Cancel, Size = new Size(90, 30), Location = new Point(314, y + 6) };
        Controls.AddRange(new Control[] { ok, cancel });
        AcceptButton = ok;
        CancelButton = cancel;
        ok.Click += Ok;
        Load += ApplyLook;
    }

    private void ApplyLook(object? sender, EventArgs e)
    {
        Modern.Apply(this);
    }

    private void Ok(object? s, EventArgs e)
    {
        // Parses the typed date with today as the reference date; null means the text could not be
        // read as a date.
        var dob = ZensaVik.Core.DateOfBirth.Parse(txtDob.Text, DateOnly.FromDateTime(DateTime.Today));
        // All three values are required. If one is missing, the dialog stays open with a prompt
        // instead of closing.
        if (FirstName.Length == 0 || Surname.Length == 0 || dob is null)
        {
            MessageBox.Show(this, "Enter the first name, surname and date of birth, like 3/2/1980.", Text);
            return;
        }

        // Stored as year-month-day, so 3 February 1980 becomes 1980-02-03. Setting DialogResult
        // then closes the modal dialog with OK.
        DateOfBirth = dob.Value.ToString("yyyy-MM-dd");
        DialogResult = System.Windows.Forms.DialogResult.OK;
    }
}

/// <summary>Receiving side: saving the records to the patient's file, then cleaning the PC.</summary>
internal sealed class RecordsFinishForm : StepForm
{
    private readonly AppSettings settings;
    private readonly CloudClient cloud;
    /// <summary>
    /// The server's summary of the transfer, passed to MakeTransferRecord when the record PDF is
    /// built.
    /// </summary>
    private readonly RecordsTransferSummary server;
    /// <summary>
    /// Replaced by the stored copy once the record PDF is made, so RecordPdfPath is current.
    /// </summary>
    private RecordsTransferLocal local;
    /// <summary>
    /// Tick state for the clean-up confirmation, kept across rebuilds.
    /// </summary>
    private bool imported;

    protected override string[] Steps => ["Patient file", "Data hygiene"];
    protected override string[] Titles => ["Save to the patient's file", "Clean up this PC"];

    public RecordsFinishForm(AppSettings s, CloudClient c, RecordsTransferLocal l, RecordsTransferSummary srv)
        : base("Finish records transfer", "\uE8E5", 608, 356)
    {
        ModeText = "Transfer in";
        StepPrefix = "Finish";
        settings = s;
        cloud = c;
        local = l;
        server = srv;
        Shown += (_, _) => Show(0);
    }

    public string Result { get; private set; } = "";

    /// <summary>
    /// The same Records folder as the request wizard, so both pass identical keep folders.
    /// </summary>
    private static string RecordsFolder => RecordsWizardForm.RecordsFolder;

    /// <summary>
    /// Checks that the file still exists before opening it, naming any file that has gone. Any
    /// error from opening is shown in the status line instead of being thrown.
    /// </summary>
    private void OpenFile(RecordsReceivedLocal f)
    {
        if (!File.Exists(f.Path))
        {
            Status(f.Name + " isn't in Documents\\ZensaVik\\Received any more.", true);
            return;
        }

        try
        {
            Open(f.Path);
        }
        catch (Exception ex)
        {
            Status(ex.Message, true);
        }
    }

    protected override void Build(int i)
    {
        if (i == 0)
        {
            btnNext.Text = "&Next";
            // A transfer with no list of received files shows an empty card list.
            var files = local.RecordsFiles ?? [];
            body.Controls.Add(new Label
            {
                Text = "Records received for " + local.PatientName,
                Font = Look.Section,
                ForeColor = Look.Navy,
                BackColor = Color.White,
                UseMnemonic = false,
                AutoSize = true,
                Location = new Point(0, 0)
            });
            var list = new CardList
            {
                BackColor = Color.White,
                AccessibleName = "Records received",
                Font = Font
            };
            foreach (var f in files)
            {
                // Presence is checked once, when the step is built. A missing file gets a warning
                // tone and no Open action.
                var present = File.Exists(f.Path);
                list.Items.Add(new CardItem
                {
                    Title = f.Name,
                    Line = $"{DataHygiene.Size(f.Bytes)}  ·  received " + $"{f.CollectedAt.ToLocalTime():d MMM h:mm tt}",
                    Status = present ? "Received" : "Not on this PC",
                    Tone = present ? Tone.Success : Tone.Warning,
                    Action = present ? "Open" : "",
                    ActionPrimary = true,
                    Tag = f
                });
            }

            // Fits between one and three rows: 5 files gives 3 rows and 0 files still gives 1,
            // plus 2 pixels.
            list.SetBounds(0, 30, body.ClientSize.Width - 8,
                Math.Max(1, Math.Min(files.Count, 3)) * list.ItemHeight + 2);
            // Tag carries the file, so both the action button and the menu can reach it.
            list.ActionClicked += item => OpenFile((RecordsReceivedLocal)item.Tag!);
            // One menu is reused; it is cleared and refilled for whichever file was clicked.
            var more = new ContextMenuStrip { ShowImageMargin = false };
            list.MoreClicked += (item, at) =>
            {
                var f = (RecordsReceivedLocal)item.Tag!;
                more.Items.Clear();
                more.Items.Add("&Open").Click += (_, _) => OpenFile(f);
                more.Items.Add("&Show in folder").Click += (_, _) =>
                {
                    try
                    {
                        // Opens Explorer with the file selected; the path is quoted so spaces in
                        // it survive.
                        Process.Start("explorer.exe", "/select,\"" + f.Path + "\"");
                    }
                    catch
                    {
                    }
                };
                more.Show(list, at);
            };
            body.Controls.Add(list);

            var y = InfoCard(list.Bottom + 10, "\uE946", "Import them in your practice software",
                "Then save the record PDF there too.").Bottom + 14;

            // The button reads Open when a record PDF already exists on disk.
            var made = local.RecordPdfPath is not null && File.Exists(local.RecordPdfPath);
            var make = new PillButton(made ? "Open the record PDF" : "Make the record PDF",
                false, "\uE8A5") { Location = new Point(0, y), Size = new Size(220, 34) };
            make.Click += (_, _) =>
            {
                try
                {
                    // Builds the PDF only when it is missing, from the practice's own details plus
                    // the transfer's doctor and provider number. The transfer is then reloaded
                    // from the store so its new RecordPdfPath is used, keeping the old copy if
                    // Find returns null.
                    if (local.RecordPdfPath is null || !File.Exists(local.RecordPdfPath))
                    {
                        var consent = new ConsentReceiving(settings.PracticeName, "",
                            settings.PracticePhone, settings.PracticeEmail, local.DoctorName, local.ProviderNumber);
                        cloud.MakeTransferRecord(local, RecordsFolder, server, consent);
                        local = cloud.RecordsTransfers.Find(local.TransferId) ?? local;
                    }

                    Open(local.RecordPdfPath);
                    make.Text = "Open the record PDF";
                }
                catch (Exception ex) when (ex is CloudException or IOException or UnauthorizedAccessException)
                {
                    Status(ex.Message, true);
                }
            };
            body.Controls.Add(make);
        }
        else
        {
            btnNext.Text = "&Clean up this PC";
            var y = InfoCard(0, "\uE74D", "Delete it from this PC for good",
                "This transfer's consent, records and record PDF, with the patient's details. "
                + "They don't go to the Recycle Bin.", Look.WarnTint, Look.Warn).Bottom + 14;
            Confirm(y, "They're in the patient's file", "The records and the record PDF.",
                imported, on => imported = on);
        }
    }

    protected override async Task NextAsync()
    {
        if (step == 0)
        {
            // Step 0 requires the record PDF on disk, so it must be made before clean-up can
            // start.
            if (local.RecordPdfPath is null || !File.Exists(local.RecordPdfPath))
            {
                Status("Make the record PDF first, and save it to the patient's file.", true);
                return;
            }

            Show(1);
            return;
        }

        if (!imported)
        {
            Status("Tick that they're in the patient's file first.", true);
            return;
        }

        // Next stays disabled unless clean-up throws.
        btnNext.Enabled = false;
        try
        {
            var keep = new[] { WindowsPlatform.ReceivedFiles.Folder, RecordsFolder };
            // Clean-up runs before the status update, so the files are deleted even if marking the
            // transfer done fails; that failure is only logged.
            var result = cloud.CleanUpTransfer(local, keep);
            try
            {
                await cloud.SetRecordsTransferStatusAsync(local.TransferId, "done", CancellationToken.None);
            }
            catch (Exception ex) when (ex is CloudException or HttpRequestException)
            {
                Diag.Warn("Couldn't mark the transfer done", ex);
            }

            // Pluralised summary: 4 deleted and 1 left gives "Deleted 4 files ... 1 file is
            // outside ... and was left: delete it yourself". With nothing left, the extra sentence
            // is dropped.
            Result = $"Deleted {result.Deleted} file{(result.Deleted == 1 ? "" : "s")} "
                     + $"and {local.PatientName}'s details from this PC. The transfer is done."
                     + (result.Left.Count > 0
                         ? $" {result.Left.Count} file{(result.Left.Count == 1 ? " is" : "s are")} "
                           + $"outside ZensaVik's folders and {(result.Left.Count == 1 ? "was" : "were")} left: "
                           + $"delete {(result.Left.Count == 1 ? "it" : "them")} yourself if needed."
                         : "");
            ShowDone("PC cleaned up", Result);
        }
        catch (Exception ex) when (ex is CloudException or IOException)
        {
            // An IO or cloud error during clean-up shows in the status line and enables Next again
            // so staff can retry.
            Status(ex.Message, true);
            btnNext.Enabled = true;
        }
    }
}
