/*
 * Runs the per-PC activation dialog over a shared AppSettings and CloudClient. A key typed by the
 * user goes to ActivateKeyAsync with the machine name, and ShowStatus then rebuilds the controls
 * and status text from the client's current licence state. Check now refreshes the licence and
 * Remove activation releases it, and both also end in ShowStatus. Client errors arrive as
 * CloudException and appear in red in the status label through Problem; only the remove
 * confirmation and its partial-failure notice use message boxes.
 */
using ZensaVik.Core;

namespace PDFCompressor;

/// <summary>Activates this PC against the practice's licence, shows its state, and checks or removes the activation.</summary>
internal sealed class ActivationForm : Form
{
    private readonly AppSettings settings;
    private readonly CloudClient cloud;
    private readonly Label lblStatus = new();
    private readonly Label lblKey = new();
    private readonly TextBox txtKey = new();
    private readonly Button btnActivate = new PillButton();
    private readonly Button btnRemove = new PillButton();
    private readonly Button btnCheck = new PillButton();
    private readonly LinkLabel lnkPortal = new();
    /// <summary>
    /// Target of the portal link; a failed activation whose CloudException carries a ManageUrl
    /// replaces it for later clicks.
    /// </summary>
    private string manageUrl = "https://portal.example";

    public ActivationForm(AppSettings s, CloudClient c)
    {
        Load += delegate { Modern.Heading(this, "\uE8D7", null); };
        settings = s;
        cloud = c;
        Text = "Activate ZensaVik";
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
        Font = new Font("Segoe UI", 9.5f);
        AutoScaleMode = AutoScaleMode.Dpi;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(540, 300);

        Controls.Add(new Label { Text = "Activate this PC", Location = new Point(16, 14), AutoSize = true, Font = new Font("Segoe UI", 12f, FontStyle.Bold), ForeColor = Color.FromArgb(8, 27, 54) });
        Controls.Add(new Label { Text = "Enter your practice's activation key. Owners and Admins find it in the portal.", Location = new Point(16, 46), Size = new Size(508, 40) });

        lnkPortal.Text = "portal.example";
        lnkPortal.Location = new Point(16, 88);
        lnkPortal.AutoSize = true;
        // A failure to open the link is swallowed, so a click never raises an error from this
        // dialog.
        lnkPortal.LinkClicked += (_, _) => { try { ZensaVik.Platform.Windows.Shell.OpenUrl(manageUrl); } catch { } };
        Controls.Add(lnkPortal);

        lblKey.Text = "Activation key";
        lblKey.Location = new Point(16, 127);
        lblKey.AutoSize = true;

        txtKey.SetBounds(120, 124, 280, 24);
        // Typing is forced to upper case, so the key string sent is the same whatever case the
        // user types.
        txtKey.CharacterCasing = CharacterCasing.Upper;
        btnActivate.Text = "Activate";
        btnActivate.SetBounds(410, 121, 114, 30);
        btnActivate.Font = new Font(Font, FontStyle.Bold);
        Controls.AddRange([lblKey, txtKey, btnActivate]);

        lblStatus.SetBounds(16, 162, 508, 90);
        Controls.Add(lblStatus);

        btnRemove.Text = "Remove activation";
        btnRemove.SetBounds(16, 256, 150, 30);
        btnCheck.Text = "Check now";
        btnCheck.SetBounds(174, 256, 110, 30);
        var btnClose = new PillButton { Text = "Close", DialogResult = DialogResult.Cancel, Size = new Size(90, 30), Location = new Point(434, 256) };
        Controls.AddRange([btnRemove, btnCheck, btnClose]);
        CancelButton = btnClose;
        AcceptButton = btnActivate;

        btnActivate.Click += async (_, _) => await ActivateKeyAsync();
        btnCheck.Click += async (_, _) =>
        {
            // Disabled while the refresh runs so repeated clicks can't overlap; on CloudException
            // the status is redrawn first and its text then replaced by the error.
            btnCheck.Enabled = false;
            try { await cloud.RefreshAsync(CancellationToken.None); ShowStatus(); }
            catch (CloudException ex) { ShowStatus(); Problem("Couldn't check: " + ex.Message); }
            finally { btnCheck.Enabled = true; }
        };
        btnRemove.Click += async (_, _) =>
        {
            // When Retired is true the plan place is already free and the warning is about files
            // that can no longer be collected; otherwise removing is what frees the place.
            var awaitingCollection = cloud.Retired
                ? "Remove ZensaVik's activation from this PC? Its place on the plan is already free, but files waiting here can't be collected unless it's activated again. Collect them first (Menu > Received)."
                : "Remove ZensaVik's activation from this PC? This frees its place on the plan. Collect any files waiting for you first (Menu > Received). You can activate it again later.";
            if (MessageBox.Show(this, awaitingCollection, Text, MessageBoxButtons.YesNo) != DialogResult.Yes) return;
            btnRemove.Enabled = false;
            // False means the service couldn't be reached, but the activation is still gone from
            // this PC, so the status is redrawn before the extra notice.
            bool released = await cloud.RemoveAsync(CancellationToken.None);
            ShowStatus();
            if (!released)
                MessageBox.Show(this,
                    "Removed from this PC, but ZensaVik couldn't reach its service to free the place on the plan. An Owner or Admin can free it in the portal, under PCs.",
                    Text);
            btnRemove.Enabled = true;
        };

        Load += delegate { GuideForm.FitToScreen(this); };
        Ui.Enlarge(this);
        // Drawn before the form is shown, so the first paint already has the right controls.
        ShowStatus();
    }

