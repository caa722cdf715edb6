/*
 * Collects one recipient's details and their identity check, laying out name, company, email,
 * mobile and date-of-birth fields in an order set by the recipient kind, and offering the checks
 * as selectable cards. Typing goes through Typed and EmailChanged, which fill fields from saved
 * recipients or contacts and then cascade into UpdateMobile, the photo ID question, the email note
 * and the summary. The filling flag stops code-written text from being handled as typing.
 * BuildChecks rebuilds the cards whenever providers, allowances or photo ID availability change,
 * and PlaceChecks stacks whichever are visible. A typed email can start a cancellable mailbox
 * lookup through FindMailbox, and hosts hear about every change through Changed.
 */
using System.ComponentModel;
using System.Drawing.Drawing2D;
using System.Drawing.Text;

namespace PDFCompressor;

internal sealed class RecipientPanel : UserControl
{
    /// <summary>
    /// Unscaled sizes, at Zoom 1, that hosts can read when sizing the panel.
    /// </summary>
    public const int Width100 = 720, Height100 = 356, SendHeight100 = 396;
    /// <summary>
    /// Set once; true suppresses the mailbox lookup and the link-by-SMS toggle, and changes the
    /// default check and the email hint.
    /// </summary>
    private readonly bool request;
    /// <summary>
    /// Unscaled height of the check panel; PlaceChecks stretches the summary box to fill whatever
    /// the visible cards leave.
    /// </summary>
    private readonly int checkHeight100;
    private readonly NameBoxes txtName;
    private readonly TextBox txtCompany, txtEmail, txtMobile;
    private readonly BigTick chkEmail;
    private readonly Label lblMobileNeed, lblMobileNote;
    private readonly TextBox txtDob;
    private readonly Label lblDob, lblDobHint;
    private readonly Panel checkHost;
    /// <summary>
    /// Holds the email and whether it was confirmed. EmailChanged copies every edit into it, Apply
    /// marks verified contacts as confirmed, and Reset clears both.
    /// </summary>
    private readonly ZensaVik.Core.EmailConfirmation confirmation;
    /// <summary>
    /// One card per option from the last BuildChecks, each with its option id in Tag.
    /// </summary>
    private readonly List<OptionCard> radios = new();
    /// <summary>
    /// Created by BuildChecks, so UpdateSummary returns early until the first build has run.
    /// </summary>
    private Label lblSummary = null!;
    private QuestionCard? photoQuestion;
    /// <summary>
    /// photoAsked only ever turns on, until Reset; photoShown is whether the question is laid out
    /// now; boxShown is the mailbox state PlaceChecks last ran for.
    /// </summary>
    private bool photoAsked, photoShown, boxShown;
    private Label? lblExtra;
    private readonly Label lblName, lblNameHint, lblCompany, lblCompanyHint, lblEmail, lblEmailHint, lblMobile, lblFooter;
    private readonly LinkLabel lnkContacts;
    private readonly PillLabel pillVerified, pillMailbox;
    private readonly System.Windows.Forms.Timer mailboxTimer;
    /// <summary>
    /// The running lookup's source, so a newer email edit or Reset can cancel it.
    /// </summary>
    private CancellationTokenSource? mailboxLookup;
    /// <summary>
    /// Last lookup answer, kept only while it has a target or a problem and the email still
    /// matches.
    /// </summary>
    private ZensaVik.Core.MailboxFind? found;
    private readonly CheckBox chkSave;
    private Func<string, ZensaVik.Contracts.ContactInfo?>? pickContact;
    public event Action? Changed;
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public Func<string, CancellationToken, Task<ZensaVik.Core.MailboxFind>>? FindMailbox { get; set; }
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public Func<string, ZensaVik.Contracts.ContactInfo?>? PickContact
    {
        get => pickContact;
        set
        {
            // An unchanged delegate skips the relayout.
            if (value == pickContact) return;
            pickContact = value;
            // The contacts link is shown only when a picker exists, and the save tick depends on
            // it too, so both layout and contact bits are redone.
            Arrange();
            UpdateContactBits();
        }
    }
    private readonly Label lblEmailNote;

    /// <summary>The problem is shown up front, in place, so the same clicks that fix it already have it shown.</summary>
    private string? inlineProblem;
    private readonly ToggleCard chkLinkSms;
    private Card summaryBox = null!;
    private readonly ToolTip photoTips = new() { InitialDelay = 300, ReshowDelay = 100, ShowAlways = true };

    /// <summary>
    /// photoIdOffered is whether the plan offers photo ID at all; photoIdWanted is photo ID added
    /// on top of another check.
    /// </summary>
    private bool photoIdOffered, photoIdWanted;
    /// <summary>
    /// This month's allowances that are exhausted; RecipientCheck.Available reads it to grey out
    /// cards.
    /// </summary>
    private (bool Sms, bool PhotoId) usedUp;
    private IReadOnlyList<string> providers = [];
    private IReadOnlyList<ZensaVik.Core.CheckOption> options = ZensaVik.Core.RecipientCheck.Options([], false);
    /// <summary>
    /// Empty until a default or a pick sets it.
    /// </summary>
    private string choice = "";
    /// <summary>
    /// choiceMade stops defaults from overriding a pick staff made; filling makes Typed ignore text
    /// written by code; settingChoice lets Choose tell SetChoice's selection apart from a click.
    /// </summary>
    private bool choiceMade, filling, settingChoice;
    /// <summary>
    /// Which fields autofill wrote, handed back to RecipientAutofill.Apply on the next match.
    /// </summary>
    private ZensaVik.Core.RecipientAutofill.Fields filled = new("", "", "", "");
    private IReadOnlyList<ZensaVik.Core.SavedRecipient> saved = [];
    /// <summary>
    /// allSaved is the full list and saved is its slice for the current kind; both are recomputed
    /// together.
    /// </summary>
    private IReadOnlyList<ZensaVik.Core.SavedRecipient> allSaved = [];
    private ZensaVik.Contracts.RecipientKind? kind;
    private IReadOnlyList<ZensaVik.Contracts.ContactInfo> contacts = [];
    private ZensaVik.Contracts.ContactInfo? picked;

