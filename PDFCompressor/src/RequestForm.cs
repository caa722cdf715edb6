/*
 * Runs a four-step wizard that collects who a document request concerns, who will upload, which
 * document type is needed and how long the link stays open, then creates the request in the cloud
 * and hands back the link. The pages are built once in the constructor. The base class then calls
 * Build as each step appears and NextAsync when Next is pressed, which checks the current page
 * before moving on. On first show, saved recipients, contacts, SMS usage and document types load
 * asynchronously and feed back into the pages through shared fields such as smsUsedUp and
 * requestsProblem. After CreateAsync succeeds, the link is shown, and EmailLinkAsync tries server
 * email, then a connected mail account, then a local draft.
 */
using ZensaVik.Contracts;
using ZensaVik.Core;
using ZensaVik.Platform.Windows;

namespace PDFCompressor;

/// <summary>Request files: who it's about, who uploads, what is needed, then the link to send.</summary>
internal sealed class RequestForm : StepForm
{
    /// <summary>
    /// Width of the form and of every page; the kind tiles are sized from it.
    /// </summary>
    private const int W = 724;
    private readonly AppSettings settings;
    private readonly CloudClient cloud;
    private readonly SavedRecipientStore savedRecipients;
    private readonly Terminology terms;
    /// <summary>
    /// The order is the step order: Build adds the page at index i, so index 0 is pageTo and 3 is
    /// pageSend.
    /// </summary>
    private readonly Panel pageTo = new(), pageWho = new(), pageWhat = new(), pageSend = new();

    // TO. The kind it's aimed at, plus an optional reference number.
    private readonly TextBox txtSubject = new() { MaxLength = 100 };
    private readonly TextBox txtSubjectRef = new() { MaxLength = 40 };
    private readonly Label lblSubjectRef = new();
    private readonly RecipientPanel recipient;
    /// <summary>
    /// Stays null until a kind tile is checked; step 0 validation receives it and SubjectNumber
    /// reads its Person flag.
    /// </summary>
    private RecipientKind? sendingTo;

    // WHAT
    private readonly List<Tile> typeTiles = [];
    private readonly Label lblTypes = new();
    /// <summary>
    /// Set when document types can't be loaded; step 2 shows it and NextAsync refuses to leave step
    /// 2 while it is non-null, and nothing here clears it.
    /// </summary>
    private string? requestsProblem;
    /// <summary>
    /// Allowed range is 1 to 14 days with 7 as the default; CreateAsync passes the value as an int.
    /// </summary>
    private readonly NumericUpDown numDays = new() { Minimum = 1, Maximum = 14, Value = 7 };
    private readonly ToggleCard chkText = new();
    private readonly FlowLayoutPanel originalsTip = new() { WrapContents = false, Visible = false };

    // GO
    private readonly Card reviewCard = new();
    private readonly Label lblReview = new();
    private readonly TextBox txtLink = new() { ReadOnly = true };
    private readonly Button btnCopy = new PillButton();
    private readonly Button btnEmail = new PillButton();
    /// <summary>
    /// Becomes true only when the usage check reports this month's SMS are over; ShowSms then
    /// disables the SMS toggle.
    /// </summary>
    private bool smsUsedUp;
    /// <summary>
    /// Null until CreateAsync succeeds; EmailLinkAsync returns early while it is null.
    /// </summary>
    private RequestCreated? created;
    /// <summary>
    /// Expiry converted to local time after creation, used in the email text.
    /// </summary>
    private DateTime expires;

    protected override string[] Steps => SendFlow.RequestSteps;
    protected override string[] Titles => SendFlow.RequestTitles;