    private void ShowStatus()
    {
        var l = cloud.Licence;
        bool activated = l is not null;
        // The key row follows whether a licence is loaded, while Check and Remove follow
        // settings.IsActivated; a PC flagged as activated with no loaded licence shows both, so it
        // can be checked, removed or given a key.
        lblKey.Visible = txtKey.Visible = btnActivate.Visible = !activated;
        btnCheck.Visible = btnRemove.Visible = settings.IsActivated;
        AcceptButton = activated ? null : btnActivate;

        if (activated)
        {
            // Active and trial show green; grace, read_only, closed and any unknown state show
            // amber.
            lblStatus.ForeColor = l.State is "active" or "trial" ? Color.FromArgb(20, 120, 60) : Color.FromArgb(150, 90, 0);
            // When StateText is empty (active or an unknown state) no extra line is added.
            lblStatus.Text = "Activated for " + l.OrganisationName + ", for everyone on this PC." +
                (StateText(l) is { Length: > 0 } t ? "\r\n" + t : "") +
                "\r\nChecked " + l.IssuedAt.ToLocalTime().ToString("d MMM yyyy, h:mm tt") +
                "; works offline until " + l.Expires.ToLocalTime().ToString("d MMM yyyy") + ".";
            return;
        }

        // Order matters: a loaded licence wins, then a retired activation, then the stored
        // activation flag, and only then the plain not-activated text.
        if (cloud.Retired)
        {
            // No licence, but maybe still files to collect.
            Problem(AppAccess.Retired(cloud.CollectUntil, "enter the practice's key above").Notice);
            return;
        }

        if (settings.IsActivated)
        {
            Problem("This PC's activation needs checking: " + cloud.LicenceProblem + ". Click Check now, or remove it and activate again.");
            return;
        }

        lblStatus.ForeColor = Color.FromArgb(90, 106, 130);
        // An empty LicenceProblem gives the plain line; otherwise the reason is wrapped as "Not
        // activated: <reason>."
        lblStatus.Text = cloud.LicenceProblem.Length > 0 ? "Not activated: " + cloud.LicenceProblem + "." : "Not activated on this PC.";
    }

    /// <summary>
    /// Gives one explanatory line per licence state; grace adds the day and month of GraceUntil, in
    /// local time, when it is set.
    /// </summary>
    private static string StateText(Licence l) => l.State switch
    {
        "trial" => "Free trial.",
        "grace" => "A payment has failed. An Owner can update the card in the portal" +
            (l.GraceUntil is { } g ? " before " + g.ToLocalTime().ToString("d MMMM") : "") + ".",
        "read_only" => "The subscription has ended. An Owner can renew it in the portal.",
        "closed" => "The account is closed.",
        _ => ""
    };

    private void Problem(string text)
    {
        lblStatus.ForeColor = Color.FromArgb(170, 40, 40);
        lblStatus.Text = text;
    }

    private async Task ActivateKeyAsync()
    {
        string key = txtKey.Text.Trim();
        // Fewer than eight characters after trimming counts as no key; nothing is sent.
        if (key.Length < 8)
        {
            MessageBox.Show(this, "Enter your practice's activation key. It starts with SR-.", Text);
            return;
        }

        btnActivate.Enabled = false;
        lblStatus.ForeColor = SystemColors.ControlText;
        lblStatus.Text = "Checking the key...";
        UseWaitCursor = true;
        try
        {
            // The call runs on a thread-pool thread, so synchronous work before its first await
            // can't freeze the dialog; the await resumes on the UI thread for the updates below.
            await Task.Run(() => cloud.ActivateAsync(key, Environment.MachineName, CancellationToken.None));
            txtKey.Clear();
            ShowStatus();
            // Appends a notice built from the settings' terms when the practice sync that came
            // with activation reports Replaced.
            if (cloud.LastPracticeSync.Replaced)
                lblStatus.Text += "\r\n" + PracticeAccount.ReplacedNotice(settings.Words.Terms);
        }
        catch (CloudException ex)
        {
            Problem("Couldn't activate: " + ex.Message);
            // The link is retargeted only when the error carries a ManageUrl; its caption follows
            // the code: trial_used points to choosing a plan, device_limit to the PCs page.
            if (ex.ManageUrl is not null)
            {
                manageUrl = ex.ManageUrl;
                lnkPortal.Text = ex.Code == "trial_used" ? "Choose a plan in the portal"
                    : ex.Code == "device_limit" ? "Open the PCs page in the portal" : "Open the portal";
            }
        }
        catch (System.Security.Cryptography.CryptographicException ex)
        {
            // Caught separately because it isn't a CloudException and needs its own guidance.
            Problem("Couldn't activate: Windows couldn't create this PC's ZensaVik key (" + ex.Message + "). Try again; if it keeps failing, ask your IT support.");
        }
        finally
        {
            // Runs on success and failure alike, so the button and cursor are always restored.
            btnActivate.Enabled = true;
            UseWaitCursor = false;
        }
    }
}
