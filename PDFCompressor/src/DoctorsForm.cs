/*
 * Shows the account's practitioners as cards in a fixed-size dialog and lets staff add, change or
 * remove them through one inline editor panel. The list is fetched from the cloud client once the
 * window is shown. The editing field is shared by all the actions: Edit sets it (null means
 * adding), SaveAsync and RemoveAsync read it, and CloseEditor clears it. After every successful
 * save or removal the editor closes and the whole list is fetched again, so the cards always
 * reflect the server rather than local edits.
 */
using ZensaVik.Core;
using ZensaVik.Platform.Windows;
using ZensaVik.Contracts;
using System.Net.Http;
namespace PDFCompressor
{
    /// <summary>Our practitioners: the doctors and nurses a practice can name on a transfer.</summary>
    internal sealed class DoctorsForm : Form
    {
        /// <summary>
        /// Serves every read and write in this dialog; the form keeps no copy of it beyond the
        /// latest fetched list.
        /// </summary>
        private readonly CloudClient cloud;
        private readonly CardList list = new();
        private readonly Card editor = new() { Fill = Look.Soft, Border = Look.Line, Radius = 10, Visible = false };
        private readonly Label lblEditing = new() { AutoSize = true, ForeColor = Look.Navy, BackColor = Look.Soft };
        private readonly ComboBox cboRole = new() { DropDownStyle = ComboBoxStyle.DropDownList };
        private readonly NameBoxes txtName = new() { MaxLength = 100, Label = "Practitioner", BackColor = Look.Soft };
        private readonly TextBox txtNumber = new() { MaxLength = 10, CharacterCasing = CharacterCasing.Upper };
        private readonly TextBox txtLocation = new() { MaxLength = 100 };
        private readonly Label lblNumber = new() { AutoSize = true, BackColor = Look.Soft };
        private readonly Label lblStatus = new() { AutoSize = false };
        private readonly PillButton btnAdd = new("&Add practitioner", primary: true, glyph: "\uE710");
        private readonly PillButton btnSave = new("&Save", primary: true);
        private readonly PillButton btnCancelEdit = new("Cancel");
        private readonly PillButton btnRemove = new("&Remove");
        private readonly PillButton btnClose = new("Close");
        private readonly ContextMenuStrip more = new() { ShowImageMargin = false };
        /// <summary>
        /// Replaced wholesale on each load; each card's Tag points at one of these records.
        /// </summary>
        private List<DoctorInfo> doctors = [];
        /// <summary>
        /// Id of the practitioner open in the editor, or null when the editor is adding a new one
        /// or is closed.
        /// </summary>
        private Guid? editing;

