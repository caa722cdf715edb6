/*
 * Shows a dialog where staff weigh a patient's verified photo-ID name and date of birth against
 * the practice record, then approve or reject the check. The constructor builds the layout and
 * prefills the record side from the expected details. Load then fetches the verified details
 * through the cloud client. Every later edit, reason choice or tick runs back through Compare and
 * UpdateButtons, which recompute the outcome, the two match pills and whether Approve can be
 * pressed. DecideAsync sends the decision, with how the match was made, and closes on success; on
 * failure it shows the error and turns the buttons back on.
 */
using ZensaVik.Contracts;
using ZensaVik.Core;
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace PDFCompressor;

/// The practice-side half of approving a photo ID. Staff match a name and a date of birth - before a link
/// exists, earlier, or by trawling Stripe by hand - gets the wrong one now and then. This sets Stripe's
/// reported name and date of birth next to the record, tells the two apart on their own, and doesn't let
/// someone approve a mismatch quietly.
///
/// Compares on its own where Stripe's details and our record can be put together: when Stripe had the full
/// name and date of birth, and the record either had them already or staff have typed them in this form.
internal sealed class PhotoIdForm : Form
{
    private readonly CloudClient cloud;
    /// <summary>
    /// Its CheckId is the key for both cloud calls: the fetch in LoadDetailsAsync and the decision
    /// in DecideAsync.
    /// </summary>
    private readonly PhotoIdWaiting check;
    private readonly PhotoIdExpected expected;
    private readonly string staffName;
    private readonly string label; // "photo ID" or "passport", for the wording
    /// <summary>
    /// Null until LoadDetailsAsync succeeds, and null again once the form closes. Compare returns
    /// early and UpdateButtons keeps Approve off while it is null.
    /// </summary>
    private PhotoIdDetails? verified;
    // Set by Compare each time the record or the inputs change, so it never lags behind what's shown here.
    private PhotoIdOutcome outcome = PhotoIdOutcome.NotRead;

    /// <summary>
    /// Record-side inputs, shown only when the expected details were not known. Otherwise
    /// lblRecordName and lblRecordDob show the prefilled values in the same spots.
    /// </summary>
    private readonly NameBoxes txtName = new();
    private readonly TextBox txtDob = new() { AccessibleDescription = "DD/MM/YYYY" };
    private readonly Label lblRecordName = new();
    private readonly Label lblRecordDob = new();
    private readonly Label lblIdName = new();
    private readonly Label lblIdDob = new();
    private readonly Label lblIdDoc = new();
    /// <summary>
    /// The pills say Checking until the first Compare after the details load.
    /// </summary>
    private readonly PillLabel pillName = new("Checking", Tone.Grey);
    private readonly PillLabel pillDob = new("Checking", Tone.Grey);
    private readonly Card outcomeCard = new() { Radius = 10 };
    private readonly Label lblOutcome = new();
    private readonly Label lblOutcomeLine = new();
    private readonly Panel phonePanel = new();
    private readonly ComboBox cboReason = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly CheckBox chkCalled = new();
    private readonly Label lblStatus = new();
    private readonly Button btnApprove = new PillButton();
    private readonly Button btnReject = new PillButton();
    private readonly Button btnClose = new PillButton();

    // False while the record comes from what we were given, not from what staff typed here.
    private bool typed;

