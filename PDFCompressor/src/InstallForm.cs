/*
 * Builds the per-user install or update dialog. The update flag picks the title, the wording, the
 * height and whether the two checkboxes appear at all. The main button disables both buttons and
 * runs the given PerUserInstaller on a worker thread with the running exe and version. On success
 * it logs, clears WindowsInstall.Declined and closes with OK. On failure it logs, shows the
 * problem text in red and re-enables the buttons so the person can retry. "Just run it" closes
 * with Cancel.
 */
using ZensaVik.Core;

namespace PDFCompressor;

/// Install ZensaVik for this user, with the two choices that matter and a
/// plainly marked way out.
internal sealed class InstallForm : Form
{
    private readonly CheckBox chkDesktop = new(), chkStartup = new();
    private readonly PillButton btnInstall = new(), btnRun = new();
    private readonly Label lblProblem = new();

    public InstallForm(PerUserInstaller installer, bool update)
    {
        Text = update ? "Update ZensaVik" : "Install ZensaVik";
        // If the icon can't be extracted, any exception is swallowed and the default icon stays,
        // so the dialog still opens.
        try { Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

        Font = new System.Drawing.Font("Segoe UI", 9.5f);
        AutoScaleMode = AutoScaleMode.Dpi;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        // This dialog is what sits in front of the person when they run the .exe,
        // so it has to be something they can find.
        ShowInTaskbar = true;
        BackColor = System.Drawing.Color.White;
        Load += (_, _) => Modern.Apply(this);
        // Update mode has no checkboxes, so the form is 56 pixels shorter (180 against 236). The
        // buttons below are placed from this height, so it must be set before them.
        ClientSize = new System.Drawing.Size(440, update ? 180 : 236);

        var title = new Label
        {
            Text = update ? "Update ZensaVik?" : "Install ZensaVik for you?",
            Location = new System.Drawing.Point(18, 16),
            AutoSize = true,
            Font = new System.Drawing.Font("Segoe UI", 13, System.Drawing.FontStyle.Bold),
            ForeColor = Look.Navy
        };
        var explain = new Label
        {
            Text = update
                ? $"Version {installer.InstalledVersion?.ToString(3) ?? "(unknown)"} is installed. This is version {AppStart.RunningVersion.ToString(3)}."
                : "It goes in your own Windows profile. No admin rights needed.",
            Location = new System.Drawing.Point(20, 50),
            Size = new System.Drawing.Size(400, 40),
            ForeColor = Look.Slate
        };
        Controls.AddRange(new Control[] { title, explain });

        // y is the next free row. It stays 92 in update mode. It becomes 92 + 62 = 154 once the
        // checkboxes at 92 and 120 are added, so the problem label always lands below whatever is
        // shown.
        int y = 92;
        if (!update)
        {
            chkDesktop.Text = "Desktop shortcut";
            chkDesktop.Checked = true;
            chkDesktop.AutoSize = true;
            chkDesktop.Location = new System.Drawing.Point(20, y);

            chkStartup.Text = "Start ZensaVik when I sign in to Windows (in the tray)";
            chkStartup.Checked = true;
            chkStartup.AutoSize = true;
            chkStartup.Location = new System.Drawing.Point(20, y + 28);
            Controls.AddRange(new Control[] { chkDesktop, chkStartup });
            y += 62;
        }

        lblProblem.SetBounds(20, y, 400, 36);
        lblProblem.ForeColor = System.Drawing.Color.FromArgb(170, 40, 40);

        btnInstall.Text = update ? "Update" : "Install";
        // Both buttons sit 46 pixels above the bottom edge: at 134 in update mode, 190 when
        // installing.
        btnInstall.SetBounds(212, ClientSize.Height - 46, 100, 32);
        btnInstall.Font = new System.Drawing.Font(Font, System.Drawing.FontStyle.Bold);
        btnInstall.FlatStyle = FlatStyle.Flat;
        btnInstall.FlatAppearance.BorderSize = 0;
        btnInstall.BackColor = Look.Accent;
        btnInstall.ForeColor = System.Drawing.Color.White;

        btnRun.Text = "Just run it";
        btnRun.SetBounds(320, ClientSize.Height - 46, 100, 32);
        btnRun.DialogResult = DialogResult.Cancel;

        Controls.AddRange(new Control[] { lblProblem, btnInstall, btnRun });
        AcceptButton = btnInstall;
        CancelButton = btnRun;

        btnInstall.Click += async (_, _) =>
        {
            // Both buttons are disabled so a second click or Cancel can't fire while the worker
            // runs. They come back only on failure, because success closes the form.
            btnInstall.Enabled = btnRun.Enabled = false;
            lblProblem.ForeColor = Look.Slate;
            lblProblem.Text = update ? "Updating..." : "Installing...";

            string exe = ZensaVik.Platform.Windows.WindowsInstall.RunningExe;
            Version version = AppStart.RunningVersion;
            // In update mode the checkboxes were never set up, so both read false. options is used
            // only by Install and by the install log line.
            var options = AppStart.ForThisPerson(new InstallOptions(chkDesktop.Checked, chkStartup.Checked));
            var result = await Task.Run(() => update
                ? installer.Update(exe, version)
                : installer.Install(exe, version, options));

            if (result.Ok)
            {
                Diag.Info(update ? $"Updated the installed copy to {version.ToString(3)}."
                                 : $"Installed for this user (desktop {options.DesktopShortcut}, start with Windows {options.StartWithWindows}).");
                ZensaVik.Platform.Windows.WindowsInstall.Declined = null;
                DialogResult = DialogResult.OK;
            }
            else
            {
                Diag.Warn((update ? "Update" : "Install") + " failed: " + result.Problem);
                lblProblem.ForeColor = System.Drawing.Color.FromArgb(170, 40, 40);
                // The installer's own problem text replaces the progress message as it stands,
                // back in the red shown before the attempt.
                lblProblem.Text = result.Problem;
                btnInstall.Enabled = btnRun.Enabled = true;
            }
        };

        // Called last, after every control has been added and positioned.
        Ui.Enlarge(this);
    }
}
