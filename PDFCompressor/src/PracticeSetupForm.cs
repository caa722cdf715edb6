/*
 * Builds a fixed-size dialog that edits the practice details and email signature held in
 * AppSettings. Rows are laid out from top to bottom using a running y offset that each row moves
 * down. When the account is locked, the detail fields are read-only, the type list is disabled,
 * and a link is added for changing them in the account instead. Nothing is written while the user
 * types: the FormClosing handler checks the values, copies them into the settings and saves them,
 * and keeps the dialog open if the check or the save fails.
 */
using System.Drawing;
using ZensaVik.Core;
using ZensaVik.Platform.Windows;

namespace PDFCompressor;

/// <summary>
/// Who we are, and the emails we send: the practice's details, used for everyone on this PC,
/// and the email signature. Shown at first run, and later to change them.
/// </summary>
internal sealed class PracticeSetupForm : Form
{
    /// <summary>
    /// With <paramref name="licensed"/> set, the practice type comes from the subscription
    /// and cannot be changed here.
    /// </summary>
    public PracticeSetupForm(AppSettings s, bool firstRun, bool licensed)
    {
        Text = "Practice setup";
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
        Font = new Font("Segoe UI", 9.5f);
        AutoScaleMode = AutoScaleMode.Dpi;
        FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        // The lock notice takes 26px when shown, so the form grows by that much.
        bool locked = PracticeAccount.Locked(s);
        int bannerHeight = locked ? 26 : 0;
        string org = s.Words.Terms.OrgLabel;

        // 538 is the height without the lock notice. The Save and Cancel buttons sit at 494 plus
        // the same bannerHeight, so they stay at the bottom either way.
        ClientSize = new Size(540, 538 + bannerHeight);

        // The welcome wording appears only on a first run that is not locked. Otherwise the title
        // just names the details.
        Controls.Add(new Label
        {
            Text = firstRun && !locked ? $"Welcome. Enter your {org.ToLowerInvariant()} details." : $"{org} details",
            Location = new Point(16, 14), AutoSize = true, Font = new Font("Segoe UI", 12f, FontStyle.Bold),
            ForeColor = Color.FromArgb(8, 27, 54),
        });
        Controls.Add(new Label
        {
            Text = locked ? "From your ZensaVik account." : "Used in recipient emails and the privacy guide, for everyone on this PC.",
            Location = new Point(16, 44), Size = new Size(508, 36), ForeColor = Color.FromArgb(66, 82, 106),
        });
        Load += (_, _) => Modern.Heading(this, "\uE80F");

        // y is the top of the next row. Field and each block below add their row height to it, so
        // rows must be added in the order they are shown.
        int y = 88;
        Controls.Add(new Label { Text = "Type of practice", Location = new Point(16, y + 3), AutoSize = true });
        ComboBox cboType = new() { DropDownStyle = ComboBoxStyle.DropDownList };
        cboType.SetBounds(244,y,280,24);
        // The list holds every practice type, and the current one is selected by matching s.Words
        // against these items.
        foreach (PracticeWords w in PracticeWords.All) cboType.Items.Add(w);
        cboType.SelectedItem = s.Words;
        cboType.Enabled = !licensed;
        Controls.Add(cboType);
        Controls.Add(new Label { Text = (licensed || locked) ? $"{s.Words.EditionName}, from your subscription" : "Sets the reasons for release and the record's wording", Location = new Point(244, y + 26), AutoSize = true, ForeColor = Color.FromArgb(90, 106, 130), Font = new Font("Segoe UI", 8.25f) });
        if (locked) cboType.Enabled = false;
        y += 48;

        TextBox txtName  = Field($"{org} name", s.PracticeName, s.Words.NameExample);
        // The label under the practice name, kept in step with the type chosen.
        Label wordsHint = (Label)Controls[^1];
        // Controls[^1] is the last control added, which is the hint label Field has just placed
        // under the name. This must run before any other control is added.
        cboType.SelectedIndexChanged += (_, _) => wordsHint.Text = ((PracticeWords)cboType.SelectedItem).NameExample;
        TextBox txtPhone = Field($"{org} phone", s.PracticePhone, "e.g. (07) 5555 1234");
        TextBox txtEmail = Field($"{org} email", s.PracticeEmail, "For email size limits");
        TextBox txtOfficer = Field("Privacy officer", s.PrivacyOfficer, null);
        TextBox txtOfficerContact = Field("Their phone or email", s.PrivacyOfficerContact, "Who staff report a privacy breach to");

        if (locked)
        {
            // The details come from the account, so they are changed there.
            var mine = new LinkLabel
            {
                Text = "Change these at my.account.example", Location = new Point(16,y), AutoSize = true,
            };
            // Only the account part of the link text is clickable, starting where it first appears
            // in the text.
            mine.LinkArea = new LinkArea(mine.Text.IndexOf("my.account"), "my.account.example".Length);
            // If the browser can't be opened, the failure is ignored and the dialog carries on.
            mine.LinkClicked += (_, _) => { try { Shell.OpenUrl("https://my.account.example/practice"); } catch { } };
            Controls.Add(mine);
            y += 26;
        }

        // An empty signature means the standard one for the practice type. The default shows
        // here so it can be read and edited in place, not nothing.
        string defaultSignature = EmailText.DefaultSignature(s);
        Controls.Add(new Label { Text = "Email signature", Location = new Point(16, y + 3), AutoSize = true });
        TextBox txtSignature = new TextBox { Multiline = true, ScrollBars = ScrollBars.Vertical, AcceptsReturn = true, Text = s.EmailSignature ?? defaultSignature };
        txtSignature.SetBounds(244,y,280,72);
        Controls.Add(txtSignature);
        Controls.Add(new Label
        {
            Text = """
            Added when ZensaVik sends the email
            """,
            Location = new Point(244,y+74), AutoSize = true, ForeColor = Color.FromArgb(90, 106, 130), Font = new Font("Segoe UI", 8.25f),
        });
        // The 98 covers the 72px box, the note at y+74 under it, and a gap. Unlocked, the rows run
        // 88, 136, 184, 232, 280, 314, then the signature at 362, so the checkbox lands at 460.
        y += 98;

        // A practice on Exclaimer or CodeTwo gets its signature added on the server, after
        // the email leaves this PC. Ours would then be a second one.
        CheckBox chkServerSignature = new CheckBox
        {
            Text = "Our email system adds its own signature (Exclaimer, CodeTwo)",
            Checked = s.ServerAddsSignature,
            Location = new Point(16,y), AutoSize = true,
        };
        // The box starts greyed out when the saved setting says the server adds a signature, and
        // the handler keeps it in step. Its text is still saved on close.
        txtSignature.Enabled = !chkServerSignature.Checked;
        chkServerSignature.CheckedChanged += (_, _) => txtSignature.Enabled = !chkServerSignature.Checked;
        Controls.Add(chkServerSignature);

        // The note sits at a fixed y of 500, level with the buttons. It is left out when locked,
        // because nothing required can be edited then.
        if (!locked)
            Controls.Add(new Label { Text = "* required", Location = new Point(16,500), AutoSize = true, ForeColor = Color.FromArgb(90, 106, 130) });

        // A first run has no Cancel, so Save takes the right-hand slot at 434. Otherwise Save
        // moves left to 336 and Cancel takes 434. When locked, both sit at y 520.
        PillButton ok = new() { Text = "Save", DialogResult = DialogResult.OK, Size = new Size(90, 30), Location = new Point(firstRun ? 434 : 336, 494 + bannerHeight), Font = new Font(Font, FontStyle.Bold) };
        Controls.Add(ok); AcceptButton = ok;
        if (!firstRun)
        {
            PillButton cancel = new() { Text = "Cancel", DialogResult = DialogResult.Cancel, Size = new Size(90, 30), Location = new Point(434, 494 + bannerHeight) };
            Controls.Add(cancel); CancelButton = cancel;
        }
        // Fitting runs on Load, after all controls exist and the size is final.
        Load += (_, _) => GuideForm.FitToScreen(this);
        Ui.Enlarge(this);

        // Standard validation: leave the form open with the problem shown, rather than
        // closing it and then telling the user the details were never saved.
        FormClosing += (_, e) =>
        {
            // Cancel, the close box and Escape all leave DialogResult other than OK, so nothing is
            // checked or saved for them.
            if (DialogResult != DialogResult.OK) return;

            // Only name and phone are required, and text that is only spaces counts as empty. This
            // check is skipped when locked, because those fields are read-only then.
            if (!locked && (txtName.Text.Trim().Length == 0 || txtPhone.Text.Trim().Length == 0))
            {
                MessageBox.Show(this, $"Enter the {org.ToLowerInvariant()} name and phone number.", Text);
                (txtName.Text.Trim().Length == 0 ? txtName : txtPhone).Focus();
                // Cancelling the close keeps the form open, with focus on the first empty required
                // field.
                e.Cancel = true;
                return;
            }

            // When locked, the practice fields belong to the account and are not copied back. Only
            // the two signature settings are saved.
            if (!locked)
            {
                s.PracticeType           = ((PracticeWords)cboType.SelectedItem).Type;
                s.PracticeName           = txtName.Text.Trim();
                s.PracticePhone          = txtPhone.Text.Trim();
                s.PracticeEmail          = txtEmail.Text.Trim();
                s.PrivacyOfficer         = txtOfficer.Text.Trim();
                s.PrivacyOfficerContact  = txtOfficerContact.Text.Trim();
            }
            // A signature that matches the default once trimmed is stored as null, so it keeps
            // following the default. For example, an unedited default saves as null and will
            // change if the practice type changes later.
            s.EmailSignature    = txtSignature.Text.Trim() == defaultSignature.Trim() ? null : txtSignature.Text.Trim();
            s.ServerAddsSignature = chkServerSignature.Checked;
            // Any save failure is logged and shown to the user, and the close is cancelled so the
            // entered values stay on screen.
            try { s.SavePractice(); }
            catch (Exception ex)
            {
                Diag.Error("Saving the practice details failed", ex);
                MessageBox.Show(this, $"Couldn't save the practice details: {ex.Message}", Text);
                e.Cancel = true;       // keep it open, so nothing is lost
            }
        };

        // Each call adds a label and a box at the current y, plus an optional hint below, then
        // moves y down by 48 with a hint or 34 without. The box is read-only when locked. For
        // example, the name row at 136 has a hint, so the phone row starts at 184.
        TextBox Field(string label, string value, string? hint)
        {
            Controls.Add(new Label { Text = label, Location = new Point(16, y + 3), AutoSize = true });
            TextBox box = new() { Text = value, ReadOnly = locked }; box.SetBounds(244,y,280,24); Controls.Add(box);
            if (hint != null)
                Controls.Add(new Label { Text = hint, Location = new Point(244, y + 26), AutoSize = true, ForeColor = Color.FromArgb(90, 106, 130), Font = new Font("Segoe UI", 8.25f) });
            y += hint != null ? 48 : 34;
            return box;
        }
    }
}