    /// <param name="destinationWanted">The request form's use: someone to ask files from, with no mailbox
    /// lookup and no link by SMS.</param>
    /// <param name="providers">The sign-in providers the practice offers.</param>
    /// <param name="pageWide">The panel has its page to itself, so the checks get the taller column.</param>
    public RecipientPanel(bool destinationWanted = false, IReadOnlyList<string>? providers = null, bool pageWide = true)
    {
        request = destinationWanted;
        this.providers = providers ?? [];
        checkHeight100 = pageWide ? SendHeight100 : Height100;
        BackColor = Color.White;
        Font = new Font("Segoe UI", 9.5f);
        Size = new Size(Width100, checkHeight100);

        // Bold field names, with a grey hint beside each; Arrange places them.
        Label Bold() => new() { AutoSize = true, Font = Look.Field, ForeColor = Look.Navy };
        Label Grey() => new() { AutoSize = true, ForeColor = Look.Slate, Font = new Font("Segoe UI", 8.5f) };
        TextBox Box(int width) => new() { Width = width, Font = new Font("Segoe UI", 10.5f) };
        lblName = Bold(); lblNameHint = Grey(); lblCompany = Bold(); lblCompanyHint = Grey();
        lblEmail = Bold(); lblEmailHint = Grey(); lblMobile = Bold(); lblMobileNeed = Grey();
        lblDob = Bold(); lblDobHint = Grey();
        lblDob.Text = "Date of birth";
        txtName = new NameBoxes { Width = 330, Font = new Font("Segoe UI", 10.5f), MaxLength = 100 };
        txtCompany = Box(330); txtCompany.MaxLength = 100;
        txtEmail = Box(330); txtEmail.MaxLength = 254;
        txtMobile = Box(170); txtMobile.MaxLength = 20;
        txtDob = Box(140); txtDob.MaxLength = 20; txtDob.AccessibleName = "Date of birth";
        DobBox.Mask(txtDob);
        // Suggestions come from LoadSuggestions.
        txtCompany.AutoCompleteMode = txtEmail.AutoCompleteMode = AutoCompleteMode.SuggestAppend;
        txtCompany.AutoCompleteSource = txtEmail.AutoCompleteSource = AutoCompleteSource.CustomSource;
        chkEmail = new BigTick { Text = ZensaVik.Core.EmailConfirmation.Text, Enabled = false };
        chkEmail.FitToText();
        lblEmailNote = new Label { AutoSize = false, Size = new Size(330, 36), Visible = false, UseMnemonic = false };
        lblMobileNote = new Label { AutoSize = false, Size = new Size(330, 40), ForeColor = Look.Slate, UseMnemonic = false };
        chkLinkSms = new ToggleCard { Text = "Send the link by SMS", Glyph = "\uE8BD", Size = new Size(330, 44), Visible = false };
        lnkContacts = new LinkLabel { Text = "Choose from contacts", AutoSize = true, LinkColor = Look.Accent, LinkBehavior = LinkBehavior.HoverUnderline, Visible = false };
        pillVerified = new PillLabel("Verified contact", Tone.Green) { Visible = false };
        pillMailbox = new PillLabel("ZensaVik mailbox", Tone.Green) { Visible = false };
        chkSave = new CheckBox { Text = "Save to our contacts", AutoSize = true, Visible = false };
        lblFooter = new Label { AutoSize = true, ForeColor = Look.Slate, Font = new Font("Segoe UI", 8.5f) };
        checkHost = new Panel { Location = new Point(Width100 - 350, 0), Size = new Size(350, checkHeight100) };
        confirmation = new ZensaVik.Core.EmailConfirmation();
        // A short pause after the last keystroke before asking who the address belongs to.
        mailboxTimer = new System.Windows.Forms.Timer { Interval = 700 };
        Controls.AddRange(new Control[]
        {
            lblName, lblNameHint, txtName, lblCompany, lblCompanyHint, txtCompany, lnkContacts, pillVerified,
            lblEmail, lblEmailHint, txtEmail, pillMailbox, chkEmail, lblEmailNote,
            lblMobile, lblMobileNeed, txtMobile, lblMobileNote, chkLinkSms, lblDob, lblDobHint, txtDob,
            chkSave, lblFooter, checkHost,
        });

        choice = DefaultChoice();
        Arrange();
        BuildChecks(1f);
        UpdateContactBits();
        UpdateEmailNote();

        // Wired last, so building the panel isn't taken for typing.
        txtName.TextChanged += (_, _) => Typed(ZensaVik.Core.RecipientField.Name);
        txtCompany.TextChanged += (_, _) => Typed(ZensaVik.Core.RecipientField.Company);
        txtEmail.TextChanged += (_, _) =>
        {
            if (filling) return;
            EmailChanged();
            Typed(ZensaVik.Core.RecipientField.Email);
        };
        txtMobile.TextChanged += (_, _) =>
        {
            if (filling) return;
            FollowDefault();
            UpdateMobile();
            OnChanged();
        };
        txtDob.TextChanged += (_, _) => { UpdateDob(); OnChanged(); };
        chkEmail.CheckedChanged += (_, _) =>
        {
            // A tick mirrored by code isn't the sender vouching for the address.
            if (filling) return;
            confirmation.Confirmed = chkEmail.Checked;
            OnChanged();
        };
        chkLinkSms.CheckedChanged += (_, _) => { UpdateEmailHint(); UpdateEmailNote(); OnChanged(); };
        lnkContacts.LinkClicked += (_, _) => ChooseContact();
        mailboxTimer.Tick += async (_, _) => { mailboxTimer.Stop(); await LookUpMailboxAsync(); };
        Disposed += (_, _) => { mailboxTimer.Dispose(); mailboxLookup?.Cancel(); };
    }

