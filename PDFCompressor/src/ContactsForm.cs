/*
 * Shows the practice's organisation contacts and lets staff add or change them, ask for mailbox
 * confirmation and mark details as checked, or pick one contact when opened from Send. When the
 * window is shown, LoadAsync fetches every contact from the cloud into the contacts field and
 * ShowList filters it into the card list. Each list action, and each menu item from the card's
 * more button, calls back into the cloud and then runs LoadAsync again, so the list is always
 * refreshed from the server rather than patched locally. The editing field decides whether
 * SaveAsync creates a new contact or updates an existing one. In pick mode, Use stores the chosen
 * contact in Picked and closes the window with OK.
 */
using ZensaVik.Contracts;
using ZensaVik.Core;
using ZensaVik.Platform.Windows;

namespace PDFCompressor;

// The practice's contact book. One list that serves both jobs:
// - Contacts, where a practice keeps recipients up to date; and
// - "Choose a contact" from Send, where a repeat customer's organisation is
//   picked rather than retyped.
// It is organisations, never people. See RecipientKind and ContactInfo for the
// rule and why it is in the model rather than in this window.
internal sealed class ContactsForm : Form
{
    /// <summary>
    /// Items are added to cboCheck in this order, so a combo index is also an index into this
    /// array. The empty code means no usual check, and Edit falls back to that entry when a
    /// contact's code is not listed here.
    /// </summary>
    private static readonly (string Code, string Label)[] Checks = [
        ("", "No usual check"), ("sms", "Code by SMS"),
        ("signin", "Sign in"), ("phone", "Code by phone"),
        ("photo_id", "Photo ID"),
    ];

    // Removing contacts is done in the portal. A page that will not open is
    // ignored; see OpenPortal.
    private const string PortalUrl = "https://my.zensavik.example/contacts";

    private readonly CloudClient cloud;
    /// <summary>
    /// Holds only the practice's non-person kinds, in the same order as the cboType items, so
    /// kinds[cboType.SelectedIndex] gives the code for the selected type.
    /// </summary>
    private readonly IReadOnlyList<RecipientKind> kinds;
    /// <summary>
    /// When not null, the window is in pick mode: the search is limited to this kind, Add and the
    /// portal link are hidden, and the primary action becomes Use.
    /// </summary>
    private readonly string? pickKind;

    private readonly TextBox txtSearch;
    private readonly CardList list;
    private readonly Card editor;
    private readonly Label lblEditing;
    private readonly ComboBox cboType;
    private readonly ComboBox cboCheck;
    private readonly TextBox txtOrg;
    private readonly TextBox txtTeam;
    private readonly TextBox txtEmail;
    private readonly TextBox txtPhone;
    private readonly CheckBox chkChecked;
    private readonly Label lblStatus;
    private readonly PillButton btnAdd;
    private readonly PillButton btnSave;
    private readonly PillButton btnCancelEdit;
    private readonly PillButton btnClose;
    private readonly ContextMenuStrip more;

    /// <summary>
    /// The last list fetched. LoadAsync replaces it as a whole, and both ShowList and FillOrgNames
    /// read from it. It stays empty until the first load succeeds.
    /// </summary>
    private IReadOnlyList<ContactInfo> contacts = [];
    // The contact being changed, or null when adding.
    private Guid? editing;

    // The contact picked, when this window was opened to choose one.
    public ContactInfo? Picked { get; private set; }