    public RequestForm(AppSettings s, CloudClient c, SavedRecipientStore saved) : base("Request files", "\uE898", width: W)
    {
        settings = s; cloud = c; savedRecipients = saved;
        terms = PracticeWords.For(settings.PracticeType).Terms;
        foreach (var page in new Panel[] { pageTo, pageWho, pageWhat, pageSend })
        {
            page.SetBounds(0, 0, W, Height - 120);
            page.BackColor = Color.White;
        }
        BuildTo();
        // The recipient panel must exist before BuildWhat, because BuildWhat calls ShowSms, which
        // reads its mobile number.
        recipient = new RecipientPanel(destinationWanted: true, settings.SignInProviders) { Location = new Point(0, 0) };
        // Picking from contacts is offered only when a licence exists; the contacts load below can
        // withdraw it again.
        recipient.PickContact = cloud.Licence is not null ? PickContact : null;
        recipient.SetPhotoIdOffered(cloud.PhotoIdOffered);
        // Any edit on the Who page clears the status and re-checks the SMS toggle, since a mobile
        // number may have been added or removed.
        recipient.Changed += () => { Status("", false); ShowSms(); };
        pageWho.Controls.Add(recipient);
        BuildWhat();
        BuildSend();
        // Show(0) runs first so the first page is visible while the loads continue. A failed read
        // of saved recipients is only logged, and types load only after the usage check finishes
        // or fails.
        Shown += async (_, _) =>
        {
            Show(0);
            try { recipient.LoadSuggestions(savedRecipients.Load()); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException) { Diag.Warn("Couldn't read the saved recipients", e); }
            // Runs off the UI thread and is not awaited, so the usage check and type loading don't
            // wait for contacts.
            _ = Task.Run(async () =>
            {
                var list = await cloud.ContactsOrLastAsync(CancellationToken.None);
                // BeginInvoke moves the UI updates back to the form's thread; the IsDisposed check
                // skips them once the form has closed.
                if (!IsDisposed) BeginInvoke(new Action(() =>
                {
                    // ContactsOn is compared with false, so only an explicit false removes the
                    // picker; null leaves it as it is.
                    if (cloud.ContactsOn == false) recipient.PickContact = null;
                    recipient.LoadContacts(list);
                }));
            });
            try
            {
                // UsedUp yields an over flag and a nearly flag; both go to the panel, and only
                // over blocks SMS.
                var (over, nearly) = RecipientCheck.UsedUp(await cloud.UsageAsync(CancellationToken.None));
                recipient.SetUsedUp((over, nearly));
                smsUsedUp = over;
                ShowSms();
            }
            catch (Exception e) when (e is CloudException or HttpRequestException) { Diag.Warn("Couldn't check usage", e); }
            await LoadTypesAsync();
        };
    }

    private void BuildTo()
    {
        var kinds = SendingTo.Kinds(settings.PracticeType);
        // Tiles share the width with 8-pixel gaps: with 3 kinds, (724 - 16) / 3 = 236, so tiles
        // sit at x 0, 244 and 488, and integer division drops any remainder.
        var w = (W - ((kinds.Count - 1) * 8)) / kinds.Count;
        for (var i = 0; i < kinds.Count; i++)
        {
            var kind = kinds[i];
            var tile = new Tile { Text = kind.TileLabel, Glyph = kind.Glyph, Tag = kind, AccessibleName = "Sending to: " + kind.TileLabel };
            tile.SetBounds(i * (w + 8), 4, w, 60);
            // Unchecking also raises CheckedChanged; only the tile that became checked updates the
            // kind.
            tile.CheckedChanged += (s, _) => { if (((Tile)s!).Checked) KindChanged((RecipientKind)((Tile)s).Tag!); };
            pageTo.Controls.Add(tile);
        }
        var words = PracticeWords.For(settings.PracticeType);
        var question = new Label { Text = "Whose " + words.Items + "?", Location = new Point(0, 88), AutoSize = true, Font = Look.Section, ForeColor = Look.Navy };
        var subjectLabel = new Label { Text = terms.SubjectField, Location = new Point(0, 120), AutoSize = true, Font = Look.Field, ForeColor = Look.Navy };
        txtSubject.SetBounds(0, 142, 440, 30);
        txtSubject.Font = new Font("Segoe UI", 12);
        lblSubjectRef.Text = terms.ReferenceField;
        lblSubjectRef.Location = new Point(0, 186);
        lblSubjectRef.AutoSize = true;
        lblSubjectRef.Font = Look.Field;
        lblSubjectRef.ForeColor = Look.Navy;
        txtSubjectRef.SetBounds(0, 208, 260, 30);
        txtSubjectRef.Font = new Font("Segoe UI", 12);
        txtSubject.AccessibleName = terms.SubjectField;
        txtSubjectRef.AccessibleName = lblSubjectRef.Text;
        // Editing either field clears any error left from a failed Next.
        txtSubject.TextChanged += (_, _) => Status("", false);
        txtSubjectRef.TextChanged += (_, _) => Status("", false);
        var hintRow = new FlowLayoutPanel { Location = new Point(0, 254), Size = new Size(W, 48), WrapContents = false };
        hintRow.Controls.AddRange(new Control[]
        {
            new Label { Text = "\uE72E", Font = Look.Icons(11), AutoSize = true, ForeColor = Look.Good, Margin = new Padding(0, 3, 6, 0) },
            new Label { Text = "These details stay on this PC for your records. We never put them in the email or SMS, or send them to ZensaVik.", AutoSize = true, MaximumSize = new Size(680, 0), ForeColor = Look.Slate, Margin = new Padding(0, 2, 0, 0) },
        });
        pageTo.Controls.AddRange(new Control[] { question, subjectLabel, txtSubject, lblSubjectRef, txtSubjectRef, hintRow });
    }