    public void SetKind(ZensaVik.Contracts.RecipientKind? value)
    {
        // Kinds are equal when code and Person match, so a repeat call with the same kind changes
        // nothing.
        if (value?.Code == kind?.Code && value?.Person == kind?.Person) return;
        kind = value;
        // A contact of another type no longer describes this recipient.
        if (picked is not null && picked.Type != kind?.Code) picked = null;
        // Advice is written for the kind it was learned under: a company isn't a person, and the other way round.
        saved = ZensaVik.Core.SavedRecipientStore.ForKind(allSaved, kind?.Code);
        // Rebuilds the autocomplete lists, because an organisation's company list also draws on
        // contacts of its kind.
        LoadSuggestions(allSaved);
        Arrange();
        // Cleared before SetChoice so the new kind's default takes over even if staff had picked a
        // check.
        choiceMade = false;
        SetChoice(DefaultChoice());
        UpdateContactBits();
        UpdateMobile();
    }
    public ZensaVik.Contracts.RecipientKind? Kind => kind;
    private bool Organisation => kind is { Person: false };

    /// <summary>The people and organisations the firm already saved, read once when the page shows.</summary>
    public void LoadContacts(IReadOnlyList<ZensaVik.Contracts.ContactInfo> list)
    {
        contacts = list ?? [];
        LoadSuggestions(allSaved);
        UpdateContactBits();
    }

    /// <summary>A contact picked from the list, while what is typed still matches it: the proof it is a saved one.</summary>
    public ZensaVik.Contracts.ContactInfo? PickedContact =>
        picked is not null && string.Equals(picked.Email, Email, StringComparison.OrdinalIgnoreCase) ? picked : null;
    /// <summary>
    /// Only counts while the tick is shown, so a hidden but ticked box saves nothing.
    /// </summary>
    public bool SaveToContacts => chkSave.Visible && chkSave.Checked;

    /// <summary>
    /// Depends on providers, request mode, kind, the email and whether any mobile is typed, so it
    /// is recomputed whenever those change.
    /// </summary>
    private string DefaultChoice() => ZensaVik.Core.RecipientCheck.Default(providers, request, kind, Email, txtMobile.Text.Trim().Length > 0);

    /// <summary>
    /// Relabels the fields for the kind, then stacks rows in unscaled units that Z scales. An
    /// organisation gets company, name, email, phone; a person gets phone then email, with no name
    /// or company; with no kind it is name, company, email, phone.
    /// </summary>
    private void Arrange()
    {
        bool organisation = Organisation, person = kind?.Person == true;
        lblName.Text = organisation ? "Contact name" : "Name";
        lblNameHint.Text = "Optional";
        lblCompany.Text = organisation ? "Organisation" : "Company";
        lblCompanyHint.Text = organisation ? "" : "Optional";
        lblEmail.Text = "Email";
        UpdateEmailHint();
        lblMobile.Text = organisation ? "Handler's mobile" : "Mobile";
        lblFooter.Text = organisation ? "Contact names stay on this PC." : person ? "Names stay on this PC." : "Name and company stay on this PC.";
        txtName.Label = organisation ? "Contact" : "Name";
        txtCompany.AccessibleName = lblCompany.Text; txtEmail.AccessibleName = lblEmail.Text; txtMobile.AccessibleName = lblMobile.Text;
        lblCompany.Visible = lblCompanyHint.Visible = txtCompany.Visible = !person;
        lnkContacts.Visible = organisation && PickContact is not null;

        int y = 0;
        // Example: at Zoom 1.25, Z(20) is 25 and Z(94) is 118.
        int Z(int n) => (int)Math.Round(n * Zoom);

        // The grey hint sits 4 units after the bold label's width, the field sits 20 units below,
        // and y then advances by the row height.
        void Row(Label bold, Label grey, Control field, int height)
        {
            bold.Location = new Point(0, Z(y));
            grey.Location = new Point(bold.Left + bold.PreferredWidth + Z(4), Z(y));
            field.Location = new Point(0, Z(y + 20));
            y += height;
        }
        void Email()
        {
            Row(lblEmail, lblEmailHint, txtEmail, 94);
            // y has already advanced, so y - 94 is the email row's top; the pill is right-aligned
            // to x 330.
            pillMailbox.Location = new Point(Z(330) - pillMailbox.Width, Z(y - 94));
            // The tick and the note share one spot, and UpdateEmailNote shows only one of them.
            chkEmail.Location = new Point(0, Z(y - 94 + 54));
            lblEmailNote.Location = new Point(0, Z(y - 94 + 54));
        }
        void Phone()
        {
            Row(lblMobile, lblMobileNeed, txtMobile, 100);
            lblMobileNote.Location = new Point(0, Z(y - 100 + 54));
            chkLinkSms.Location = new Point(0, Z(y - 100 + 53));
            // The date of birth sits beside the mobile at x 190, on the same row.
            lblDob.Location = new Point(Z(190), Z(y - 100));
            lblDobHint.Location = new Point(lblDob.Left + lblDob.PreferredWidth + Z(4), Z(y - 100));
            txtDob.Location = new Point(Z(190), Z(y - 100 + 20));
        }
        void Detail()
        {
            Row(lblCompany, lblCompanyHint, txtCompany, 56);
            // Right-aligned to x 330 on the company row, with the verified pill just after the
            // label.
            lnkContacts.Location = new Point(Z(330) - lnkContacts.PreferredWidth, Z(y - 56));
            pillVerified.Location = new Point(lblCompany.Left + lblCompany.PreferredWidth + Z(8), Z(y - 56));
        }

        // A person's name comes from SubjectName, so the name box is hidden.
        txtName.Visible = lblName.Visible = lblNameHint.Visible = !person;
        if (organisation) { Detail(); Row(lblName, lblNameHint, txtName, 56); Email(); Phone(); }
        else if (person) { Phone(); Email(); }
        else { Row(lblName, lblNameHint, txtName, 56); Detail(); Email(); Phone(); }

        chkSave.Location = new Point(0, Z(y + 2));
        // The footer drops 28 units for an organisation and 6 otherwise.
        lblFooter.Location = new Point(0, Z(y + (organisation ? 28 : 6)));
    }

    private void UpdateEmailHint()
    {
        // Priority: link by SMS makes email optional, then the organisation wording, then the
        // request or send wording.
        var hint = LinkBySms ? "Optional" : Organisation ? "A shared mailbox is fine" : request ? "For sign-in, or to email the link" : "The link goes here";
        if (lblEmailHint.Text == hint) return;
        lblEmailHint.Text = hint;
        // Re-placed beside the label each time the text changes, scaled by Zoom.
        lblEmailHint.Location = new Point(lblEmail.Left + lblEmail.PreferredWidth + (int)Math.Round(4f * Zoom), lblEmail.Top);
    }

