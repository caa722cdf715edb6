/*
 * Builds the dialog where the current Windows user picks how link emails are sent, hosting a
 * SendWayPicker over the given settings. On first run it suggests a way from what it detects on
 * this PC. Otherwise it opens with no suggestion. A problem line under the picker is refreshed
 * whenever the picker reports a change. The picker's choice is committed only when the form
 * closes.
 */
namespace PDFCompressor;

using ZensaVik.Core;
using ZensaVik.Platform.Windows;

/// <summary>How to send the secure link email: your Microsoft 365 account, your own Google account, or your email app.
/// Each Windows user picks their own; firstRun opens with a suggested way already picked.</summary>
internal sealed class EmailAccountForm : Form
{
    public EmailAccountForm(AppSettings s, bool firstRun = false)
    {
        Load += (sender, e) => Modern.Heading(this, "\uE715", null);
        Text = firstRun ? "How link emails go out" : "Email account";
        Font = new Font("Segoe UI", 9.5F); AutoScaleMode = AutoScaleMode.Font; FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = MinimizeBox = false; StartPosition = FormStartPosition.CenterParent;
        BackColor = Color.White; ClientSize = new Size(660, 630);

        Controls.Add(new Label { Text = "How should ZensaVik send link emails? Each Windows user chooses their own.", Location = new Point(20, 16), Size = new Size(620, 22), ForeColor = Look.Slate });

        // The suggestion is worked out from the detected email app, whether Microsoft and Google
        // mail are ready, the practice email and whether server email is still on. When firstRun
        // is false, pick stays null.
        var pick = firstRun ? SendWays.Preselect(new SendWays.Environment(EmailApp.Detect(), WindowsMailAccounts.MicrosoftReady(s), WindowsMailAccounts.GoogleReady(s), s.PracticeEmail, !s.ServerEmailOff), s) : null;
        var picker = new SendWayPicker(s, pick, true) { Location = new Point(20, 46) };
        // Committing on FormClosed keeps the choice however the dialog is shut, including by
        // Escape or the window's close box.
        FormClosed += (sender, e) => picker.Commit();

        var lblProblem = new Label { Location = new Point(20, 540), Size = new Size(480, 40), ForeColor = Ui.Bad };
        var lnkPermissions = new LinkLabel { Text = "What does ZensaVik ask Microsoft 365 for?", Location = new Point(20, 596), AutoSize = true };
        lnkPermissions.LinkClicked += (sender, e) => MessageBox.Show(this, "ZensaVik asks Microsoft only for permission to send email (Mail.Send), to read your email address, and to keep you signed in. It can't read, search or change your email, contacts or calendar.\n\nZensaVik uses it to send the secure link email from your own address, with a copy in your Sent folder. The email holds the link, never the files: they're encrypted on this PC and uploaded separately.\n\nIt only works on the signed-in person's own mailbox, and emails go straight from this PC to Microsoft, never through Northwind Relay Services.\n\nYour IT administrator can review this in Microsoft Entra, limit ZensaVik to chosen staff, or switch it off. The permissions are listed at www.product-site.example/security/, and support@product-site.example can send IT the full details.\n\nRather not connect an account? Send the link email through Outlook or your email app instead.", "Microsoft 365 permissions", MessageBoxButtons.OK, MessageBoxIcon.Information);
        var ok = new PillButton { Text = "Close", DialogResult = DialogResult.OK, Size = new Size(120, 30), Location = new Point(520, 590) };
        Controls.AddRange(new Control[] { picker, lblProblem, lnkPermissions, ok });
        // Enter and Escape both press Close, so the dialog returns OK either way.
        AcceptButton = CancelButton = ok;

        picker.Changed += () => lblProblem.Text = picker.Problem() ?? "";   // the problem line follows the chosen email app too, not just once on open
        // Set once now because Changed fires only on later changes.
        lblProblem.Text = picker.Problem() ?? "";

        // Enlarge runs in the constructor, so this fit at Load runs after it.
        Load += (sender, e) => GuideForm.FitToScreen(this);
        Ui.Enlarge(this);
    }
}
