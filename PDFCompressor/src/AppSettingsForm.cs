/*
 * Builds a fixed-layout settings dialog entirely in its constructor, and does all saving in its
 * FormClosing handler. That handler only saves when the dialog closes with OK and no install was
 * asked for. Controls are filled from the passed AppSettings, the start-with-Windows object and
 * the stored update state, then written back on close in this order: create the print folder, set
 * start-with-Windows, copy the fields and call Save, store the auto-install flag, and finally save
 * the business type on its own. The four public flags tell the caller what to do next: restart the
 * print watcher, react to a new type, make way for an install, or check for updates.
 */
using System.Diagnostics;
using ZensaVik.Core;
using ZensaVik.Core.Updates;
using ZensaVik.Platform.Windows;

namespace PDFCompressor;

/// <summary>
/// The constructor is the only member with logic. The click and closing lambdas share its locals
/// (startup, canStart, policy, updateState, the controls) as their state.
/// </summary>
internal sealed class AppSettingsForm : Form
{
    /// <summary>
    /// Set on a saved close when either the watch toggle or the stored folder differs from before.
    /// For example, switching watching on with the same folder still sets it.
    /// </summary>
    public bool PrintFolderChanged { get; private set; }
    /// <summary>
    /// True only once SavePractice returns for a different business type. A failed save puts the
    /// old type back and leaves this false.
    /// </summary>
    public bool TypeChanged { get; private set; }
    /// <summary>
    /// When true, FormClosing returns before saving anything, because the Install button has
    /// already started another copy of the running executable.
    /// </summary>
    public bool InstallRequested { get; private set; }
    /// <summary>
    /// The check button also closes with OK, so what's on screen is saved before the caller acts on
    /// this flag.
    /// </summary>
    public bool CheckUpdatesRequested { get; private set; }