    /// <summary>The contact list arrives once and the firm's record later, so re-check both before claiming it.</summary>
    private void UpdateContactBits()
    {
        var exact = PickedContact;
        // Only an organisation whose typed email still matches a verified picked contact shows the
        // pill.
        pillVerified.Visible = Organisation && exact?.Verified == true;
        chkSave.Visible = PickContact is not null && ZensaVik.Core.ContactSearch.CanSave(kind, Company, Email, contacts);
        // "Verified contact" needs both a verified picked contact and a confirmed email; otherwise
        // the tick keeps its generic wording.
        var text = exact?.Verified == true && confirmation.Confirmed ? "Verified contact" : "Double-checked email";
        if (chkEmail.Text != text)
        {
            chkEmail.Text = text;
            // Resized only when the wording actually changes.
            chkEmail.FitToText();
        }
    }

    private void ChooseContact()
    {
        // The picker is given the kind's code; a null answer leaves every field alone.
        var onFile = PickContact?.Invoke(kind?.Code);
        if (onFile is not null) Apply(onFile);
    }

    /// <summary>Putting a chosen contact in means the same thing as the last remembered recipient: name and email go in,
    /// and an email that has been checked stays checked.</summary>
    private void Apply(ZensaVik.Contracts.ContactInfo contact)
    {
        picked = contact;
        // Set so the text writes below are not handled as typing and autofilled again; finally
        // clears it even if a write throws.
        filling = true;
        try
        {
            txtCompany.Text = contact.Organisation;
            txtEmail.Text = contact.Email;
        }
        finally { filling = false; }
        // Runs before confirming, so confirmation already holds the contact's email when the
        // verified flag is set.
        EmailChanged();
        if (contact.Verified)
        {
            confirmation.Confirmed = true;
            filling = true;
            // The tick is moved under filling so mirroring the state is not read as a staff
            // action.
            try { chkEmail.Checked = true; }
            finally { filling = false; }
        }
        // Suggest the check the contact holds, only where it is on offer and still available.
        if (contact.Check is string check
            && ZensaVik.Core.RecipientCheck.Options(providers, request, photoIdOffered).Any(o => o.Id == check)
            && ZensaVik.Core.RecipientCheck.Available(check, usedUp))
        { SetChoice(check); choiceMade = true; }
        UpdateContactBits(); UpdateMobile(); OnChanged();
    }

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public float Zoom { get; set; } = 1f;
    /// <summary>
    /// A person's name comes from SubjectName rather than the hidden name box; either way it is
    /// cleaned and limited to 100.
    /// </summary>
    public string RecipientName => ZensaVik.Core.RecordSubject.Clean(Person ? SubjectName : txtName.Text, 100);
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public string? SubjectName { get; set; }
    private bool Person => kind?.Person == true;
    public string Company => ZensaVik.Core.RecordSubject.Clean(txtCompany.Text, 100);
    public string Email => txtEmail.Text.Trim();
    /// <summary>
    /// Example: with choice "sms" but usedUp.Sms true, this is empty even if a number is typed.
    /// </summary>
    public string MobileText => ZensaVik.Core.RecipientCheck.UsesMobile(choice, request) && !usedUp.Sms ? txtMobile.Text.Trim() : "";
    public string Choice => choice;
    public string Check => ZensaVik.Core.RecipientCheck.Resolve(choice, MobileText);
    /// <summary>
    /// Needs the photo question answered, an allowance left, and RecipientCheck allowing photo ID
    /// alongside the choice.
    /// </summary>
    public bool PhotoId => photoIdWanted && !usedUp.PhotoId && ZensaVik.Core.RecipientCheck.PhotoIdAllowed(photoIdOffered, choice);
    /// <summary>ID asked is ID matched, whether it arrived as a check or as the question about one.</summary>
    private bool AnyPhotoId => PhotoId || choice == "photo_id";
    /// <summary>Null when no photo ID is asked, or when the typed date can't be read.</summary>
    public DateOnly? PhotoIdDob => AnyPhotoId
        ? ZensaVik.Core.DateOfBirth.Parse(txtDob.Text, DateOnly.FromDateTime(DateTime.Today))
        : null;
    /// <summary>Photo ID needs a date of birth to match. An impossible date counts as none.</summary>
    public string? PhotoIdProblem => AnyPhotoId && PhotoIdDob is null
        ? "Enter their date of birth, to match their photo ID." : null;
    /// <summary>A date of birth known elsewhere, put in only where none is typed yet.</summary>
    public void SuggestDob(string text)
    {
        // Typed text always wins; a blank suggestion changes nothing.
        if (txtDob.Text.Trim().Length == 0 && !string.IsNullOrWhiteSpace(text)) txtDob.Text = text.Trim();
    }

    /// <summary>Everything a resend needs, in one piece: name, company, email, email-confirmed, mobile, the way asked and
    /// whether ID is to be checked as well.</summary>
    public ZensaVik.Core.RecipientEntry Entry => new(RecipientName, Company, Email,
        confirmation.Confirmed, MobileText, choice, PhotoId, LinkBySms);
    /// <summary>The tick only means something while it is on offer.</summary>
    private bool LinkSmsOffered => !request
        && ZensaVik.Core.RecipientCheck.LinkSmsOffered(AnyPhotoId, txtMobile.Text, usedUp.Sms);
    public bool LinkBySms => LinkSmsOffered && chkLinkSms.Checked;
    /// <summary>The number in its normalised form, or null when the link isn't sent by SMS.</summary>
    public string? LinkSmsMobile => LinkBySms ? ZensaVik.Core.Mobile.Normalise(txtMobile.Text) : null;
    /// <summary>
    /// Tuples compare by value, so the same pair skips the rebuild; otherwise cards are rebuilt
    /// because their availability and wording change.
    /// </summary>
    public void SetUsedUp((bool Sms, bool PhotoId) now)
    {
        if (now == usedUp) return;
        usedUp = now;
        BuildChecks(Zoom);
        UpdateMobile();
    }
    public void SetPhotoIdOffered(bool offered)
    {
        if (offered == photoIdOffered) return;
        photoIdOffered = offered;
        // The photo ID card and question exist only when offered, so the cards are rebuilt.
        BuildChecks(Zoom);
    }
    public void FocusFirst()
    {
        // Each kind starts on the first field it shows.
        if (Organisation) txtCompany.Select();        // an organisation may have no contact name at all
        else if (Person) txtMobile.Select();          // a person's name is on the case
        else txtName.Select();
    }