    /// <summary>
    /// Runs whenever a kind tile is checked. The reference field shows only for kinds that have a
    /// number label, and its label and accessible name then take that label plus "(optional)".
    /// </summary>
    private void KindChanged(RecipientKind kind)
    {
        sendingTo = kind;
        Status("", false);
        var number = SendingTo.NumberLabel(kind);
        lblSubjectRef.Visible = txtSubjectRef.Visible = number is not null;
        if (number is not null) lblSubjectRef.Text = txtSubjectRef.AccessibleName = number + " (optional)";
        recipient.SetKind(kind);
        ModeText = SendingTo.Path("Request files", "from", kind);
    }

    /// <summary>
    /// Type tiles are added later by LoadTypesAsync at the top of this page. Rows start at y 4 and
    /// step by 64, so two rows end at y 124, above the days row at 148.
    /// </summary>
    private void BuildWhat()
    {
        // The types come from the cloud, once they've arrived.
        lblTypes.SetBounds(0, 4, W, 24);
        lblTypes.ForeColor = Look.Slate;
        lblTypes.Text = "Loading...";
        pageWhat.Controls.Add(lblTypes);

        var days = new Label { Text = "Link stays open for", Location = new Point(0, 151), AutoSize = true, Font = Look.Field, ForeColor = Look.Navy };
        numDays.SetBounds(160, 148, 56, 26);
        numDays.Font = new Font("Segoe UI", 11);
        numDays.AccessibleName = "Link stays open for (days)";
        var daysUnit = new Label { Text = "days", Location = new Point(222, 151), AutoSize = true };
        chkText.Text = "Send the link by SMS";
        chkText.Glyph = "\uE8BD";
        chkText.Font = new Font("Segoe UI", 9.5f);
        chkText.SetBounds(0, 192, 360, 54);
        originalsTip.SetBounds(0, 258, W, 28);
        originalsTip.Controls.AddRange(new Control[]
        {
            new Label { Text = "\uE8B9", Font = Look.Icons(11), AutoSize = true, ForeColor = Look.Accent, Margin = new Padding(0, 3, 6, 0) },
            new Label { Text = "Ask for originals. Edited photos and screenshots can't be checked properly.", AutoSize = true, MaximumSize = new Size(680, 0), ForeColor = Look.Slate, Margin = new Padding(0, 2, 0, 0) },
        });
        pageWhat.Controls.AddRange(new Control[] { days, numDays, daysUnit, chkText, originalsTip });
        ShowSms();
    }

    /// <summary>
    /// The tip depends on the practice type and on the accepted file types of the chosen document
    /// type, and it hides when nothing is chosen.
    /// </summary>
    private void ShowOriginalsTip()
    {
        var type = ChosenType;
        originalsTip.Visible = type is not null
            && CheckFiles.AsksForOriginals(settings.PracticeType, type.AcceptedTypes);
    }

    /// <summary>
    /// SMS is enabled only for a mobile that Mobile.Normalise accepts while SMS isn't used up.
    /// Disabling also unchecks the toggle, so an old tick is never sent. The line shows the trimmed
    /// typed number, while OffLine explains why the toggle is off.
    /// </summary>
    private void ShowSms()
    {
        var mobile = Mobile.Normalise(recipient?.MobileText);
        chkText.Enabled = mobile is not null && !smsUsedUp;
        if (!chkText.Enabled) chkText.Checked = false;
        chkText.Line = mobile is not null ? "To " + recipient!.MobileText.Trim() + "." : "";
        chkText.OffLine = smsUsedUp ? "This month's SMS are used up." : "Add their mobile on the Who step.";
    }