        public DoctorsForm(CloudClient c)
        {
            cloud = c;
            Text = "Our practitioners";
            // If the icon can't be extracted, the failure is swallowed and the form keeps its
            // default icon.
            try { Icon = System.Drawing.Icon.ExtractAssociatedIcon(System.Windows.Forms.Application.ExecutablePath); }
            catch { }
            Font = new System.Drawing.Font("Segoe UI", 9.5f);
            AutoScaleMode = AutoScaleMode.Dpi;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            BackColor = System.Drawing.Color.White;
            ClientSize = new System.Drawing.Size(700, 620);

            var heading = new WindowHeading("Our practitioners", "Doctors and nurses you name on a records transfer.", "\uE716")
            {
                Bounds = new System.Drawing.Rectangle(20, 16, 440, 56)
            };
            Label L(string text, int x, int y) => new() { Text = text, Location = new System.Drawing.Point(x, y), AutoSize = true, BackColor = Look.Soft, ForeColor = Look.Slate };
            foreach (var b in new[] { btnAdd, btnSave, btnCancelEdit, btnRemove, btnClose })
            {
                b.Height = 34;
                b.FitWidth(90);
            }
            // Right-aligned to x 680, the right edge of the card list (20 + 660).
            btnAdd.Location = new System.Drawing.Point(680 - btnAdd.Width, 27);

            list.SetBounds(20, 86, 660, 250);
            list.BackColor = System.Drawing.Color.White;
            list.AccessibleName = "Our practitioners";
            editor.SetBounds(20, 346, 660, 168);
            lblEditing.Font = new System.Drawing.Font(Font, System.Drawing.FontStyle.Bold);
            lblEditing.Location = new System.Drawing.Point(16, 12);
            cboRole.Items.AddRange(["Doctor", "Nurse"]);
            cboRole.SelectedIndex = 0;
            editor.Controls.AddRange([lblEditing, L("Role", 16, 44), cboRole, L("Name, without Dr", 170, 44), txtName,
                L("Provider number", 16, 98), txtNumber, lblNumber, L("Location", 330, 98), txtLocation]);
            cboRole.SetBounds(16, 64, 140, 26);
            txtName.SetBounds(170, 64, 470, 26);
            txtNumber.SetBounds(16, 118, 140, 26);
            lblNumber.Location = new System.Drawing.Point(162, 122);
            txtLocation.SetBounds(330, 118, 310, 26);
            txtLocation.AccessibleDescription = "Optional: the site this number is for";
            btnSave.Location = new System.Drawing.Point(20, 524);
            btnCancelEdit.Location = new System.Drawing.Point(btnSave.Right + 8, 524);
            btnRemove.Location = new System.Drawing.Point(btnCancelEdit.Right + 8, 524);
            btnSave.Visible = btnCancelEdit.Visible = btnRemove.Visible = false;

            var mine = new LinkLabel
            {
                Text = "You can also manage them at my.portal.example",
                Location = new System.Drawing.Point(20, 570), AutoSize = true,
                LinkColor = Look.AccentInk, LinkBehavior = System.Windows.Forms.LinkBehavior.HoverUnderline
            };
            mine.LinkClicked += (_, _) => { try { Shell.OpenUrl("https://my.portal.example/doctors"); } catch { } };
            lblStatus.SetBounds(20, 592, 520, 24);
            btnClose.Location = new System.Drawing.Point(680 - btnClose.Width, 576);
            // With CancelButton set below, Escape closes the dialog the same way this button does.
            btnClose.DialogResult = DialogResult.Cancel;
            Controls.AddRange([heading, btnAdd, list, editor, btnSave, btnCancelEdit, btnRemove, mine, lblStatus, btnClose]);
            CancelButton = btnClose;

            txtNumber.TextChanged += (_, _) =>
            {
                var t = txtNumber.Text.Trim();
                // The hint only reports a valid number once normalising succeeds. Shorter invalid
                // input stays blank so staff aren't warned while still typing. For example,
                // "12345" shows nothing, while a 7-character invalid entry shows "Check the
                // number".
                var ok = ProviderNumbers.Normalise(t) != null;
                lblNumber.Text = t.Length == 0 ? "" : ok ? "Looks right" : t.Length >= 7 ? "Check the number" : "";
                // Colour is set even when the text is blank, so it is ready for the next message.
                lblNumber.ForeColor = ok ? Look.Good : Look.WarnInk;
            };
            list.ActionClicked += item => Edit((DoctorInfo)item.Tag!);
            list.MoreClicked += (item, at) =>
            {
                var d = (DoctorInfo)item.Tag!;
                more.Items.Clear();
                more.Items.Add("&Change", null, (_, _) => Edit(d));
                // Edit runs first so editing holds this card's id and the name box holds its name,
                // which RemoveAsync needs for its check and its confirmation text.
                more.Items.Add("&Remove", null, async (_, _) => { Edit(d); await RemoveAsync(); });
                more.Show(list, at);
            };
            btnAdd.Click += (_, _) => Edit(null);
            btnCancelEdit.Click += (_, _) => CloseEditor();
            btnSave.Click += async (_, _) => await SaveAsync();
            btnRemove.Click += async (_, _) => await RemoveAsync();
            // Load fits the window to the screen before it appears. Shown starts the fetch only
            // once the window is visible.
            Load += (_, _) => GuideForm.FitToScreen(this);
            Shown += async (_, _) => await LoadAsync();
        }