    /// <summary>The problem box points the way to where the problem is fixed, so the first thing to change is one click
    /// away: an unverified email lands on the tick, which is the whole fix; a missing email lands on the box to type in;
    /// and a chosen check stays where it is, because that is where the next click goes.</summary>
    public void FocusProblem(string problem)
    {
        // Checked before "email", so a message mentioning both lands on the tick. Anything
        // unmatched goes to the selected card, or nowhere if none is selected.
        if (problem.Contains("typos")) chkEmail.Focus();
        else if (problem.Contains("email")) txtEmail.Focus();
        else if (problem.Contains("date of birth")) txtDob.Focus();
        else if (problem.Contains("mobile")) txtMobile.Focus();
        else radios.FirstOrDefault(r => r.Selected)?.Focus();
    }
    public void Reset()
    {
        // Fields are cleared under filling so clearing does not trigger autofill.
        filling = true;
        try
        {
            txtName.Clear(); txtCompany.Clear(); txtEmail.Clear(); txtMobile.Clear(); txtDob.Clear();
            chkEmail.Checked = false;
        }
        finally { filling = false; }
        confirmation.Email = "";
        confirmation.Confirmed = false;
        photoIdWanted = photoAsked = false;
        inlineProblem = null;
        if (photoQuestion is not null) photoQuestion.Answer = null;
        chkLinkSms.Checked = false;
        found = null;
        pillMailbox.Visible = false;
        // Stops any pending or running lookup, so a late answer cannot land on an emptied form.
        mailboxTimer.Stop();
        mailboxLookup?.Cancel();
        // Forgets which fields autofill wrote.
        filled = new ZensaVik.Core.RecipientAutofill.Fields("", "", "", "");
        choiceMade = false;
        picked = null;
        chkSave.Checked = false;
        // Runs after choiceMade is cleared, so the default for an empty form applies.
        SetChoice(DefaultChoice());
        EmailChanged(); UpdateMobile();
    }
    public void SetProviders(IReadOnlyList<string> signInProviders)
    {
        // An equal sequence of providers is no change.
        if (Same(signInProviders, providers)) return;
        providers = signInProviders;
        // A pick stays only if it is still offered and was made by staff; otherwise the default is
        // recomputed.
        if (!ZensaVik.Core.RecipientCheck.Options(providers, request, photoIdOffered).Any(o => o.Id == choice) || !choiceMade)
            choice = DefaultChoice();
        BuildChecks(Zoom);
        UpdateMobile();
    }
    private static bool Same(IReadOnlyList<string>? a, IReadOnlyList<string>? b) =>
        a is null ? b is null : b is not null && a.SequenceEqual(b);

    public void LoadSuggestions(IReadOnlyList<ZensaVik.Core.SavedRecipient> list)
    {
        // A null list counts as empty, and the kind's slice is recomputed from it.
        allSaved = list ?? [];
        saved = ZensaVik.Core.SavedRecipientStore.ForKind(allSaved, kind?.Code);
        void Fill(TextBox t, ZensaVik.Core.RecipientField field)
        {
            var source = new AutoCompleteStringCollection();
            var names = ZensaVik.Core.SavedRecipientStore.Suggestions(saved, field);
            // An organisation also offers the organisation names of saved contacts of its kind.
            if (field == ZensaVik.Core.RecipientField.Company && Organisation)
                names = [.. ZensaVik.Core.ContactSearch.OrganisationNames(contacts, kind!.Code).Concat(names).Distinct(StringComparer.OrdinalIgnoreCase)];
            source.AddRange(names.ToArray());
            t.AutoCompleteCustomSource = source;
        }
        Fill(txtCompany, ZensaVik.Core.RecipientField.Company);
        Fill(txtEmail, ZensaVik.Core.RecipientField.Email);
    }
    private void Typed(ZensaVik.Core.RecipientField field)
    {
        // Text written by code is not typing.
        if (filling) return;
        // An organisation typed in that matches exactly one saved contact puts that contact in.
        if (field == ZensaVik.Core.RecipientField.Company && Organisation)
        {
            // Only when the typed organisation differs from the one already picked, so applying a
            // contact does not loop.
            if (picked?.Organisation != txtCompany.Text.Trim())
            {
                var here = contacts.Where(c => c.Type == kind!.Code && string.Equals(c.Organisation, txtCompany.Text.Trim(), StringComparison.OrdinalIgnoreCase)).ToList();
                // Exactly one match fills in; none or several fall through to saved-recipient
                // matching.
                if (here.Count == 1) { Apply(here[0]); return; }
            }
        }
        // Matches on the field just typed, using that box's text.
        var match = ZensaVik.Core.SavedRecipientStore.Match(saved,
            field, field == ZensaVik.Core.RecipientField.Company ? txtCompany.Text
                 : field == ZensaVik.Core.RecipientField.Email ? txtEmail.Text : txtName.Text);
        if (match is not null)
        {
            var current = new ZensaVik.Core.RecipientAutofill.Fields(txtName.Text, txtCompany.Text, txtEmail.Text, txtMobile.Text);
            // Returns the new field values and the updated record of what autofill wrote.
            var (next, wasFilled) = ZensaVik.Core.RecipientAutofill.Apply(current, filled, match, field);
            filled = wasFilled;
            filling = true;
            try
            {
                // Only fields whose text differs are written.
                if (txtName.Text != next.Name) txtName.Text = next.Name;
                if (txtCompany.Text != next.Company) txtCompany.Text = next.Company;
                if (txtEmail.Text != next.Email) txtEmail.Text = next.Email;
                if (txtMobile.Text != next.Mobile) txtMobile.Text = next.Mobile;
            }
            finally { filling = false; }
            EmailChanged();
            UpdateMobile();
        }
        // Raised whether or not anything was filled in.
        OnChanged();
    }
    private void EmailChanged()
    {
        confirmation.Email = txtEmail.Text;
        var typed = txtEmail.Text.Trim();
        // The colour warns about an email that can't be right while it is typed.
        txtEmail.BackColor = typed.Length > 3 && typed.Contains('@') && !ZensaVik.Core.SendFlow.IsEmail(typed) ? Look.WarnTint : SystemColors.Window;
        // A blank email cannot be confirmed.
        chkEmail.Enabled = txtEmail.Text.Trim().Length > 0;
        // The tick mirrors confirmation, which can change with the email it holds.
        if (chkEmail.Checked != confirmation.Confirmed)
        {
            filling = true;
            try { chkEmail.Checked = confirmation.Confirmed; }
            finally { filling = false; }
        }
        // The default choice is settled first, so the question, note and summary below read it.
        FollowDefault();
        UpdatePhotoQuestion();
        UpdateContactBits();
        UpdateEmailNote();
        MailboxEmailChanged();
        UpdateSummary();
    }
    private void MailboxEmailChanged()
    {
        // Every edit cancels the pending wait and any running lookup before deciding whether to
        // look again.
        mailboxTimer.Stop();
        mailboxLookup?.Cancel();
        // An answer for a different email is dropped, along with its pill.
        if (found is not null && !string.Equals(found.Target?.Email, Email, StringComparison.OrdinalIgnoreCase))
        { found = null; pillMailbox.Visible = false; }
        // Started only in send mode, with a lookup available, a well-formed email and no answer
        // already in hand.
        if (!request && FindMailbox is not null && ZensaVik.Core.SendFlow.IsEmail(Email) && found is null)
            mailboxTimer.Start();
    }
    private async Task LookUpMailboxAsync()
    {
        var email = Email;
        // Stored before awaiting so the next edit can cancel this lookup.
        var cts = mailboxLookup = new CancellationTokenSource();
        ZensaVik.Core.MailboxFind found;
        try { found = await FindMailbox!(email, cts.Token); }
        catch (OperationCanceledException) { return; }
        // A lookup that answers for an email already changed, or with none returned, is no answer at all.
        if (cts.IsCancellationRequested || IsDisposed || !string.Equals(email, Email, StringComparison.Ordinal)) return;
        this.found = (found.Target is not null || found.Problem is not null) ? found : null;
        // Raises Changed directly rather than through OnChanged, so an inline problem is left in
        // place.
        UpdateSummary(); Changed?.Invoke();
    }