    /// <summary>
    /// If the cloud already reports requests as unavailable, the problem is kept and shown instead
    /// of tiles. The status line shows it only if the user is on step index 2; otherwise Build
    /// shows it on arrival.
    /// </summary>
    private async Task LoadTypesAsync()
    {
        var problem = cloud.RequestsUnavailable();
        if (problem is not null)
        {
            requestsProblem = problem;
            lblTypes.Text = problem;
            if (step == 2) Status(problem, true);
            return;
        }
        try
        {
            // On success the loading label is removed and replaced by one tile per type, four per
            // row.
            var types = (await cloud.DocumentTypesAsync(CancellationToken.None)).ToList();
            pageWhat.Controls.Remove(lblTypes);
            const int w = 175;
            for (var i = 0; i < types.Count; i++)
            {
                var t = new Tile { Text = types[i].Label, Glyph = "\uE8A5", Tag = types[i], AccessibleName = "What do you need: " + types[i].Label };
                // For example i = 5 gives column 1 and row 1, so x = 183 and y = 68.
                t.SetBounds(i % 4 * (w + 8), 4 + (i / 4 * 64), w, 56);
                // Checking or unchecking any type clears the status and refreshes the originals
                // tip.
                t.CheckedChanged += (s, _) => { Status("", false); ShowOriginalsTip(); };
                typeTiles.Add(t);
                pageWhat.Controls.Add(t);
            }
        }
        catch (CloudException e)
        {
            requestsProblem = e.Message;
            lblTypes.Text = e.Message;
            if (step == 2) Status(e.Message, true);
        }
    }

    /// <summary>
    /// Takes the first checked tile in load order; it is null until types load and one is chosen.
    /// </summary>
    private DocumentTypeInfo? ChosenType => typeTiles.FirstOrDefault(t => t.Checked)?.Tag as DocumentTypeInfo;

    private void BuildSend()
    {
        reviewCard.SetBounds(0, 4, W - 4, 200);
        reviewCard.Fill = Look.Soft;
        lblReview.SetBounds(16, 12, W - 40, 176);
        // With mnemonics off, an ampersand in a name or company shows literally instead of
        // becoming an access key.
        lblReview.UseMnemonic = false;
        lblReview.ForeColor = Look.Ink;
        reviewCard.Controls.Add(lblReview);
        pageSend.Controls.Add(reviewCard);
        txtLink.Font = new Font("Segoe UI", 10.5f);
        btnCopy.Text = "Copy link";
        btnEmail.Text = "Email the link";
        btnCopy.Click += (_, _) =>
        {
            // The button is added only by ShowLink, after created is set; clipboard errors are
            // ignored.
            try { Clipboard.SetText(created!.Link); Status("Link copied.", false); } catch { }
        };
        btnEmail.Click += async (_, _) => await EmailLinkAsync();
    }

    /// <summary>
    /// Builds the summary for the last step. Name and company are joined, skipping blanks, and the
    /// email address is preferred over the trimmed mobile. For example, name "A", no company, no
    /// email and mobile " 0400 " give "To: A &lt;0400&gt;". The link line says SMS if ticked, else
    /// email if an address exists, else copy.
    /// </summary>
    private string ReviewText()
    {
        var who = string.Join(", ", new[] { recipient.RecipientName, recipient.Company }.Where(x => !string.IsNullOrWhiteSpace(x)));
        var destination = recipient.Email.Length > 0 ? recipient.Email : recipient.MobileText.Trim();
        var subject = RecordSubject.From(txtSubject.Text, SubjectNumber);
        return string.Join(Environment.NewLine + Environment.NewLine,
        [
            "To: " + (who.Length > 0 ? who + " <" + destination + ">" : destination),
            "Whose " + PracticeWords.For(settings.PracticeType).Items + ": " + subject?.Display + " (stays on this PC)",
            "They'll upload: " + ChosenType?.Label,
            "Identity check: " + RecipientCheck.Summary(recipient.Entry.Check, recipient.MobileText, settings.SignInProviders, request: true, photoId: recipient.PhotoId),
            "Link: open for " + numDays.Value + " days, " + (chkText.Checked ? "sent by SMS" : recipient.Email.Length > 0 ? "sent by email" : "for you to copy"),
        ]);
    }

