/*
 * Gives the recipient of a link a one-time code by phone, after the sender has called them back
 * and confirmed who they are. Both ticks (and a number that reads as one, or none) unlock Issue;
 * an email the caller gives can be checked against the address the link went to first. The code
 * shows large with its countdown, and the call is kept in this PC's record of the send. Refusals
 * come back in GiveCode's words. All the wording and rules are GiveCode's, in Core.
 */
using ZensaVik.Contracts;
using ZensaVik.Core;

namespace PDFCompressor;

/// <summary>"Give them a code": the checks first, then the code to read out.</summary>
internal sealed class GiveCodeForm : Form
{
    private readonly CloudClient cloud;
    private readonly Guid transferId;
    private readonly string? staffName;
    /// <summary>Null for a link sent from another PC: there is no record here to add the call to.</summary>
    private readonly SentLinkStore? store;
    private readonly DateTime createdAt;
    private readonly CheckBox chkCalled = new() { Text = GiveCode.CalledBackTick, AutoSize = true };
    private readonly CheckBox chkRecords = new() { Text = GiveCode.RecordsTick, AutoSize = true };
    private readonly TextBox txtNumber = new(), txtEmail = new();
    private readonly Label lblEmailResult = new() { AutoSize = false, UseMnemonic = false };
    private readonly Label lblCode = new() { AutoSize = false, Font = new Font("Consolas", 24f, FontStyle.Bold), ForeColor = Look.Navy, Visible = false };
    private readonly Label lblCountdown = new() { AutoSize = false, ForeColor = Look.Slate, Visible = false };
    private readonly Label lblStatus = new() { AutoSize = false, ForeColor = Look.WarnInk, UseMnemonic = false };
    private readonly PillButton btnIssue = new(GiveCode.Issue, true, "\uE717");
    private readonly PillButton btnClose = new(GiveCode.Cancel, false, "") { DialogResult = DialogResult.Cancel };
    private readonly System.Windows.Forms.Timer tick = new() { Interval = 1000 };
    /// <summary>Null until an email check answers match or no_match.</summary>
    private bool? emailMatched;
    private DateTime expiresAt;

    /// <param name="label">What the link is, for the heading ("reference SR-7KQ4-M2"), or null.</param>
    /// <param name="emailCheck">Offer to check an email the caller gives against the link's address.</param>
    /// <param name="callBack">A number on file for them, put in as the number to call back.</param>
    public GiveCodeForm(CloudClient cloud, Guid transferId, string? label, string? staffName, SentLinkStore? store,
        DateTime createdAt, bool emailCheck, string? callBack = null)
    {
        this.cloud = cloud; this.transferId = transferId; this.staffName = staffName;
        this.store = store; this.createdAt = createdAt;
        Load += (_, _) => Modern.Apply(this);
        Text = GiveCode.Button;
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
        Font = new Font("Segoe UI", 9.5f);
        AutoScaleMode = AutoScaleMode.Dpi;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        ShowInTaskbar = false;
        BackColor = Color.White;

        var heading = new WindowHeading(GiveCode.Button, label is null ? "Only after you've called them back." : "For " + label + ".", "\uE717")
            { Bounds = new Rectangle(18, 14, 484, 56) };
        var steps = new Label { Text = GiveCode.Steps, Bounds = new Rectangle(18, 76, 484, 72), ForeColor = Look.Ink, UseMnemonic = false };
        chkCalled.Location = new Point(18, 152);
        chkRecords.Location = new Point(18, 178);
        var prompt = new Label { Text = GiveCode.RecordsPrompt(""), Bounds = new Rectangle(36, 200, 466, 36), ForeColor = Look.Slate, UseMnemonic = false };
        var lblNumber = new Label { Text = GiveCode.NumberLabel, AutoSize = true, Location = new Point(18, 242), Font = Look.Field, ForeColor = Look.Navy };
        txtNumber.SetBounds(18, 264, 220, 28);
        txtNumber.Text = callBack ?? "";
        txtNumber.AccessibleName = GiveCode.NumberLabel;
        Controls.AddRange(new Control[] { heading, steps, chkCalled, chkRecords, prompt, lblNumber, txtNumber });

        int y = 302;
        if (emailCheck)
        {
            var lblEmail = new Label { Text = GiveCode.EmailLabel, AutoSize = true, Location = new Point(18, y), Font = Look.Field, ForeColor = Look.Navy };
            txtEmail.SetBounds(18, y + 22, 300, 28);
            txtEmail.AccessibleName = GiveCode.EmailLabel;
            var btnCheck = new PillButton(GiveCode.EmailCheck, false, "") { Location = new Point(326, y + 21) };
            btnCheck.FitWidth(80);
            lblEmailResult.SetBounds(18, y + 54, 484, 36);
            Controls.AddRange(new Control[] { lblEmail, txtEmail, btnCheck, lblEmailResult });
            // A changed address is no longer the one that was checked.
            txtEmail.TextChanged += (_, _) => { emailMatched = null; lblEmailResult.Text = ""; };
            btnCheck.Click += async (_, _) => await CheckEmailAsync(btnCheck);
            y += 92;
        }

        // 46 high: Mono draws no line taller than the label, and its mono font is 44 high at 24 points.
        lblCode.SetBounds(18, y, 300, 46);
        lblCountdown.SetBounds(18, y + 46, 484, 22);
        lblStatus.SetBounds(18, y, 484, 44);
        btnIssue.Location = new Point(18, y + 76);
        btnIssue.FitWidth(120);
        btnClose.Location = new Point(btnIssue.Right + 8, y + 76);
        btnClose.FitWidth(90);
        Controls.AddRange(new Control[] { lblCode, lblCountdown, lblStatus, btnIssue, btnClose });
        ClientSize = new Size(520, btnIssue.Bottom + 18);
        AcceptButton = btnIssue;
        CancelButton = btnClose;

        btnIssue.Click += async (_, _) => await IssueAsync();
        tick.Tick += (_, _) => lblCountdown.Text = GiveCode.ReadOut + " " + GiveCode.Countdown(expiresAt, DateTime.UtcNow);
        FormClosed += (_, _) => tick.Dispose();
        Load += (_, _) => GuideForm.FitToScreen(this);
    }