    /// <summary>The practice a recipient's email addresses, set only while what is typed is what was found.</summary>
    public ZensaVik.Core.MailboxTarget? Mailbox => request is false && found?.Target is { } m
        && string.Equals(m.Email, Email, StringComparison.OrdinalIgnoreCase) && !AnyPhotoId ? m : null;

    /// <summary>Why a mailbox lookup found none.</summary>
    public string? MailboxProblem => found?.Target is null ? found?.Problem : null;
    /// <summary>
    /// Follows the default only until staff pick; in send mode with no kind chosen it does not
    /// follow.
    /// </summary>
    private void FollowDefault()
    {
        if (!choiceMade && (request || kind is not null)) SetChoice(DefaultChoice());
    }
    private void SetChoice(string id)
    {
        choice = id;
        // Naming "Photo ID only" asks the question too, or AnyPhotoId reads false while the cards show it already chosen.
        if (id == "photo_id" && photoQuestion is not null && photoQuestion.Answer != true) { photoQuestion.Answer = true; photoAsked = true; PlaceChecks(Zoom); }
        settingChoice = true;
        // Selected is set under settingChoice, so Choose does not count this as staff's pick.
        try { foreach (var r in radios) r.Selected = (string)r.Tag! == id; }
        finally { settingChoice = false; }
        UpdateMobile();
    }
    /// <summary>
    /// Maps each check id to its glyph, with a fallback glyph for any other id.
    /// </summary>
    private static string GlyphFor(string id) => id switch { "sms" => "\uE8BD", "signin" => "\uE77B", "phone" => "\uE717", "photo_id" => "\uE779", _ => "\uE711" };