    protected override void Build(int i)
    {
        // The ampersand makes C and N the access keys; step index 3 turns Next into the create
        // button.
        btnNext.Text = i == 3 ? "&Create request" : "&Next";
        btnNext.Enabled = true;
        body.Controls.Add((new[] { pageTo, pageWho, pageWhat, pageSend })[i]);
        if (i == 0)
        {
            // The subject field is focused only after a kind is chosen, when returning to this
            // page.
            if (sendingTo is not null) txtSubject.Select();
        }
        else if (i == 1)
        {
            // The panel gets the subject text before it takes focus, so the Who page can use it.
            recipient.SubjectName = txtSubject.Text;
            recipient.FocusFirst();
        }
        else if (i == 2)
        {
            ShowSms();
            // Repeats any type-loading problem each time the user reaches this page.
            if (requestsProblem is not null) Status(requestsProblem, true);
        }
        else if (i == 3) lblReview.Text = ReviewText();
    }

    /// <summary>
    /// Each step is checked before moving on; a failure shows the message and returns without
    /// changing step, and the last step creates the request.
    /// </summary>
    protected override async Task NextAsync()
    {
        switch (step)
        {
            case 0:
                var subjectProblem = SendingTo.Problem(sendingTo, txtSubject.Text, txtSubjectRef.Text, PracticeWords.For(settings.PracticeType));
                if (subjectProblem is not null)
                {
                    Status(subjectProblem, true);
                    if (sendingTo is not null) txtSubject.Focus();
                    return;
                }
                Show(1);
                break;
            case 1:
                // The photo ID problem is checked only when the recipient entry itself has no
                // problem.
                var who = SendFlow.RequestRecipientProblem(recipient.Entry, settings.SignInProviders) ?? recipient.PhotoIdProblem;
                if (who is not null) { Status(who, true); recipient.FocusProblem(who); return; }
                Show(2);
                break;
            case 2:
                if (requestsProblem is not null) { Status(requestsProblem, true); return; }
                if (ChosenType is null) { Status("Choose what you need.", true); return; }
                Show(3);
                break;
            default:
                await CreateAsync();
                break;
        }
    }

    /// <summary>
    /// Shows the contacts dialog modally and returns the pick only when it closes with OK.
    /// </summary>
    private ContactInfo? PickContact(string kind)
    {
        using var form = new ContactsForm(cloud, settings.PracticeType, kind);
        return form.ShowDialog(this) == DialogResult.OK ? form.Picked : null;
    }

    /// <summary>The number field applies only when the request isn't about a person.</summary>
    private string SubjectNumber => sendingTo is { Person: false } ? txtSubjectRef.Text : "";

    /// <summary>
    /// Disables Back and Next so the request can't be made twice while it runs. The link and status
    /// are shown on success, and on a handled failure both buttons come back.
    /// </summary>
    private async Task CreateAsync()
    {
        var type = ChosenType!;
        btnBack.Enabled = btnNext.Enabled = false;
        Status("Making the request...", false);
        try
        {
            var check = recipient.Check; // "signin" | "sms" | "signin_sms"
            var subject = RecordSubject.From(txtSubject.Text, SubjectNumber);
            // ExpectedFor is filled only when a photo ID date of birth was entered.
            var local = new LocalOnly(
                RecipientName: recipient.RecipientName, Subject: subject, RecipientCompany: recipient.Company,
                Kind: sendingTo,
                IdName: recipient.PhotoIdDob is null
                    ? null
                    : PhotoIdExpected.NameFor(sendingTo, subject, recipient.RecipientName),
                IdDob: recipient.PhotoIdDob);
            // The sms flag is true for "sms" and "signin_sms", so "signin_sms" asks for both
            // sign-in and SMS.
            created = await Task.Run(() => cloud.CreateRequestAsync(
                type.Code, recipient.MobileText,
                verifyBySms: check is "sms" or "signin_sms", sendSms: chkText.Checked, expiresInDays: (int)numDays.Value,
                ct: CancellationToken.None, identityCheck: check, email: recipient.Email, local: local, photoId: recipient.PhotoId));
            // The response can name a different identity check than the one asked for, and that
            // difference is only logged.
            if (created.Response.IdentityCheck is string used && used != check)
                Diag.Info("Request documents: sign-in isn't on for ZensaVik yet, so the request uses " + used + ".");
            expires = created.Response.ExpiresAt.ToLocalTime();
            // The recipient is remembered and the contact saved only after the request exists.
            MainForm.RememberRecipient(savedRecipients, recipient.RecipientName, recipient.Company, recipient.Email, recipient.MobileText, sendingTo?.Code);
            await MainForm.SaveContactAsync(cloud, recipient, recipient.Email, m => Diag.Info(m));
            var texted = created.Response.SmsId is not null;
            ShowLink(texted);
            // An SMS problem wins and marks the status as an error. Because + binds tighter than
            // ??, the Received sentence is added only to the normal message.
            Status(created.Response.SmsProblem
                ?? (texted ? "Sent to them by SMS." : "Email or copy the link.") + " Their files will appear under Received.",
                created.Response.SmsProblem is not null);
            // The link is emailed automatically only when there is an address and it wasn't
            // texted.
            if (recipient.Email.Length > 0 && !texted) await EmailLinkAsync();
        }
        catch (Exception e) when (e is CloudException or System.Security.Cryptography.CryptographicException)
        {
            Status(e.Message, true);
            btnBack.Enabled = btnNext.Enabled = true;
        }
    }