        private void Edit(DoctorInfo? d)
        {
            editing = d?.Id;
            lblEditing.Text = d == null ? "Add a practitioner" : "Change " + d.Name;
            // For a new practitioner d?.Role is null, which isn't "", so the combo defaults to
            // Doctor. Only an empty role string selects Nurse.
            cboRole.SelectedIndex = d?.Role == "" ? 1 : 0;
            txtName.Text = d == null ? "" : DoctorNames.Clean(d.Name);
            txtNumber.Text = d?.ProviderNumber ?? "";
            txtLocation.Text = d?.Location ?? "";
            btnSave.Text = d == null ? "&Add" : "&Save";
            btnSave.FitWidth(90);
            // The Save button's text changes between Add and Save, which changes its width, so the
            // buttons to its right are moved to follow it.
            btnCancelEdit.Left = btnSave.Right + 8;
            btnRemove.Left = btnCancelEdit.Right + 8;
            editor.Visible = btnSave.Visible = btnCancelEdit.Visible = true;
            btnRemove.Visible = d != null;
            // While the editor is open, Enter triggers Save. CloseEditor clears this.
            AcceptButton = btnSave;
            txtName.Select();
        }

        private void CloseEditor()
        {
            editing = null;
            editor.Visible = btnSave.Visible = btnCancelEdit.Visible = btnRemove.Visible = false;
            AcceptButton = null;
        }

        private async Task LoadAsync()
        {
            try
            {
                // This local shadows the list field, hence the explicit this.list below.
                var list = await cloud.DoctorsAsync(CancellationToken.None);
                doctors = [.. list];
                this.list.BeginUpdate();
                this.list.Items.Clear();
                foreach (var d in doctors)
                    this.list.Items.Add(new CardItem
                    {
                        Title = d.Name, Tag = d,
                        Line = "Provider number " + d.ProviderNumber + (string.IsNullOrWhiteSpace(d.Location) ? "" : "  ·  " + d.Location),
                        Status = d.Role == "" ? "Nurse" : "Doctor", Tone = d.Role == "" ? Tone.Navy : Tone.Blue, Action = "Change"
                    });
                this.list.EndUpdate();
                // A blank status clears any earlier error once a fetch succeeds.
                Status(doctors.Count == 0 ? "No practitioners yet. Choose Add practitioner." : "", false);
                // An empty account opens the editor in add mode straight away.
                if (doctors.Count == 0) Edit(null);
            }
            catch (Exception e) when (e is CloudException or HttpRequestException) { Status(e.Message, true); }
        }

        private async Task SaveAsync()
        {
            // Both checks run on cleaned or normalised copies, but the request below sends the box
            // text as typed.
            if (DoctorNames.Clean(txtName.Text).Length == 0)
            {
                Status("Enter their name.", true);
                return;
            }
            if (ProviderNumbers.Normalise(txtNumber.Text) == null)
            {
                Status("That provider number isn't right. It's 8 characters, like 123456AF.", true);
                return;
            }
            // Disabled during the request so a second click can't send a duplicate. The finally
            // block re-enables it whether the request succeeds or fails.
            btnSave.Enabled = false;
            try
            {
                // Maps the combo back to the role strings used in LoadAsync: index 1 (Nurse) is
                // sent as an empty role, everything else as "Dr".
                var role = cboRole.SelectedIndex == 1 ? "" : "Dr";
                var saved = await cloud.SaveDoctorAsync(editing, new DoctorChange(role, txtName.Text, txtNumber.Text, txtLocation.Text), CancellationToken.None);
                // Reads editing before CloseEditor clears it, so the message says Added or Saved
                // correctly.
                Status((editing == null ? "Added " : "Saved ") + saved.Name + ".", false);
                CloseEditor();
                await LoadAsync();
            }
            catch (Exception e) when (e is CloudException or HttpRequestException) { Status(e.Message, true); }
            finally { btnSave.Enabled = true; }
        }

        private async Task RemoveAsync()
        {
            // Nothing happens unless an existing practitioner is open in the editor. Add mode has
            // no id to remove.
            if (editing is not { } id) return;
            if (MessageBox.Show(this, "Remove " + txtName.Text.Trim() + "? Transfers already started keep their name.",
                Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            try
            {
                await cloud.RemoveDoctorAsync(id, CancellationToken.None);
                Status("Removed.", false);
                // The editor is closed before reloading, because the removed record no longer
                // exists.
                CloseEditor();
                await LoadAsync();
            }
            catch (Exception e) when (e is CloudException or HttpRequestException) { Status(e.Message, true); }
        }

        /// <summary>
        /// Shared by all actions. problem picks the warning colour, otherwise the success colour.
        /// </summary>
        private void Status(string text, bool problem)
        {
            lblStatus.Text = text;
            lblStatus.ForeColor = problem ? Look.WarnInk : Look.Good;
        }
    }
}