    // Cards stand in for a dropdown: people pick from what's on offer (WCAG 1.3.1/4.1.2). The alternatives are listed, so
    // they can see what's on offer, what identity check costs and what they are paying for.
    private void BuildChecks(float zoom)
    {
        // Old cards are disposed before the list is emptied and rebuilt.
        foreach (var c in checkHost.Controls.Cast<Control>().ToList()) c.Dispose();
        radios.Clear();
        options = ZensaVik.Core.RecipientCheck.Options(providers, request, photoIdOffered);
        if (!options.Any(o => o.Id == choice && ZensaVik.Core.RecipientCheck.Available(o.Id, usedUp)))
            choice = (options.FirstOrDefault(o => o.Id != "photo_id" && ZensaVik.Core.RecipientCheck.Available(o.Id, usedUp)))?.Id ?? options[0].Id;
        // Built at unscaled size; only a zoom other than 1 calls Ui.Enlarge on the finished panel.
        var panel = new Panel { Font = new Font("Segoe UI", 9.5f), BackColor = Color.White, Size = new Size(350, checkHeight100) };
        int tab = 0;
        // The old answer is kept so a rebuild does not lose it.
        var lastAnswer = photoQuestion?.Answer;
        photoQuestion = null;                         // the rebuilt panel takes its place, and so does the answer
        foreach (var vm in options)
        {
            bool available = ZensaVik.Core.RecipientCheck.Available(vm.Id, usedUp);
            bool photoMethod = vm.Id == "photo_id";
            var card = new OptionCard
            {
                Title = photoMethod ? "Photo ID only" : vm.Title,
                Line = !available ? (vm.Id == "sms" ? "This month's SMS are used up" : "This month's photo ID checks are used up")
                       : photoMethod ? "No code or sign-in first." : vm.Description,
                Glyph = GlyphFor(vm.Id), Badge = photoMethod ? null : vm.Grade, BadgeTone = vm.Id == "none" ? Tone.Bad : Tone.Good, Tag = vm.Id,
                Available = available, Selected = vm.Id == choice,
                Font = new Font("Segoe UI", 9.5f), Size = new Size(350, 44), TabIndex = tab++,
            };
            // The handler reads the card's own Tag, so each card reports its own id.
            card.Chosen += () => Choose((string)card.Tag!);
            photoTips.SetToolTip(card, Look.Wrap(vm.Tip, 60));
            panel.Controls.Add(card);
            radios.Add(card);
        }
        // A heading groups the photo ID question apart from the checks above.
        lblExtra = null;
        if (options.Any(o => o.Id == "photo_id"))
        {
            lblExtra = new Label { Text = "Extra security", AutoSize = true, ForeColor = Look.Slate, Visible = photoAsked,
                                   Font = new Font("Segoe UI", 8.5f, FontStyle.Bold) };
            panel.Controls.Add(lblExtra);
            photoQuestion = new QuestionCard
            {
                Question = "Add a photo ID check?", Line = "Driver licence and a selfie.",
                OffLine = "This month's photo ID checks are used up",
                Glyph = GlyphFor("photo_id"), Font = new Font("Segoe UI", 9.5f),
                Size = new Size(350, 52), TabIndex = tab++, Visible = photoAsked,
                Answer = photoIdWanted || choice == "photo_id" ? true : lastAnswer,
            };
            photoShown = photoAsked;
            photoQuestion.Answered += () => PhotoSwitched(photoQuestion.Answer == true);
            photoTips.SetToolTip(photoQuestion, Look.Wrap(
                "After the check above, they photograph their driver licence, passport or ID card and take a selfie on Stripe's page. "
                + "If the name and date of birth match what you entered, the files open. If not, ZensaVik tells you. Requests wait for you to approve. "
                + "Uses one of your plan's photo ID checks.", 60));
            panel.Controls.Add(photoQuestion);
        }
        summaryBox = new Card
        {
            Fill = Look.AccentTint, Border = Color.FromArgb(190, 212, 240), Radius = 8, Size = new Size(350, 44),
        };
        lblSummary = new Label { Location = new Point(10, 6), ForeColor = Look.AccentInk, BackColor = Look.AccentTint, UseMnemonic = false };
        summaryBox.Controls.Add(lblSummary);
        panel.Controls.Add(summaryBox);
        // Cards are placed in unscaled units before any enlargement.
        PlaceChecks(1f);
        if (zoom != 1f) Ui.Enlarge(panel);
        checkHost.Controls.Add(panel);
        UpdateMobile();
    }
    private void PhotoSwitched(bool on)
    {
        if (on)
        {
            // Turning photo ID on with no check makes photo ID the only check; with another method
            // it is added on top.
            if (choice == "none") choice = "photo_id";
            // A picked method gets a photo ID check added to it.
            else photoIdWanted = choice != "photo_id";
        }
        else
        {
            photoIdWanted = false;
            if (choice == "photo_id")
            {
                var fallback = DefaultChoice();
                // Turning it off from photo ID alone falls back to the default if that is another
                // available check, otherwise to the first available option that isn't photo ID.
                choice = fallback != "photo_id" && ZensaVik.Core.RecipientCheck.Available(fallback, usedUp)
                    ? fallback : options.First(o => o.Id != "photo_id" && ZensaVik.Core.RecipientCheck.Available(o.Id, usedUp)).Id;
            }
        }
        // Answering the question counts as a pick, so later defaults no longer override it.
        choiceMade = true;
        foreach (var r in radios) r.Selected = (string)r.Tag! == choice;
        PlaceChecks(Zoom);
        UpdateMobile();
        // No email, so the link goes by text.
        if (on && Email.Length == 0 && LinkSmsOffered && !chkLinkSms.Checked) chkLinkSms.Checked = true;
        OnChanged();
    }
    private void Choose(string id)
    {
        // Clicking the selected card again changes nothing.
        if (choice == id) return;
        choice = id;
        // Photo ID asked for stays wanted on top of the chosen method, unless the choice is photo ID alone or no check.
        photoIdWanted = PhotoYes && id != "photo_id" && id != "none";
        if (!settingChoice) choiceMade = true;
        foreach (var r in radios) r.Selected = (string)r.Tag! == id;
        UpdateMobile();
        OnChanged();
    }
    private bool PhotoYes => photoQuestion?.Yes == true;
    private void PlaceChecks(float z)
    {
        int Z(int n) => (int)Math.Round(n * z);
        bool yes = PhotoYes, shared = Mailbox is not null;
        int y = 0;
        // The photo ID card shows only when the question says yes, "none" only when it doesn't,
        // and a shared mailbox hides every card; cards stack with a 4-unit gap.
        foreach (var card in radios)
        {
            string id = (string)card.Tag!;
            // A shared mailbox needs no check card at all.
            bool showing = !shared && (id == "photo_id" ? yes : id == "none" ? !yes : true);
            card.Visible = showing;
            if (showing) { card.Top = y; y = card.Bottom + Z(4); }
        }
        // The cards above are the choice; the next question is only worth asking once one of them is picked.
        if (photoQuestion is not null && photoShown)
        {
            // The heading takes 22 units above the question.
            if (lblExtra is not null) { lblExtra.Location = new Point(Z(2), y + Z(6)); lblExtra.Visible = true; y += Z(22); }
            photoQuestion.Top = y; y = photoQuestion.Bottom + Z(6);
        }
        else if (lblExtra is not null) lblExtra.Visible = false;
        if (summaryBox is null) return;
        summaryBox.Top = y;
        // Example: at Zoom 1 with checkHeight100 200 and y 150, the box gets max(44, 50) = 50.
        summaryBox.Height = Math.Max(Z(44), Z(checkHeight100) - y);
        lblSummary.Size = new Size(summaryBox.Width - Z(20), summaryBox.Height - Z(10));
    }
    private void UpdateMobile()
    {
        // Staff who didn't pick a method may type a number instead; nothing needed until they do.
        var defaulting = Organisation && !choiceMade && choice == "phone" && !usedUp.Sms;
        var needed = ZensaVik.Core.RecipientCheck.MobileOpen(choice, request, AnyPhotoId);
        // Reads as (needed and SMS left) or defaulting.
        txtMobile.Enabled = needed && !usedUp.Sms || defaulting;
        UpdatePhotoQuestion();
        lblMobileNeed.Text = choice == "sms" ? "For the SMS code" : needed ? "Optional" : "Not needed";
        lblMobileNote.Text = usedUp.Sms && needed ? "This month's SMS are used up."
            : ZensaVik.Core.RecipientCheck.MobileNote(choice, request, AnyPhotoId && !request);
        // Overrides both labels when only defaulting opened the box.
        if (defaulting) { lblMobileNeed.Text = "Optional"; lblMobileNote.Text = "Add it for an SMS code instead."; }
        // The link toggle, date of birth, email note and summary all depend on the choice and
        // mobile just settled.
        UpdateLinkSms();
        UpdateDob();
        UpdateEmailNote();
        UpdateSummary();
    }
    /// <summary>Why a blank email is not allowed to pass, in the one place that is shown.</summary>
    private string? NoEmailHint => ZensaVik.Core.RecipientCheck.NoEmailHint(
        request, Email, txtMobile.Text, photoIdOffered, usedUp, AnyPhotoId, LinkBySms);