    private void ShowLink(bool texted)
    {
        ShowDone("Request ready", texted ? "The link went to them by SMS. You can also copy or email it." : "Email or copy the link. Their files will appear under Received.");
        // The link sits below the done text: with a font height of 15, y is 95 and the buttons are
        // at 137.
        var y = Font.Height * 5 + 20;
        txtLink.Text = created!.Link;
        txtLink.SetBounds(0, y, 716, 30);
        btnCopy.SetBounds(0, y + 42, 120, 34);
        btnEmail.SetBounds(128, y + 42, 150, 34);
        body.Controls.AddRange(new Control[] { txtLink, btnCopy, btnEmail });
    }

    /// <summary>
    /// Tries three routes in order, and each successful route returns early. Server email comes
    /// first, then the connected mail account, then a draft in the local email app. A failed route
    /// reports why and falls through to the next one.
    /// </summary>
    private async Task EmailLinkAsync()
    {
        if (created is null) return;
        var what = ChosenType?.Label ?? "documents";
        var email = EmailText.BuildRequest(settings, what, created.Link, expires, created.Response.IdentityCheck);
        var to = recipient.Email;

        // Server sending needs an address, SendBy set to "server", and no server email problem
        // from the cloud.
        if (to.Length > 0 && settings.SendBy == "server" && cloud.ServerEmailProblem(request: true) is null)
        {
            btnEmail.Enabled = false;
            Status("ZensaVik is emailing the link...", false);
            try
            {
                await cloud.EmailRequestAsync(created.Response.RequestId, to, CancellationToken.None);
                Status("ZensaVik emailed the link to " + to + " (server-sent). Replies go to your practice email. Their files will appear under Received.", false);
                return;
            }
            catch (CloudException e) when (e.Code == "server_email_off")
            {
                // Records locally that server email is off before falling back.
                cloud.ServerEmailSwitchedOff();
                Status("Your practice has switched off \"Let ZensaVik send it\". Send links from your own email. Opening an email instead.", true);
            }
            catch (CloudException e)
            {
                Status("ZensaVik couldn't email it (" + e.Message + "). Opening an email instead.", true);
            }
            finally { btnEmail.Enabled = true; }
        }

        // Used when there is an address and a mail account is connected in the settings.
        if (to.Length > 0 && WindowsMailAccounts.Current(settings) is { } account)
        {
            btnEmail.Enabled = false;
            Status("Emailing the link from " + account.Address + "...", false);
            try
            {
                await account.SendAsync(EmailText.ForAccount(settings, to, email), CancellationToken.None);
                Status("Link emailed to " + to + ". Their files will appear under Received.", false);
                return;
            }
            catch (Exception e) when (e is MailSendException or HttpRequestException or TaskCanceledException)
            {
                Diag.Warn("Emailing the request link through the connected account failed", e);
                Status("Couldn't email it from " + account.Address + " (" + e.Message + "). Opening a draft instead.", true);
            }
            finally { btnEmail.Enabled = true; }
        }

        btnEmail.Enabled = false;
        try
        {
            // Last resort: the copy callback lets the draft flow put text on the clipboard, and an
            // unopened draft leaves the user to copy the link.
            var delivery = await NewEmail.OpenAsync(this, to, email.Subject,
                email.Text(), clipboardCopy: s => Clipboard.SetText(s), signOff: email);
            if (!delivery.Opened)
                Status("No email was opened. Click Copy link and paste it into an email.", true);
        }
        catch (Exception e)
        {
            Status("Couldn't open your email app (" + e.Message + "). Copy the link instead.", true);
        }
        finally { btnEmail.Enabled = true; }
    }
}