    /// <summary>
    /// Builds every control at a fixed position and wires the events. Fetching waits until Shown,
    /// so the window is already on screen while the request runs.
    /// </summary>
    public ContactsForm(CloudClient c, PracticeType practice, string? pickKind = null)
    {
        cloud = c;
        this.pickKind = pickKind;
        kinds = [.. SendingTo.Kinds(practice).Where(k => !k.Person)];

        Text = "Contacts";
        // If the icon cannot be extracted, the error is ignored and the window keeps its default
        // icon.
        try { Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
        Font = new System.Drawing.Font("Segoe UI", 9.5f);
        AutoScaleMode = AutoScaleMode.Dpi;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MinimizeBox = MaximizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        BackColor = System.Drawing.Color.White;
        ClientSize = new System.Drawing.Size(700, 680);

        // Is null when pickKind matches none of the listed kinds. The subtitle then interpolates
        // it as empty text.
        var pickLabel = pickKind is null ? null : kinds.FirstOrDefault(k => k.Code == pickKind)?.Label;
        var heading = new WindowHeading(
            pickKind is null ? "Contacts" : "Choose a contact",
            pickKind is null
                ? "Organisations you send to, on every PC."
                : $"{pickLabel}, from your practice's contacts.",
            "\uE779") { Bounds = new System.Drawing.Rectangle(20, 16, 440, 56) };

        txtSearch = new TextBox
        {
            Bounds = new System.Drawing.Rectangle(20, 86, 660, 28),
            Font = new System.Drawing.Font("Segoe UI", 11f),
            AccessibleDescription = "Search",
            AccessibleName = "Search contacts",
        };

        list = new CardList
        {
            Bounds = new System.Drawing.Rectangle(20, 122, 660, 250),
            BackColor = System.Drawing.Color.White,
            AccessibleName = "Contacts",
        };

        editor = new Card
        {
            Bounds = new System.Drawing.Rectangle(20, 382, 660, 214),
            Fill = Look.Soft, Border = Look.Line, Radius = 10, Visible = false,
        };
        lblEditing = new Label { AutoSize = true, Location = new System.Drawing.Point(16, 12), ForeColor = Look.Navy, Font = new System.Drawing.Font(Font, System.Drawing.FontStyle.Bold), BackColor = Look.Soft };
        cboType = new ComboBox { Bounds = new System.Drawing.Rectangle(16, 62, 180, 26), DropDownStyle = ComboBoxStyle.DropDownList };
        foreach (var k in kinds) cboType.Items.Add(k.Label);
        cboCheck = new ComboBox { Bounds = new System.Drawing.Rectangle(484, 116, 160, 26), DropDownStyle = ComboBoxStyle.DropDownList };
        foreach (var ch in Checks) cboCheck.Items.Add(ch.Label);
        txtOrg = new TextBox { Bounds = new System.Drawing.Rectangle(210, 62, 260, 26), MaxLength = 100 };
        // Offered as suggestions while typing, which keeps the name consistent
        // from one entry to the next.
        txtOrg.AutoCompleteMode = AutoCompleteMode.Suggest;
        txtOrg.AutoCompleteSource = AutoCompleteSource.CustomSource;
        txtTeam = new TextBox { Bounds = new System.Drawing.Rectangle(484, 62, 160, 26), MaxLength = 100, AccessibleDescription = "Optional" };
        txtEmail = new TextBox { Bounds = new System.Drawing.Rectangle(16, 116, 300, 26), MaxLength = 254, AccessibleDescription = "A shared mailbox is fine" };
        txtPhone = new TextBox { Bounds = new System.Drawing.Rectangle(330, 116, 140, 26), MaxLength = 20, AccessibleDescription = "Optional" };
        chkChecked = new CheckBox { Text = "I've checked these details with them", Location = new System.Drawing.Point(16, 162), AutoSize = true, BackColor = Look.Soft };
        editor.Controls.AddRange(new Control[]
        {
            lblEditing,
            FieldLabel("Type", 16, 42), cboType,
            FieldLabel("Organisation", 210, 42), txtOrg,
            FieldLabel("Team", 484, 42), txtTeam,
            FieldLabel("Email", 16, 96), txtEmail,
            FieldLabel("Phone, to call them back", 330, 96), txtPhone,
            FieldLabel("Usual check", 484, 96), cboCheck,
            chkChecked,
        });

        btnSave = new PillButton("&Save", true) { Location = new System.Drawing.Point(20, 606), Visible = false };
        btnCancelEdit = new PillButton("Cancel") { Location = new System.Drawing.Point(btnSave.Right + 8, 606), Visible = false };

        var portal = new LinkLabel
        {
            Text = "Remove contacts at my.zensavik.example (Owners and Admins)",
            Location = new System.Drawing.Point(20, 632), AutoSize = true,
            LinkColor = Look.AccentInk, LinkBehavior = System.Windows.Forms.LinkBehavior.HoverUnderline,
            Visible = pickKind is null,
        };
        portal.LinkClicked += (s, e) => OpenPortal();

        lblStatus = new Label
        {
            Bounds = new System.Drawing.Rectangle(20, 652, 520, 24),
            AutoSize = false,
        };

        // Because DialogResult is Cancel and this button is also the CancelButton, both Esc and a
        // click close the dialog with Cancel and leave Picked unset.
        btnClose = new PillButton(pickKind is null ? "Close" : "Cancel") { Location = new System.Drawing.Point(680 - 90, 636), DialogResult = DialogResult.Cancel };

        btnAdd = new PillButton("&Add contact", true, "\uE710")
        {
            Visible = pickKind is null,
        };
        // Buttons are sized first so that Add and Close can then be placed right-aligned against x
        // = 680 using their new widths.
        foreach (var b in new[] { btnAdd, btnSave, btnCancelEdit, btnClose }) { b.Height = 34; b.FitWidth(90); }
        btnAdd.Location = new System.Drawing.Point(680 - btnAdd.Width, 27);
        btnClose.Location = new System.Drawing.Point(680 - btnClose.Width, 636);

        more = new ContextMenuStrip { ShowImageMargin = false };

        Controls.AddRange(
            [
                heading, btnAdd, txtSearch, list, editor, btnSave, btnCancelEdit, portal, lblStatus,
                btnClose,
            ]);
        CancelButton = btnClose;

        // Changing the type reloads the organisation suggestions for that type.
        cboType.SelectedIndexChanged += (_, _) => FillOrgNames();
        // Each keystroke filters the contacts already in memory again. No request is made.
        txtSearch.TextChanged += (_, _) => ShowList();
        // Every card's Tag holds its ContactInfo, set in ShowList.
        list.ActionClicked += async item => await NextStepAsync((ContactInfo)item.Tag!);
        // The menu is rebuilt on every open because its items depend on the mode and on the
        // contact's mailbox and verification state.
        list.MoreClicked += (item, at) =>
        {
            var contact = (ContactInfo)item.Tag!;
            more.Items.Clear();
            if (pickKind is not null) more.Items.Add("&Use", null, (_, _) => Use(contact));
            more.Items.Add("&Change", null, (_, _) => Edit(contact));
            more.Items.Add(contact.MailboxConfirmedAt is null ? "Confirm &mailbox" : "Confirm &mailbox again",
                           null, async (_, _) => await ConfirmAsync(contact));
            // Only offered while the contact has never been verified.
            if (contact.VerifiedAt is null)
                more.Items.Add("I've &checked these details", null, async (_, _) => await MarkCheckedAsync(contact));
            more.Items.Add("&Remove (Owners and Admins, in the portal)", null, (_, _) => OpenPortal());
            more.Show(list, at);
        };
        btnAdd.Click += (_, _) => Edit(null);
        btnCancelEdit.Click += (_, _) => CloseEditor();
        btnSave.Click += async (_, _) => await SaveAsync();

        Load += (_, _) => GuideForm.FitToScreen(this);
        Shown += async (_, _) => await LoadAsync();
    }

    private static void OpenPortal()
    {
        // Any failure to open the page is swallowed, so the click simply does nothing.
        try { Shell.OpenUrl(PortalUrl); } catch { }
    }

    /// <summary>
    /// Falls back to the raw code when the kind is not among kinds. For example, a person kind
    /// filtered out in the constructor still shows its code.
    /// </summary>
    private string KindLabel(string code) => kinds.FirstOrDefault(k => k.Code == code)?.Label ?? code;

    /// <summary>
    /// Matches the exact status strings from ContactStatus.Of. Any other text shows amber.
    /// </summary>
    private static Tone ToneOf(string status) => status switch
    {
        "Verified" => Tone.Green,
        "Bounced" => Tone.Red,
        "Confirmation sent" => Tone.Blue,
        _ => Tone.Amber,
    };

    // What the primary link does depends on how far the record has been taken,
    // and the list says which.
    private async Task NextStepAsync(ContactInfo contact)
    {
        // Pick mode takes priority. Otherwise an unconfirmed mailbox leads to confirmation, and a
        // confirmed one leads to editing. This must stay in step with the Action text set in
        // ShowList.
        if (pickKind is not null) Use(contact);
        else if (contact.MailboxConfirmedAt is null) await ConfirmAsync(contact);
        else Edit(contact);
    }

    private void Use(ContactInfo contact)
    {
        // Picked and DialogResult are set before Close, so the caller sees OK and can read the
        // contact.
        Picked = contact;
        DialogResult = DialogResult.OK;
        Close();
    }

    // Suggests the organisations already entered for the selected type, so
    // reaching for an existing one beats creating a second copy of it.
    private void FillOrgNames()
    {
        // With nothing selected, a null type is passed to OrganisationNames.
        var type = cboType.SelectedIndex >= 0 ? kinds[cboType.SelectedIndex].Code : null;
        var source = new AutoCompleteStringCollection();
        source.AddRange([.. ContactSearch.OrganisationNames(contacts, type)]);
        txtOrg.AutoCompleteCustomSource = source;
    }

    private void Edit(ContactInfo? c)
    {
        // A null value means SaveAsync will create a new contact instead of updating one.
        editing = c?.Id;
        lblEditing.Text = c is null ? "Add a contact" : $"Change {c.Display}";
        // Prefers the contact's own type, then the kind being picked, then the first kind. If the
        // code is not in kinds, FindIndex returns -1, and Math.Max turns that into 0.
        var type = c?.Type ?? pickKind ?? kinds[0].Code;
        cboType.SelectedIndex = Math.Max(0, kinds.ToList().FindIndex(k => k.Code == type));
        txtOrg.Text = c?.Organisation ?? "";
        txtTeam.Text = c?.Team ?? "";
        txtEmail.Text = c?.Email ?? "";
        // The stored phone is shown in display form. SaveAsync later checks it again through
        // ContactPhone.Normalise.
        txtPhone.Text = c?.Phone is { } p ? ContactPhone.Display(p) : "";
        // A null Check is treated as the empty code, so it selects "No usual check".
        cboCheck.SelectedIndex = Math.Max(0, Array.FindIndex(Checks, x => x.Code == (c?.Check ?? "")));
        // Always starts unticked: it represents a fresh check of the details,
        // so leaving it set would quietly re-verify a record nobody looked at.
        chkChecked.Checked = false;
        chkChecked.Text = c?.VerifiedBy is null ? "I've checked these details with them"
                                                : $"I've checked these details with them (last checked by {c.VerifiedBy})";
        // The button text changes between Add and Save, so the width is fitted again and Cancel is
        // moved to sit 8 pixels after it.
        btnSave.Text = c is null ? "&Add" : "&Save";
        btnSave.FitWidth(90);
        btnCancelEdit.Left = btnSave.Right + 8;
        editor.Visible = btnSave.Visible = btnCancelEdit.Visible = true;
        // Makes Enter save while the editor is open. CloseEditor removes this again.
        AcceptButton = btnSave;
        // Called directly because assigning the same SelectedIndex as before does not raise
        // SelectedIndexChanged, and the suggestions would then stay out of date.
        FillOrgNames();
        txtOrg.Select();
    }

    private void CloseEditor()
    {
        editing = null;
        editor.Visible = btnSave.Visible = btnCancelEdit.Visible = false;
        AcceptButton = null;
    }

    /// <summary>
    /// Runs after every change. Only cloud and HTTP errors are caught: their message goes to the
    /// status line, and contacts keeps its previous value. Because errors are handled here, a
    /// failed reload after a save replaces the success message.
    /// </summary>
    private async Task LoadAsync()
    {
        try
        {
            contacts = await cloud.ContactsAsync(CancellationToken.None);
            ShowList();
            // With an empty book outside pick mode, the editor opens straight away for a first
            // entry.
            if (contacts.Count == 0 && pickKind is null)
            {
                Status("No contacts yet. Choose Add contact.", false);
                Edit(null);
            }
            txtSearch.Select();
        }
        catch (Exception ex) when (ex is CloudException or HttpRequestException)
        {
            Status(ex.Message, true);
        }
    }

    private void ShowList()
    {
        // Filters by pick kind and search text. The Begin/End pair wraps the rebuild so the list
        // redraws once.
        var shown = ContactSearch.Find(contacts, pickKind, txtSearch.Text);
        list.BeginUpdate();
        list.Items.Clear();
        foreach (var c in shown)
        {
            var status = ContactStatus.Of(c);
            list.Items.Add(new CardItem
            {
                Title = c.Display,
                Line = KindLabel(c.Type) + "  ·  " + c.Email + (c.Phone is null ? "" : "  ·  " + ContactPhone.Display(c.Phone)),
                Status = status,
                Tone = ToneOf(status),
                Action = pickKind is not null ? "Use" : !c.MailboxConfirmedAt.HasValue ? "Confirm mailbox" : "Change",
                ActionPrimary = pickKind is not null,
                Tag = c,
            });
        }
        list.EndUpdate();
        // Shown only in pick mode when contacts exist but the search matches none. The message is
        // not cleared by a later match.
        if (pickKind is not null && contacts.Count > 0 && shown.Count == 0)
            Status("None match. Close this and type their details.", false);
    }

    /// <summary>
    /// Copies the stored fields unchanged and sets only the verified flag, so marking a contact as
    /// checked alters nothing else.
    /// </summary>
    private ContactChange ChangeFor(ContactInfo c, bool verified) => new(
        c.Type, c.Organisation, c.Team, c.Email, c.Phone, c.Check, verified);

    /// <summary>
    /// Checks are made in order. The first failure reports a problem, focuses the field and returns
    /// without saving.
    /// </summary>
    private async Task SaveAsync()
    {
        // With no type selected, it returns without any message.
        if (cboType.SelectedIndex < 0) return;
        // A null result from Clean, with a limit of 100, means the name is not acceptable.
        if (RecordSubject.Clean(txtOrg.Text, 100) is null)
        {
            Status("Enter the organisation's name.", true);
            txtOrg.Focus();
            return;
        }
        if (!SendFlow.IsEmail(txtEmail.Text))
        {
            Status("Check the email address.", true);
            txtEmail.Focus();
            return;
        }
        // The phone is optional. Only a non-blank entry has to normalise.
        if (txtPhone.Text.Trim().Length > 0 && ContactPhone.Normalise(txtPhone.Text) is null)
        {
            Status("Check the phone number, like 07 5555 1234 or 1300 123 456.", true);
            txtPhone.Focus();
            return;
        }
        // Disabled for the duration of the await so a second click cannot send a duplicate. The
        // finally block re-enables it even after an error.
        btnSave.Enabled = false;
        try
        {
            // Only the email is trimmed here. The organisation, team and phone are passed exactly
            // as typed. A missing check selection falls back to the first entry.
            var change = new ContactChange(
                kinds[cboType.SelectedIndex].Code, txtOrg.Text, txtTeam.Text,
                txtEmail.Text.Trim(), txtPhone.Text, Checks[Math.Max(0, cboCheck.SelectedIndex)].Code,
                chkChecked.Checked);
            // A null editing value creates a contact. Otherwise the contact with that id is
            // updated.
            var saved = await cloud.SaveContactAsync(editing, change, CancellationToken.None);
            // For example, "Added Northside Clinic. Next: Confirm mailbox." when the saved record
            // has no confirmed mailbox.
            Status($"{(editing is null ? "Added " : "Saved ")}{saved.Display}." +
                   (saved.MailboxConfirmedAt is null ? " Next: Confirm mailbox." : ""), false);
            CloseEditor();
            await LoadAsync();
        }
        catch (Exception ex) when (ex is CloudException or HttpRequestException)
        {
            Status(ex.Message, true);
        }
        finally { btnSave.Enabled = true; }
    }

    private async Task ConfirmAsync(ContactInfo contact)
    {
        try
        {
            // The server sends the email. The reload then picks up the contact's new status.
            await cloud.ConfirmContactMailboxAsync(contact.Id, CancellationToken.None);
            Status($"Sent to {contact.Email}. They click the link in the email to confirm.", false);
            await LoadAsync();
        }
        catch (Exception ex) when (ex is CloudException or HttpRequestException)
        {
            Status(ex.Message, true);
        }
    }

    // Records that the details have been checked with the organisation.
    private async Task MarkCheckedAsync(ContactInfo contact)
    {
        try
        {
            // Sends the contact's current fields with verified set to true.
            await cloud.SaveContactAsync(contact.Id, ChangeFor(contact, verified: true), CancellationToken.None);
            Status("Marked as checked.", false);
            await LoadAsync();
        }
        catch (Exception ex) when (ex is CloudException or HttpRequestException)
        {
            Status(ex.Message, true);
        }
    }

    private void Status(string text, bool problem)
    {
        lblStatus.Text = text;
        // Problems use the warning colour, and everything else uses the good colour.
        lblStatus.ForeColor = problem ? Look.WarnInk : Look.Good;
    }

    /// <summary>
    /// Labels share the editor card's Soft fill so they blend into it. The method is internal
    /// static so it can be used outside this window.
    /// </summary>
    internal static Label FieldLabel(string text, int x, int y) => new()
    {
        Text = text,
        Location = new System.Drawing.Point(x, y),
        AutoSize = true,
        ForeColor = Look.Slate,
        BackColor = Look.Soft,
    };
}