    /// <param name="licensed">The practice and type of business come from the ZensaVik subscription, so
    /// they show read-only and aren't changed here (the account page is where they'd change).</param>
    public AppSettingsForm(AppSettings s, string printFolder, bool licensed = false,
        SavedRecipientStore? savedRecipients = null)
    {
        Text = "Settings";
        Font = new System.Drawing.Font("Segoe UI", 9.5F);
        AutoScaleMode = AutoScaleMode.Font;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new System.Drawing.Size(520, 548);

        Load += (_, _) => Modern.Heading(this, "\uE713", null);
        Load += (_, _) => Modern.Apply(this);

        // Start with Windows. The toggle is always shown so it's discoverable; until the app is installed
        // there's nothing to switch on yet, so it's off, disabled and explains that, with an Install button
        // for the reason it can't work yet.
        IStartWithWindows startup = AppStart.StartWithWindows();
        // Per-user install state, used later only for the auto-update toggle. canStart also
        // accepts the machine-wide install, so the two can differ.
        bool installed = WindowsInstall.RunningInstalled;
        bool canStart = AppStart.RunningInstalled;

        Font bold = new(Font.FontFamily, 9.5F, System.Drawing.FontStyle.Bold);

        // When startup can't be changed, the card narrows from 492 to 388 so it ends before the
        // Install button at x 410.
        var chkStartup = new ToggleCard
        {
            Text = "Start ZensaVik when I sign in to Windows",
            Line = "Closing the window keeps it by the clock.",
            OffLine = "Install ZensaVik first.",
            Glyph = "\uE7E8",
            Bounds = new System.Drawing.Rectangle(14, 8, canStart ? 492 : 388, 50),
            Checked = canStart && startup.StartsWithWindows,
            Enabled = canStart,
        };
        var lblInstallStartupNote = new Label { Visible = false };
        var btnInstallStartup = new PillButton { Text = "Install...", AutoSize = true, Location = new System.Drawing.Point(410, 10), Visible = !canStart };
        btnInstallStartup.Click += (_, _) =>
        {
            // Asks first, because going ahead closes this dialog and starts another process.
            if (MessageBox.Show(this,
                    "ZensaVik will close and offer to install itself. Carry on?",
                    Text, MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return;

            // Clears the remembered decline so the new process's start-up choice isn't held back
            // by an earlier no.
            WindowsInstall.Declined = null;
            try
            {
                // Starts the same executable this process runs from. The new process's own
                // start-up logic does the offering.
                Process.Start(new ProcessStartInfo(WindowsInstall.RunningExe) { UseShellExecute = false });
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Couldn't start the install: " + ex.Message, Text);
                // On failure nothing is flagged and the dialog stays open.
                return;
            }
            InstallRequested = true;
            // Closing with OK while InstallRequested is true makes FormClosing return before
            // saving.
            DialogResult = DialogResult.OK;
        };

        var chkNotify = new ToggleCard
        {
            Text = "Notify me when documents arrive or links open",
            Line = "Counts only, never names.",
            Glyph = "\uEA8F",
            Bounds = new System.Drawing.Rectangle(14, 64, 492, 50),
            Checked = s.Notifications,
        };
        var lblNotifyNote = new Label { Visible = false };

        // After a send, ask whether to delete the original files. Declining keeps them; deleting is
        // permanent, not Recycle Bin.
        var chkOriginals = new ToggleCard
        {
            Text = "After sending, ask about deleting the original files",
            Line = "Deleted for good, not to the Recycle Bin. Off: they're kept.",
            Glyph = "\uE74D",
            Bounds = new System.Drawing.Rectangle(14, 120, 492, 50),
            Checked = s.AskRemoveOriginals,
        };
        var lblAskRemoveNote = new Label { Visible = false };

        var lblType = new Label { Text = "Type of business", AutoSize = true, Location = new System.Drawing.Point(14, 183), Font = bold };
        // Disabled under a subscription. It's also disabled further down when the practice account
        // is locked, which is a separate check.
        var cboType = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList,
            Enabled = !licensed,
        };
        cboType.SetBounds(150, 180, 300, 24);
        // Set from the subscription, so you can't set it here on top of the subscription's.
        foreach (PracticeWords w in PracticeWords.All) cboType.Items.Add(w);
        // Selects the item equal to the current wording. If none is equal, nothing is selected,
        // and the closing code then changes no type because it needs a PracticeWords selection.
        cboType.SelectedItem = s.Words;
        var lblPracticeNote = new Label
        {
            Text = licensed || PracticeAccount.Locked(s) ? "Set by your ZensaVik subscription." : "Sets the wording, e.g. Patient or Client.",
            AutoSize = true,
            MaximumSize = new System.Drawing.Size(300, 0),
            Location = new System.Drawing.Point(150, 208),
            ForeColor = Look.Slate,
        };
        // It's machine-wide: IT's policy or pushed subscription keeps it from being changed here.
        if (PracticeAccount.Locked(s)) cboType.Enabled = false;

        // Practice details a successful sign-in pushed down. What's shown is read-only: only the practice
        // itself edits them, on its account page.
        Label lblPractice = new()
        {
            Text = string.Join(", ", new[] { s.PracticeName, s.PracticePhone, s.PracticeEmail }
                .Where(v => v.Trim().Length > 0)),
            Location = new System.Drawing.Point(150, 232), Size = new System.Drawing.Size(356, 20),
            AutoEllipsis = true, UseMnemonic = false, Visible = PracticeAccount.Locked(s),
        };
        LinkLabel lblMyAccount = new()
        {
            Text = "Change these at my.practiceportal.example",
            Location = new System.Drawing.Point(150, 254), AutoSize = true, Visible = PracticeAccount.Locked(s),
        };
        // Restricts the clickable part to the host name, found by its position in the text, so the
        // lead-in words aren't part of the link.
        lblMyAccount.LinkArea = new LinkArea(lblMyAccount.Text.IndexOf("my.practiceportal"), "my.practiceportal.example".Length);
        lblMyAccount.LinkClicked += (_, _) =>
        {
            // Any failure to open the page is swallowed, so a failed click just does nothing.
            try { Shell.OpenUrl("https://my.practiceportal.example/practice"); } catch { }
        };

        // At y 240 this sits inside the band that moves down when practice details are shown.
        var chkPrint = new CheckBox
        {
            Text = "Watch a print folder",
            AutoSize = true,
            Location = new System.Drawing.Point(14, 240),
            Checked = s.PrintFolderOn,
            Font = bold,
        };
        // Read-only, so the path only changes through the folder browser. The close handler still
        // trims it and creates the folder.
        var txtFolder = new TextBox { Text = printFolder, ReadOnly = true };
        txtFolder.SetBounds(32, 268, 380, 24);
        var btnChange = new PillButton
        {
            Text = "Change...",
            AutoSize = true,
            Location = new System.Drawing.Point(420, 266),
        };
        var lblPrint = new Label
        {
            Text = "Print to Microsoft Print to PDF and save here. ZensaVik opens with the file.",
            Location = new System.Drawing.Point(32, 298),
            Size = new System.Drawing.Size(470, 40),
            ForeColor = Look.Slate,
        };

        // Keeps the folder box, Change button and hint enabled only while watching is on. It's run
        // once straight after wiring to match the starting state.
        void UpdateFolderControls()
        {
            btnChange.Enabled = lblPrint.Enabled = chkPrint.Checked;
            txtFolder.Enabled = chkPrint.Checked;
        }

        chkPrint.CheckedChanged += (_, _) => UpdateFolderControls();
        UpdateFolderControls();
        btnChange.Click += (_, _) =>
        {
            using FolderBrowserDialog dialog = new()
            {
                SelectedPath = txtFolder.Text,
                Description = "Folder ZensaVik watches for printed PDFs",
            };
            // Cancelling the browser leaves the path as it was.
            if (dialog.ShowDialog(this) == DialogResult.OK) txtFolder.Text = dialog.SelectedPath;
        };

        // People this account has sent to. A suggestion beside each field is only as good as this past, and this
        // is what you use to clear it.
        Label lblSavedTitle = new Label
        {
            Text = "Saved recipients", AutoSize = true, Location = new System.Drawing.Point(14, 348), Font = bold,
        };
        PillButton btnForgetSaved = new PillButton
        {
            Text = "Forget saved recipients", AutoSize = true, Location = new System.Drawing.Point(150, 343),
        };
        Label lblSavedNote = new Label
        {
            Text = "Names, companies, emails and mobiles you've sent to, suggested as you type. Only on this PC, for you.",
            Location = new System.Drawing.Point(32, 376), Size = new System.Drawing.Size(470, 36),
            ForeColor = Look.Slate,
        };
        btnForgetSaved.Click += (_, _) =>
        {
            if (MessageBox.Show(this,
                    "Forget every saved recipient on this PC for your Windows sign-in? This can't be undone. Past sends and your records aren't affected.",
                    Text, MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return;
            try
            {
                // Uses the store the caller passed, or builds one from the Windows paths and
                // secrets when none was given. Forget returns how many entries were removed, and
                // only that count is logged.
                int gone = (savedRecipients ?? SavedRecipientStore.For(WindowsPlatform.Paths, WindowsPlatform.Secrets)).Forget();
                Diag.Info($"Saved recipients forgotten ({gone}).");
                // Rewrites the note in place so the dialog shows the result without closing.
                lblSavedNote.Text = "Done: no saved recipients.";
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Only I/O and access failures are caught here.
                MessageBox.Show(this, "Couldn't forget the saved recipients: " + ex.Message, Text);
            }
        };

        // Updates. A plain toggle between keeping up and turning it off.
        var updateState = WindowsUpdates.Store.Load();
        // The policy is worked out from the stored auto-install flag. When it's Managed, the
        // toggle is locked and its state is never written back.
        var policy = WindowsUpdates.Policy(updateState.AutoInstall);
        // Captured for the close handler, so the toggle's enable rule and its save rule use the
        // same install state.
        bool installedForUpdates = installed;
        Label lblUpdates = new Label
        {
            Text = "Updates", AutoSize = true, Location = new System.Drawing.Point(14, 424), Font = bold,
        };
        // The installed version, and how to ask for an update now.
        Label lblVersion = new Label
        {
            Text = "Version " + AppStart.RunningVersion.ToString(3), AutoSize = true,
            Location = new System.Drawing.Point(150, 424),
        };
        PillButton btnCheckNow = new PillButton
        {
            Text = "Check for updates", AutoSize = true, Location = new System.Drawing.Point(330, 419),
        };
        btnCheckNow.Click += (_, _) =>
        {
            // Closing with OK here runs the normal save path before the caller sees the flag.
            CheckUpdatesRequested = true;
            DialogResult = DialogResult.OK;
        };
        // OffLine shows the IT wording for a managed policy or a machine-wide copy, and the
        // install hint otherwise. Checked follows the policy mode, not the raw stored flag.
        var chkAuto = new ToggleCard
        {
            Text = "Install updates automatically",
            Line = "Downloads in the background. You choose when to restart.",
            OffLine = policy.Managed || WindowsInstall.RunningMachineInstalled ? "Managed by your IT." : "Install ZensaVik first.",
            Glyph = "\uE895",
            Bounds = new System.Drawing.Rectangle(14, 444, 492, 50),
            Checked = policy.Mode == AutoUpdateMode.On,
            Enabled = installedForUpdates && !policy.Managed,
        };
        var lblUpdate = new Label { Visible = false };
        Controls.AddRange(new Control[] { lblUpdates, lblVersion, btnCheckNow, chkAuto, lblUpdate });

        // Opens the page that sets how link emails go out.
        var btnEmailAccount = new PillButton { Text = "How link emails go out...", AutoSize = true, Location = new System.Drawing.Point(14, 504) };
        btnEmailAccount.Click += (_, _) =>
        {
            // Opens on the same AppSettings instance this dialog edits.
            using var f = new EmailAccountForm(s, false);
            f.ShowDialog(this);
        };
        Controls.Add(btnEmailAccount);

        // Save closes with OK, but FormClosing can still cancel the close if the print folder
        // can't be created.
        var btnSave = new PillButton { Text = "Save", DialogResult = DialogResult.OK, Size = new System.Drawing.Size(90, 32), Location = new System.Drawing.Point(316, 504), Primary = true };
        var btnCancel = new PillButton { Text = "Cancel", DialogResult = DialogResult.Cancel, Size = new System.Drawing.Size(90, 32), Location = new System.Drawing.Point(414, 504) };

        Controls.AddRange(new Control[]
        {
            chkStartup, lblInstallStartupNote, btnInstallStartup, chkNotify, lblNotifyNote, chkOriginals, lblAskRemoveNote,
            lblType, cboType, lblPracticeNote, chkPrint, txtFolder, btnChange, lblPrint,
            lblSavedTitle, btnForgetSaved, lblSavedNote, btnSave, btnCancel,
        });

        // When the practice's details are shown, everything below them moves down to make room, and the form
        // grows to match.
        if (PracticeAccount.Locked(s))
        {
            const int gap = 48;
            // Every control at or below y 236 moves down 48. For example, the print toggle goes
            // from 240 to 288 and Save from 504 to 552, while the type note at 208 stays put.
            foreach (Control c in Controls) if (c.Top >= 236) c.Top += gap;
            // The height grows by the same gap, for example 548 to 596.
            ClientSize = new System.Drawing.Size(ClientSize.Width, ClientSize.Height + gap);
            // Added after the shift, so at 232 and 254 they fill the space the shift opened.
            Controls.AddRange(new Control[] { lblPractice, lblMyAccount });
        }

        AcceptButton = btnSave;
        CancelButton = btnCancel;
        // Runs after every position is final, including the shift.
        Ui.Enlarge(this);

        FormClosing += (_, e) =>
        {
            // If we're off to install, nothing saves here; ZensaVik itself closes and comes back to take it up.
            if (DialogResult != DialogResult.OK || InstallRequested) return;

            // Trimmed once and used both to create the folder and to store it.
            string folder = txtFolder.Text.Trim();
            if (chkPrint.Checked)
            {
                try
                {
                    // Only created while watching is on; an existing folder is left as it is. A
                    // bad path cancels the close so another folder can be picked.
                    Directory.CreateDirectory(folder);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
                {
                    MessageBox.Show(this, "ZensaVik can't use that folder: " + ex.Message, Text);
                    e.Cancel = true;
                    return;
                }
            }
            try
            {
                // Only written where startup can be changed. A failure is reported, but the
                // remaining settings still save.
                if (canStart) startup.StartsWithWindows = chkStartup.Checked;
            }
            catch (Exception ex)
            {
                Diag.Warn("Changing start with Windows failed", ex);
                MessageBox.Show(this, "Couldn't change start with Windows: " + ex.Message, Text);
            }
            // A path equal to the default, ignoring case, is stored as an empty string. For
            // example, going back to the default after a custom folder saves "" and counts as a
            // change.
            string saved = string.Equals(folder, WindowsInstall.Folders.DefaultPrintFolder, StringComparison.OrdinalIgnoreCase) ? "" : folder;
            // Compared before the two fields are overwritten below, so it measures against the old
            // values.
            PrintFolderChanged = chkPrint.Checked != s.PrintFolderOn || saved != s.PrintFolder;
            s.PrintFolderOn = chkPrint.Checked;
            s.PrintFolder = saved;
            s.Notifications = chkNotify.Checked;
            // The answer is a decision, not a value being adjusted, so it's worth knowing when someone says
            // their settings reset.
            if (s.AskRemoveOriginals != chkOriginals.Checked)
                Diag.Info($"Ask about deleting the original files: {(chkOriginals.Checked ? "on" : "off")}.");
            s.AskRemoveOriginals = chkOriginals.Checked;
            // Only where it's installed and IT doesn't manage updates.
            if (!policy.Managed && installedForUpdates && chkAuto.Checked != updateState.AutoInstall)
            {
                // Writes the update store only when the toggle was live and its value actually
                // differs from the stored one.
                WindowsUpdates.Store.Update(u => u.AutoInstall = chkAuto.Checked);
                Diag.Info($"Install updates automatically: {(chkAuto.Checked ? "on" : "off")}.");
            }
            try
            {
                // A failed save is reported, but the dialog still closes with OK.
                s.Save();
            }
            catch (Exception ex)
            {
                Diag.Error("Saving settings failed", ex);
                MessageBox.Show(this, "Couldn't save settings: " + ex.Message, Text);
            }
            // With a subscription the type of business comes from it. It's saved on its own, and put back
            // if that fails.
            if (!licensed)
            {
                // Only a selection that differs from the current type is saved, and never under a
                // subscription.
                if (cboType.SelectedItem is PracticeWords chosenType && chosenType.Type != s.PracticeType)
                {
                    // Kept so the in-memory settings can be put back if the separate save fails.
                    PracticeType previous = s.PracticeType;
                    s.PracticeType = chosenType.Type;
                    // TypeChanged is set only after SavePractice returns without throwing.
                    try { s.SavePractice(); TypeChanged = true; }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                    {
                        // Restores the old type so the settings object doesn't hold a type that
                        // never reached storage.
                        s.PracticeType = previous;
                        MessageBox.Show(this, "Couldn't change the type of business: " + ex.Message, Text);
                    }
                }
            }
        };
    }
}