    public PhotoIdForm(CloudClient c, PhotoIdWaiting waiting, PhotoIdExpected expected, string staff, string label)
    {
        // Load handlers run in the order they were added, so the heading and styling come before
        // the LoadDetailsAsync handler added further down.
        Load += (s, e) => Modern.Heading(this, "\uE779");
        Load += (s, e) => Modern.Apply(this);

        cloud = c;
        check = waiting;
        // A null expected falls back to PhotoIdExpected.None, so later code reads Name, Dob and
        // Known without null checks.
        this.expected = expected ?? PhotoIdExpected.None;
        staffName = staff;
        // Lowercased once so it can sit mid-sentence, both in the heading and in the outcome text
        // that PhotoIdMatch.Text builds from it.
        this.label = label.ToLowerInvariant();

        Text = "Approve photo ID";
        // If the icon can't be extracted, the error is swallowed and the form keeps its default
        // icon.
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
        Font = new Font("Segoe UI", 9.5F);
        AutoScaleMode = AutoScaleMode.Dpi;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MinimizeBox = MaximizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        BackColor = Color.White;
        ClientSize = new Size(700, 470);

        Controls.Add(new Label
        {
            Text = $"Is this your {this.label}?",
            Location = new Point(18, 14),
            Size = new Size(664, 24),
            Font = new Font("Segoe UI", 12F, FontStyle.Bold),
            ForeColor = Look.Navy,
            UseMnemonic = false
        });
        Controls.Add(new Label
        {
            Text = "Stripe checked their photo ID and a live selfie. ZensaVik compares it with your record.",
            Location = new Point(18, 44),
            Size = new Size(664, 20),
            ForeColor = Look.Slate,
            UseMnemonic = false
        });

        // The card is a grid: row names at x=14, the record at x=92, the photo ID at x=410 and the
        // pills at x=568, with rows at y=44, 78 and 108.
        var paper = new Card { Bounds = new Rectangle(18, 72, 664, 140), Radius = 10 };
        // Empty header cell above the row-name column.
        paper.Controls.Add(L("", 14, 12, 70));
        paper.Controls.Add(L("Your record", 92, 12, 310, bold: true, colour: Look.Slate));
        paper.Controls.Add(L("Their photo ID", 410, 12, 150, bold: true, colour: Look.Slate));

        paper.Controls.Add(L("Name", 14, 44, 70, bold: true, colour: Look.Navy));
        paper.Controls.Add(L("Born", 14, 78, 70, bold: true, colour: Look.Navy));
        paper.Controls.Add(L("Document", 14, 108, 70, bold: true, colour: Look.Navy));

        // Gives the five value labels the same font and colours, each 22 px high, with long text
        // cut off by an ellipsis.
        foreach (var (l, x, y, w) in new[]
        {
            (lblRecordName, 92, 44, 310), (lblRecordDob, 92, 78, 310),
            (lblIdName, 410, 44, 150), (lblIdDob, 410, 78, 150), (lblIdDoc, 410, 108, 240)
        })
        {
            l.SetBounds(x, y, w, 22);
            l.UseMnemonic = false;
            l.AutoEllipsis = true;
            l.BackColor = Color.White;
            l.ForeColor = Look.Ink;
            l.Font = new Font("Segoe UI", 10F);
            paper.Controls.Add(l);
        }

        // Typed here when the record didn't come with a name and date of birth.
        txtName.SetBounds(92, 40, 304, 26);
        txtName.MaxLength = 100;
        txtName.Label = "Name";
        txtDob.SetBounds(92, 74, 120, 26);
        txtDob.MaxLength = 20;
        txtDob.AccessibleName = "Date of birth on your record";
        pillName.Location = new Point(568, 44);
        pillDob.Location = new Point(568, 78);
        paper.Controls.AddRange(new Control[] { txtName, txtDob, pillName, pillDob });
        Controls.Add(paper);

        outcomeCard.Bounds = new Rectangle(18, 222, 664, 70);
        lblOutcome.SetBounds(14, 10, 636, 22);
        lblOutcome.Font = new Font("Segoe UI", 10.5F, FontStyle.Bold);
        lblOutcome.UseMnemonic = false;
        lblOutcomeLine.SetBounds(14, 32, 636, 34);
        lblOutcomeLine.UseMnemonic = false;
        lblOutcome.Text = "Getting the verified details ...";
        outcomeCard.Controls.AddRange(new Control[] { lblOutcome, lblOutcomeLine });
        Controls.Add(outcomeCard);

        // Only when the outcome needs a call to the patient before it can be approved.
        phonePanel.SetBounds(18, 300, 664, 64);
        phonePanel.BackColor = Color.White;
        phonePanel.Visible = false;
        phonePanel.Controls.Add(new Label { Text = "Why it differs", Location = new Point(0, 4), AutoSize = true, Font = Look.Field, ForeColor = Look.Navy });
        cboReason.SetBounds(110, 0, 260, 26);
        cboReason.AccessibleName = "Why the name differs";
        // The placeholder takes index 0, so the Reason property maps index i to Reasons[i-1] and
        // index 0 to no reason.
        cboReason.Items.Add("Choose ...");
        foreach (var (_, text) in PhotoIdMatch.Reasons) cboReason.Items.Add(text);
        cboReason.SelectedIndex = 0;
        chkCalled.Text = "I called them on the number in our practice software, and it's them";
        chkCalled.SetBounds(0, 36, 664, 24);
        chkCalled.Font = new Font(Font, FontStyle.Bold);
        chkCalled.ForeColor = Look.Ink;
        phonePanel.Controls.AddRange(new Control[] { cboReason, chkCalled });
        Controls.Add(phonePanel);

        lblStatus.SetBounds(18, 372, 664, 36);
        lblStatus.ForeColor = Look.WarnInk;
        lblStatus.UseMnemonic = false;
        btnApprove.Text = "Approve";
        btnApprove.SetBounds(18, 418, 120, 34);
        btnApprove.Font = new Font(Font, FontStyle.Bold);
        // Approve starts off and only UpdateButtons turns it on. Reject is turned on once the
        // verified details have loaded.
        btnApprove.Enabled = false;
        btnReject.Text = "Reject";
        btnReject.SetBounds(146, 418, 100, 34);
        btnReject.Enabled = false;
        btnClose.Text = "Close";
        btnClose.SetBounds(592, 418, 90, 34);
        // Close yields Cancel; only a stored decision sets OK, in DecideAsync.
        btnClose.DialogResult = DialogResult.Cancel;
        Controls.AddRange(new Control[] { lblStatus, btnApprove, btnReject, btnClose });
        CancelButton = btnClose;

        // What the patient told us, filled in as the form opens; the verified half waits for Load.
        txtName.Text = this.expected.Name ?? "";
        // These prefills happen before the TextChanged handlers are attached below, so they don't
        // set typed or run Compare. For example, 5 March 1990 becomes "5/3/1990".
        txtDob.Text = this.expected.Dob is { } expectedDob ? expectedDob.ToString("d/M/yyyy") : "";
        // Known decides which of each pair is visible: the labels when the record is prefilled,
        // the text boxes when it is not.
        bool prefilled = this.expected.Known;
        txtName.Visible = txtDob.Visible = !prefilled;
        lblRecordName.Visible = lblRecordDob.Visible = prefilled;
        lblRecordName.Text = this.expected.Name ?? "";
        lblRecordDob.Text = this.expected.Dob is { } prefilledDob ? DateOfBirth.Text(prefilledDob) : "";

        // Compare reads the form's whole state rather than the change that fired it.
        txtName.TextChanged += (s, e) => { typed = true; Compare(); };
        DobBox.Mask(txtDob);
        txtDob.TextChanged += (s, e) => { typed = true; Compare(); };
        // The reason and the tick can't change the outcome, only whether Approve is allowed, so
        // they skip Compare.
        cboReason.SelectedIndexChanged += (s, e) => UpdateButtons();
        chkCalled.CheckedChanged += (s, e) => UpdateButtons();
        btnApprove.Click += async (s, e) => await DecideAsync(approve: true);
        btnReject.Click += async (s, e) =>
        {
            // No is the default button, so pressing Enter in the confirmation does not reject.
            if (MessageBox.Show(this, "Reject this photo ID check? The link stays shut, and they're told to contact you.",
                Text, MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                return;
            await DecideAsync(approve: false);
        };
        // Async, because the verified details come from the cloud.
        Load += async (s, e) => await LoadDetailsAsync();
        // The verified details only live while this form is open: clear them the moment the form is gone,
        // whatever closed it.
        FormClosed += (s, e) =>
        {
            lblIdName.Text = lblIdDob.Text = "";
            verified = null;
        };
        Ui.Enlarge(this);
    }

    /// <summary>
    /// Task.Run keeps the cloud call off the UI thread, and the await resumes on the UI thread, so
    /// the labels are set directly. On a CloudException, verified stays null and Reject stays off,
    /// which leaves only Close.
    /// </summary>
    private async Task LoadDetailsAsync()
    {
        try
        {
            verified = await Task.Run(() => cloud.PhotoIdDetailsAsync(check.CheckId, CancellationToken.None));
            // Null parts join as empty and Trim removes the stray space: "Ann" with no last name
            // gives "Ann", and nothing at all gives "Not read".
            var name = string.Join(" ", verified.FirstName, verified.LastName).Trim();
            lblIdName.Text = name.Length > 0 ? name : "Not read";
            lblIdDob.Text = PhotoIdMatch.Verified(verified.DobDay, verified.DobMonth, verified.DobYear) is { } verifiedDob
                ? DateOfBirth.Text(verifiedDob) : "Not read";
            lblIdDoc.Text = Document(verified);
            // Reject is turned on before Compare, so a rejection is possible whatever the outcome
            // turns out to be.
            btnReject.Enabled = true;
            Compare();
            // Focus goes to the first field left to type: the name if it's empty, otherwise the date of birth.
            if (!expected.Known) (string.IsNullOrWhiteSpace(txtName.Text) ? (Control)txtName : txtDob).Select();
        }
        catch (CloudException ex)
        {
            lblOutcome.Text = "Couldn't get the details";
            lblOutcomeLine.Text = ex.Message;
        }
    }

    private static string Document(PhotoIdDetails d)
    {
        // Any document type code not listed here shows as "Photo ID".
        var kind = d.DocumentType switch
        {
            "driving_license" => "Driver licence",
            "passport" => "Passport",
            "id_card" => "ID card",
            _ => "Photo ID"
        };
        // Only a two-letter country is appended: "passport" with "GB" gives "Passport, GB". A null
        // country or a code of any other length adds nothing.
        return kind + (d.IssuingCountry?.Length == 2 ? ", " + d.IssuingCountry : "");
    }

    /// <summary>
    /// Uses the given values while they are known and nothing has been typed; otherwise uses
    /// whatever is in the boxes.
    /// </summary>
    private string? RecordName => expected.Known && !typed ? expected.Name : txtName.Text;
    private DateOnly? RecordDob => expected.Known && !typed
        ? expected.Dob : DateOfBirth.Parse(txtDob.Text, DateOnly.FromDateTime(DateTime.Today));

    /// <summary>
    /// Before the details arrive this does nothing. Typing during the load is picked up because
    /// LoadDetailsAsync calls Compare, which reads the current state.
    /// </summary>
    private void Compare()
    {
        if (verified == null) return;
        outcome = PhotoIdMatch.Outcome(RecordName, RecordDob, verified);
        Pill(pillName, PhotoIdMatch.NameMatches(RecordName, verified.FirstName, verified.LastName));
        Pill(pillDob, PhotoIdMatch.DobMatches(RecordDob, verified.DobDay, verified.DobMonth, verified.DobYear));
        var (text, line) = PhotoIdMatch.Text(outcome, label);
        lblOutcome.Text = text;
        lblOutcomeLine.Text = line;
        // NotRead and any outcome not listed here show grey.
        var (fill, ink) = Tones.Of(outcome switch
        {
            PhotoIdOutcome.Match => Tone.Green,
            PhotoIdOutcome.CheckByPhone => Tone.Amber,
            PhotoIdOutcome.WrongPerson or PhotoIdOutcome.BothDiffer => Tone.Red,
            PhotoIdOutcome.NeedRecord => Tone.Blue,
            _ => Tone.Grey
        });
        outcomeCard.Fill = outcomeCard.Border = fill;
        lblOutcome.BackColor = lblOutcomeLine.BackColor = fill;
        lblOutcome.ForeColor = ink;
        lblOutcomeLine.ForeColor = Look.Ink;
        outcomeCard.Invalidate();

        // Hiding the panel keeps the chosen reason and the tick, but UpdateButtons ignores them
        // unless the outcome is CheckByPhone.
        phonePanel.Visible = outcome == PhotoIdOutcome.CheckByPhone;
        UpdateButtons();
    }

    /// <summary>
    /// Three states: null gives grey "To check", true gives green "Matches", false gives red
    /// "Doesn't match". The size is recomputed because the text length changes.
    /// </summary>
    private static void Pill(PillLabel p, bool? matched)
    {
        p.Text = matched == null ? "To check" : matched.Value ? "Matches" : "Doesn't match";
        p.AccessibleName = p.Text;
        p.Tone = matched == null ? Tone.Grey : matched.Value ? Tone.Green : Tone.Red;
        p.Size = p.GetPreferredSize(Size.Empty);
    }

    private string? Reason => cboReason.SelectedIndex <= 0 ? null : PhotoIdMatch.Reasons[cboReason.SelectedIndex - 1].Code;

    private void UpdateButtons()
    {
        // Approve needs loaded details and either a clean match, or a phone outcome with both a
        // chosen reason and the call ticked.
        btnApprove.Enabled = verified != null &&
            (outcome == PhotoIdOutcome.Match ||
             (outcome == PhotoIdOutcome.CheckByPhone && Reason != null && chkCalled.Checked));
        // Enter approves only when Approve is enabled.
        AcceptButton = btnApprove.Enabled ? btnApprove : null;
    }

    private async Task DecideAsync(bool approve)
    {
        // Both buttons go off before the await, so a second click can't send a second decision
        // while the first is in flight.
        btnApprove.Enabled = btnReject.Enabled = false;
        lblStatus.ForeColor = Look.Slate;
        lblStatus.Text = approve ? "Approving ..." : "Rejecting ...";
        // A null (undecided) match counts as not matched. Both flags are sent as false on a
        // reject.
        var nameMatched = PhotoIdMatch.NameMatches(RecordName, verified?.FirstName, verified?.LastName) == true;
        var dobMatched = verified != null &&
            PhotoIdMatch.DobMatches(RecordDob, verified.DobDay, verified.DobMonth, verified.DobYear) == true;
        // How the record was matched: by a call, automatically from the details given, or from what staff typed.
        var phone = approve && outcome == PhotoIdOutcome.CheckByPhone;
        // Examples: approving a CheckByPhone outcome gives "phone". A NeedRecord or NotRead outcome
        // gives null. Known details with nothing typed give "auto". Anything else gives "entered".
        // A reject of a CheckByPhone outcome falls through to "auto" or "entered".
        var matched = phone ? "phone"
            : outcome is PhotoIdOutcome.NeedRecord or PhotoIdOutcome.NotRead ? null
            : expected.Known && !typed ? "auto"
            : "entered";
        try
        {
            await Task.Run(() => cloud.DecidePhotoIdAsync(check.CheckId,
                new PhotoIdDecision(approve, approve && nameMatched, approve && dobMatched, staffName, matched,
                    phone ? Reason : null), CancellationToken.None));
            // The line about updating the record is added only to a phone approval whose reason
            // code is "record-wrong".
            var message = approve
                ? "Approved. Their page carries on by itself within a few seconds." +
                  (Reason == "record-wrong" && phone ? "\n\nUpdate their record in your practice software." : "")
                : outcome is PhotoIdOutcome.WrongPerson or PhotoIdOutcome.BothDiffer
                    ? "Rejected. Nothing was released. Check the mobile or email you used, then send a new link."
                    : "Rejected. The link stays shut.";
            MessageBox.Show(this, message, Text);
            // Setting OK before Close tells the caller that a decision was stored.
            DialogResult = DialogResult.OK;
            Close();
        }
        catch (CloudException ex)
        {
            lblStatus.ForeColor = Look.WarnInk;
            lblStatus.Text = ex.Message;
            // After a failed send, Reject comes back on unconditionally, while Approve is
            // re-checked against the current outcome.
            btnReject.Enabled = true;
            UpdateButtons();
        }
    }

    /// <summary>
    /// Shared label factory: 22 px high on white, bold 9 pt or regular 10 pt, with mnemonics off so
    /// an ampersand in the text shows as typed.
    /// </summary>
    internal static Label L(string text, int x, int y, int w, bool bold = false, Color? colour = null) => new Label
    {
        Text = text,
        Location = new Point(x, y),
        Size = new Size(w, 22),
        UseMnemonic = false,
        BackColor = Color.White,
        Font = bold ? new Font("Segoe UI", 9F, FontStyle.Bold) : new Font("Segoe UI", 10F),
        ForeColor = colour ?? Look.Ink,
        AutoEllipsis = true
    };
}
