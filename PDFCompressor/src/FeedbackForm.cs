/*
 * Builds the feedback dialog, where the owner picks a bug report or a feature request, describes
 * it and chooses whether to include the recent diagnostic log. Both send buttons first pass Ready,
 * which needs at least ten characters of description. Both then use Subject and Report to build
 * the text and close the dialog once it has been handed over. The email path may save a copy of
 * the log with SaveLogCopy for the mail app to attach, and deletes that copy afterwards. The
 * website path copies everything to the clipboard and opens the contact page. ShowLog lets the
 * owner read the exact log text before it leaves the computer.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using ZensaVik.Core;
using ZensaVik.Platform.Windows;

namespace PDFCompressor;

// Bug reports and feature requests from inside the app, sent through the owner's own mail app or the website form.
// Owners rarely know which build they're on, so the report adds the app and Windows versions, the email app
// detected on their computer, the practice details and, if they tick the box, the recent diagnostic log, which
// the owner can read before it is sent.
sealed class FeedbackForm : Form
{
    /// <summary>
    /// Used as the recipient by the email button.
    /// </summary>
    public const string SupportEmail = "support@product.example";
    /// <summary>
    /// Opened by the website button after the report is on the clipboard.
    /// </summary>
    public const string ContactUrl   = "https://www.product.example/contact/";

    readonly RadioButton rbBug, rbFeature;
    readonly TextBox txtDetails;
    readonly Label lblError;
    readonly CheckBox chkLog;
    readonly LinkLabel lnkSeeLog;
    /// <summary>
    /// Built once in the constructor, so its timestamp is when the dialog opened, and the viewer,
    /// the attachment and the clipboard all carry the same text.
    /// </summary>
    readonly string logText;        // the recent diagnostic log, with a header saying when it was taken
    readonly AppSettings settings;
    readonly string appVersion;

    public FeedbackForm(AppSettings s, string appVersion, bool feature)
    {
        Load += (_, __) => Modern.Heading(this, "\uE715");
        settings = s;
        this.appVersion = appVersion;
        Text = feature ? "Request a feature" : "Report a bug";
        // If the icon can't be read, the failure is ignored and the form keeps its default icon.
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

        Font = new Font("Segoe UI", 9.5f); AutoScaleMode = AutoScaleMode.Dpi;
        FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent; ClientSize = new Size(560, 446);

        Controls.Add(new Label { Text = "Help us improve ZensaVik", Location = new Point(16, 12), AutoSize = true,
            Font = new Font("Segoe UI", 12f, FontStyle.Bold), ForeColor = Color.FromArgb(8, 27, 54) });

        // Both radio buttons go into the same container, so checking one unchecks the other; the
        // feature argument decides which starts checked.
        rbBug = new RadioButton { Text = "Report a bug", Location = new Point(18, 48), AutoSize = true, Checked = !feature };
        rbFeature = new RadioButton { Text = "Request a feature", Location = new Point(160, 48), AutoSize = true, Checked = feature };

        var lblPrompt = new Label { Location = new Point(16, 80), Size = new Size(528, 36) };
        txtDetails = new TextBox { Multiline = true, ScrollBars = ScrollBars.Vertical, AcceptsReturn = true };
        txtDetails.SetBounds(16, 118, 528, 150);

        // The privacy wording depends on the wording settings: practices with health guides are
        // told to leave out patient details.
        Controls.Add(new Label { ForeColor = Color.FromArgb(160, 60, 20), Location = new Point(16, 274), Size = new Size(528, 38),
            Text = $"{(s.Words.HealthGuides ? "Leave out patient names and health details." : $"Leave out {s.Words.Person} names and personal details.")} We add the app and Windows versions and your practice name." });

        // The recent log, headed with when it was taken; the checks below look at the log itself.
        string recent = Diag.Log?.Recent(30000) ?? "";
        // Tests for an empty log look at recent, not at logText, because the header means logText
        // is never empty.
        logText = $"ZensaVik diagnostic log for this Windows user, {DateTime.Now:yyyy-MM-dd HH:mm}\r\n\r\n{recent}";

        chkLog = new CheckBox { Text = $"Include the diagnostic log (no {s.Words.Person} details, file names, emails or phone numbers)",
            CheckAlign = ContentAlignment.TopLeft, TextAlign = ContentAlignment.TopLeft };
        chkLog.SetBounds(16, 314, 528, 38);
        // An empty log can't be included, so the box is disabled and its text says the log is
        // empty.
        chkLog.Enabled = recent.Length > 0;
        if (recent.Length == 0) chkLog.Text = "Include the diagnostic log (it's empty)";
        // Shown makes sure the viewer opens by itself only once, on the first tick. Unticking and
        // ticking again doesn't reopen it.
        bool shown = false;
        // Ticking the box opens the log for reading before anything is sent.
        chkLog.CheckedChanged += (_, __) => { if (chkLog.Checked && !shown) { shown = true; ShowLog(this, logText); } };

        lnkSeeLog = new LinkLabel { Text = "See what will be sent", Location = new Point(34, 352), AutoSize = true, Visible = recent.Length > 0 };
        // Opening the log from the link also counts as shown, so a later tick doesn't open it a
        // second time.
        lnkSeeLog.LinkClicked += (_, __) => { shown = true; ShowLog(this, logText); };

        lblError = new Label { ForeColor = Color.FromArgb(170, 40, 40) };
        lblError.SetBounds(16, 374, 528, 20);

        var btnEmail = new PillButton { Text = "Email us", AutoSize = true, MinimumSize = new Size(0, 32),
            Location = new Point(16, 400), Font = new Font(Font, FontStyle.Bold) };
        var btnForm  = new PillButton { Text = "Use the website form", AutoSize = true, MinimumSize = new Size(0, 32), Location = new Point(176, 400) };
        var btnCancel = new PillButton { Text = "Cancel", DialogResult = DialogResult.Cancel, Size = new Size(90, 32), Location = new Point(454, 400) };
        Controls.AddRange(new Control[] { rbBug, rbFeature, lblPrompt, txtDetails, chkLog, lnkSeeLog, lblError, btnEmail, btnForm, btnCancel });
        // Esc closes the dialog with a Cancel result.
        CancelButton = btnCancel;

        // A bug report asks what happened; a request asks what the owner would like, and how it would help.
        EventHandler mode = (_, __) =>
        {
            Text = rbFeature.Checked ? "Request a feature" : "Report a bug";
            lblPrompt.Text = rbFeature.Checked
                ? "What would you like ZensaVik to do? How would it help your practice?"
                : "What happened, and what did you expect? Include the step and any message shown.";
        };
        // Only rbBug is wired, which is enough because every switch changes rbBug's state. The
        // direct call sets the title and prompt for the starting choice.
        rbBug.CheckedChanged += mode; mode(null, null);
        // Typing clears any earlier error, such as the too-short message from Ready.
        txtDetails.TextChanged += (_, __) => lblError.Text = "";

        // Opens the owner's own mail app with the report (and the recent diagnostic log) attached as a file
        // where the app can do that, and copied to the clipboard where it can't. The fallback is the website
        // form below, for owners who work in a web mail.
        btnEmail.Click += async (_, __) =>
        {
            if (!Ready()) return;
            // Declared outside the try so the finally block can delete the saved log copy on every
            // path.
            string? support = null;
            try
            {
                bool withLog = chkLog.Checked;
                // The copy is saved before the button is disabled, so a warning from SaveLogCopy
                // appears while the dialog is still fully usable.
                if (withLog) support = SaveLogCopy(logText);
                // Disabled while the mail app opens, so a second click can't start another email.
                btnEmail.Enabled = false;
                // The report says the log is "attached" whenever the log is included. If the mail
                // app can't attach it, the log is then copied for pasting.
                var r = await NewEmail.OpenAsync(this, SupportEmail, Subject(), Report(withLog ? "attached" : null), support);
                btnEmail.Enabled = true;
                // The dialog stays open so the owner can try the website form instead; the finally
                // block still removes the copy.
                if (!r.Opened) { lblError.Text = "No email was opened. Try the website form, or copy your report into an email."; return; }

                bool attached = r.Attached;
                // The log was wanted but the mail app couldn't take the file, so it goes to the
                // clipboard to be pasted into the open email.
                if (withLog && !attached)
                {
                    Clipboard.SetText(logText);
                    MessageBox.Show(this, "Your email is open. The recent diagnostic log is copied: paste it (Ctrl+V) at the end of the email, then send it.", Text);
                }
                Diag.Info("Report a bug: email opened" + (withLog ? (attached ? " with the diagnostic log attached." : " with the diagnostic log copied to paste.") : " without the diagnostic log."));
                // Closes only after a successful hand-off; every failure leaves the dialog open
                // with a message.
                Close();
            }
            catch (Exception ex)
            {
                Diag.Error("Report a bug: opening the email failed", ex);
                lblError.Text = $"Couldn't open an email ({ex.Message}). Try the website form.";
            }
            finally
            {
                // Best-effort clean-up of the log copy.
                if (support != null) try { File.Delete(support); } catch { }
            }
        };

        // The website form: the report is copied for the owner to paste in.
        btnForm.Click += (_, __) =>
        {
            if (!Ready()) return;
            try
            {
                bool withLog = chkLog.Checked;
                // The clipboard gets the subject, a blank line and the report, which says the log
                // is "below". The log follows under a separator line when it is included.
                Clipboard.SetText($"{Subject()}\r\n\r\n{Report(withLog ? "below" : null)}" +
                    (withLog ? $"\r\n\r\n----- Recent diagnostic log -----\r\n{logText}" : ""));
                // The page is opened after the clipboard is filled, so the text is ready to paste
                // when the form loads.
                Shell.OpenUrl(ContactUrl);
                MessageBox.Show(this, $"Your report is copied{(withLog ? ", with the recent diagnostic log" : "")}. Paste it (Ctrl+V) into the Message box on the website form.", Text);
                Diag.Info("Report a bug: website form opened" + (withLog ? " with the diagnostic log." : " without the diagnostic log."));
                Close();
            }
            catch (Exception ex) { Diag.Error("Report a bug: opening the website failed", ex); lblError.Text = $"Couldn't open the website ({ex.Message})."; }
        };

        Load += (_, __) => GuideForm.FitToScreen(this);
        Ui.Enlarge(this);
        // Focus goes to the description once the dialog is visible, so the owner can start typing
        // at once.
        Shown += (_, __) => txtDetails.Focus();
    }

    // Saved in the owner's Support folder. If that can't be written, the owner is told why and the copy
    // goes to the temporary folder for this one send.
    string? SaveLogCopy(string text)
    {
        // Taken once so the file name uses one moment in time.
        DateTime now = DateTime.Now;
        string folder = UserFiles.Folders.Support;
        try
        {
            SavedFiles.Ensure(folder, new DiskFolders());
            string path = Path.Combine(folder, SavedFiles.SupportLogName(now));
            File.WriteAllText(path, text);
            return path;
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            Diag.Warn("Report a bug: couldn't save the log copy in Documents\\ZensaVik\\Support", ex);
            MessageBox.Show(this, SavedFiles.Problem(ex, folder, UserFiles.Folders.Documents) + "\n\nThe log will be attached from a temporary folder instead.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            // The temporary copy has a fixed name, so each send overwrites the previous one.
            string scratch = Path.Combine(Path.GetTempPath(), "ZensaVik diagnostic log.txt");
            File.WriteAllText(scratch, text);
            return scratch;
        }
    }

    bool Ready()
    {
        // Counts characters after trimming: "  crash  " is 5 and fails, while "Crashes on save" is
        // 15 and passes.
        if (txtDetails.Text.Trim().Length >= 10) return true;   // a reason, not a hurdle: a theme and one word won't do
        lblError.Text = "Describe the " + (rbFeature.Checked ? "idea" : "problem") + " in a sentence or two.";
        txtDetails.Focus(); return false;
    }

    /// <summary>
    /// With appVersion "3.1" and no practice set up, a bug report's subject ends in "Bug report -
    /// 3.1"; once set up, " - " and the practice name follow.
    /// </summary>
    string Subject() =>
        "[ZensaVik] " + (rbFeature.Checked ? "Feature request" : "Bug report") +
        " - " + appVersion + (settings.IsSetUp ? " - " + settings.PracticeName : "");

    /// <summary>
    /// logWhere is "attached", "below" or null, and null prints "not included". The activation line
    /// checks in order: a licence gives its organisation, plan and state; otherwise a retired cloud
    /// gives "seat freed"; otherwise the activation setting gives "needs checking"; otherwise "not
    /// activated". A missing cloud object counts as not retired.
    /// </summary>
    string Report(string? logWhere = null) =>
        $"{(rbFeature.Checked ? "Feature request:" : "Bug report:")}\r\n{txtDetails.Text.Trim()}\r\n\r\n" +
        $"-----\r\nApp: ZensaVik {settings.Words.EditionName} {appVersion}\r\n" +
        $"Windows: {WindowsPlatform.WindowsVersion()}\r\n" +
        $"Email app: {EmailApp.Label(EmailApp.Detect())}\r\n" +
        $"Practice: {(settings.IsSetUp ? $"{settings.PracticeName}, {settings.PracticePhone}" : "not set up")}\r\n" +
        $"Activation: {(MainForm.Cloud?.Licence is { } l ? $"activated for {l.OrganisationName} ({l.Plan}, {l.State})" : MainForm.Cloud?.Retired ?? false ? "seat freed, can only collect" : settings.IsActivated ? "needs checking" : "not activated")}\r\n" +
        $"Device: {settings.DeviceId?.ToString() ?? "none"}\r\n" +
        $"Diagnostic log: {logWhere ?? "not included"}";

    // Shows the owner the log exactly as it will be sent, in a window in front of this one. Fixed-width
    // so a log line reads the way it will in the report, and scrolled to the newest entries.
    static void ShowLog(IWin32Window owner, string text)
    {
        // The using disposes the viewer once ShowDialog returns.
        using var f = new Form
        {
            Text = "Diagnostic log to be sent", StartPosition = FormStartPosition.CenterParent, ClientSize = new Size(760, 480),
            MinimizeBox = false, ShowInTaskbar = false, Font = new Font("Segoe UI", 9.5f), AutoScaleMode = AutoScaleMode.Dpi,
        };
        var box = new TextBox
        {
            Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false, Dock = DockStyle.Fill,
            Font = new Font("Consolas", 9f), Text = text, BackColor = SystemColors.Window,
        };
        // As wide as the client area, so the right-anchored Close keeps its place when the panel docks.
        var bottom = new Panel { Dock = DockStyle.Bottom, Height = 48, Width = 760 };
        bottom.Controls.Add(new Label
        {
            Text = "This is everything that will be sent. Names, file names, email addresses and phone numbers are never written to it.",
            Location = new Point(10, 6), Size = new Size(620, 36),
        });
        // Anchored right so the button keeps its place when the viewer is resized.
        var close = new PillButton { Text = "Close", DialogResult = DialogResult.OK, Size = new Size(90, 30), Anchor = AnchorStyles.Top | AnchorStyles.Right, Location = new Point(660, 9) };
        bottom.Controls.Add(close);
        f.Controls.Add(box);
        f.Controls.Add(bottom);
        // Enter and Esc both close the viewer.
        f.CancelButton = f.AcceptButton = close;
        // Scrolling is done on Shown, once the text box is on screen, so the caret move reaches
        // the newest entries at the end.
        f.Shown += (_, __) => { box.SelectionStart = box.TextLength; box.ScrollToCaret(); };
        Ui.Enlarge(f);
        f.ShowDialog(owner);
    }
}