    private void UpdateEmailNote()
    {
        // The problem is written where the empty box is, rather than waiting for Pay.
        string? note = Email.Length > 0 ? null : inlineProblem ?? NoEmailHint;
        lblEmailNote.Text = note ?? "";
        lblEmailNote.ForeColor = inlineProblem is not null ? Look.WarnInk : Look.Slate;
        // Bold marks the problem, where weight is all the colour can say in Windows High Contrast.
        lblEmailNote.Font = new Font(lblEmailNote.Font, inlineProblem is not null ? FontStyle.Bold : FontStyle.Regular);
        lblEmailNote.Visible = note is not null;
        // The tick and the note share one spot.
        chkEmail.Visible = note is null;
    }

    /// <summary>Whether the empty box accounts for "enter the recipient's email address", shown now rather than at the edge.</summary>
    public bool ShowProblem(string problem)
    {
        // Only that exact message, with a blank email, is shown here; false leaves the caller to
        // show it elsewhere.
        if (!string.Equals(problem, ZensaVik.Core.SendFlow.EmailNeeded, StringComparison.Ordinal) || Email.Length > 0) return false;
        inlineProblem = ZensaVik.Core.RecipientCheck.EmailProblem(problem, NoEmailHint);
        UpdateEmailNote();
        txtEmail.Focus();
        return true;
    }
    private void UpdatePhotoQuestion()
    {
        if (photoQuestion is null) return;
        // The question stays listed but unavailable once photo ID is used up.
        photoQuestion.Available = !usedUp.PhotoId;
        // Once asked it stays asked, until Reset clears photoAsked.
        photoAsked |= ZensaVik.Core.RecipientCheck.AskPhotoId(txtEmail.Text, txtMobile.Text) || (photoQuestion.Answer == true);
        // Relaid out only when the question's visibility flips.
        if (photoShown != photoAsked) { photoShown = photoQuestion.Visible = photoAsked; PlaceChecks(Zoom); }
    }
    private void UpdateLinkSms()
    {
        bool offered = LinkSmsOffered;
        // The tick is cleared when the toggle is withdrawn, so it does not come back ticked later.
        if (!offered && chkLinkSms.Checked) chkLinkSms.Checked = false;
        chkLinkSms.Visible = offered;
        // The toggle and the mobile note swap places.
        lblMobileNote.Visible = !offered;
        chkLinkSms.Line = ZensaVik.Core.RecipientCheck.LinkSmsLine(txtMobile.Text);
        UpdateEmailHint();
    }

    private void UpdateDob()
    {
        bool needed = AnyPhotoId;
        lblDob.Visible = lblDobHint.Visible = txtDob.Visible = needed;
        // The name stays "Name"; the reason it will be asked for goes where the optional word already is.
        var hint = needed ? "For photo ID" : "Optional";
        // AutoSize is reset so the label fits its new wording.
        if (lblNameHint.Text != hint) { lblNameHint.Text = hint; lblNameHint.AutoSize = true; }
        if (!needed) return;
        var typed = txtDob.Text.Trim();
        var dob = ZensaVik.Core.DateOfBirth.Parse(txtDob.Text, DateOnly.FromDateTime(DateTime.Today));
        // A readable date is echoed back in full; unreadable text shows the expected format in the
        // warning colour.
        lblDobHint.Text = typed.Length == 0 ? "For photo ID" : dob is { } d ? ZensaVik.Core.DateOfBirth.Text(d) : "dd/mm/yyyy";
        lblDobHint.ForeColor = typed.Length > 0 && dob is null ? Look.WarnInk : Look.Slate;
    }
    private void UpdateSummary()
    {
        pillMailbox.Visible = Mailbox is not null;
        // PlaceChecks hides the cards for a shared mailbox, so it runs again when the mailbox
        // state flips.
        if (boxShown != (Mailbox is not null)) { boxShown = Mailbox is not null; PlaceChecks(Zoom); }
        if (lblSummary is null) return;
        var problem = ZensaVik.Core.RecipientCheck.SharedMailboxNote(choice, Email);
        string text = Mailbox is { } box
            ? box.PracticeName + " opens it in their ZensaVik mailbox. No code needed."
            : problem ? "Shared mailboxes can't sign in. Use a code instead."
            : ZensaVik.Core.RecipientCheck.Summary(choice, MobileText, providers, request, PhotoId);
        // A found mailbox clears the warning colour.
        problem &= Mailbox is null;
        // The number shown in the summary is kept on one line.
        if (ZensaVik.Core.Mobile.Normalise(MobileText) is { } number)
        {
            var shown = ZensaVik.Core.Mobile.Display(number);
            // Non-breaking spaces keep the number on one line.
            text = text.Replace(shown, shown.Replace(' ', '\u00A0'));   // never breaks mid-number
        }
        lblSummary.Text = text;
        lblSummary.ForeColor = problem ? Look.WarnInk : Look.AccentInk;
    }
    private void OnChanged()
    {
        // A problem shown in the email box clears the moment something here changes.
        if (inlineProblem is not null) { inlineProblem = null; UpdateEmailNote(); }
        UpdateContactBits();
        UpdateSummary();
        Changed?.Invoke();
    }
}