    private async Task CheckEmailAsync(Button check)
    {
        if (txtEmail.Text.Trim().Length == 0) return;
        check.Enabled = false;
        try
        {
            var answer = await Task.Run(() => cloud.CheckEmailAsync(transferId, txtEmail.Text, CancellationToken.None));
            emailMatched = answer.Result switch { "match" => true, "no_match" => false, _ => null };
            lblEmailResult.Text = GiveCode.EmailResult(answer.Result);
            lblEmailResult.ForeColor = emailMatched == true ? Look.Good : Look.WarnInk;
        }
        catch (CloudException ex) { lblEmailResult.Text = GiveCode.Refused(ex); lblEmailResult.ForeColor = Look.WarnInk; }
        catch (HttpRequestException ex) { lblEmailResult.Text = "Couldn't reach ZensaVik (" + ex.Message + ")."; lblEmailResult.ForeColor = Look.WarnInk; }
        finally { check.Enabled = true; }
    }

    private async Task IssueAsync()
    {
        if (!GiveCode.CanIssue(chkCalled.Checked, chkRecords.Checked, txtNumber.Text))
        {
            lblStatus.Text = chkCalled.Checked && chkRecords.Checked ? GiveCode.NumberProblem
                : "Call them back and confirm who they are first, then tick both.";
            return;
        }
        btnIssue.Enabled = false;
        lblStatus.Text = "";
        try
        {
            var code = await Task.Run(() => cloud.IssuePhoneCodeAsync(transferId, staffName, emailMatched, CancellationToken.None));
            expiresAt = code.ExpiresAt;
            lblCode.Text = GiveCode.Show(code.Code);
            lblCode.Visible = lblCountdown.Visible = true;
            lblStatus.Visible = btnIssue.Visible = false;
            btnClose.Text = "Close";
            btnClose.FitWidth(90);
            btnClose.Left = btnIssue.Left;
            AcceptButton = btnClose;
            tick.Start();
            lblCountdown.Text = GiveCode.ReadOut + " " + GiveCode.Countdown(expiresAt, DateTime.UtcNow);
            KeepCall();
        }
        catch (CloudException ex) { lblStatus.Text = GiveCode.Refused(ex); btnIssue.Enabled = true; }
        catch (HttpRequestException ex) { lblStatus.Text = "Couldn't reach ZensaVik (" + ex.Message + "). Try again."; btnIssue.Enabled = true; }
    }

    /// <summary>The call goes on this PC's record of the send, for its evidence receipt.</summary>
    private void KeepCall()
    {
        if (store is null) return;
        var line = GiveCode.RecordLine(DateTime.UtcNow, txtNumber.Text, chkRecords.Checked, emailMatched);
        try
        {
            if (!store.AddCodeGiven(transferId, createdAt, line))
                Diag.Info("Give them a code: this PC has no record of link " + transferId + " to add the call to.");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException)
        {
            Diag.Warn("Couldn't keep the code call in this PC's record of the send", ex);
        }
    }
}
