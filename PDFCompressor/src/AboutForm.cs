/*
 * Shows a fixed-size About dialog with caller-supplied body text, an OK button, and a button that
 * opens LicencesForm modally over it. The button row is placed by measuring the label's wrapped
 * height, and the client area is sized to end just under that row.
 */
namespace PDFCompressor;

/// <summary>
/// About ZensaVik, with a button that opens the third-party licences.
/// </summary>
internal sealed class AboutForm : Form
{
    public AboutForm(string title, string text)
    {
        Load += delegate { Modern.Heading(this, "\uE946", null); };
        Load += delegate { Modern.Apply(this); };
        Text = title;
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
        Font = new Font("Segoe UI", 9.5f);
        AutoScaleMode = AutoScaleMode.Dpi;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;

        var body = new Label { Text = text, Location = new Point(16, 16), AutoSize = true, MaximumSize = new Size(460, 0) };
        Controls.Add(body);

        // The measuring width matches the label's 460-pixel MaximumSize, so the measured wrap is
        // the one shown; for a body 60 pixels tall the buttons land at 16 + 60 + 16 = 92, and the
        // client height becomes 92 + 32 + 14 = 138.
        var buttonY = 16 + body.GetPreferredSize(new Size(460, 0)).Height + 16;
        var btnLicences = new PillButton { Text = "&Licences...", Size = new Size(110, 32), Location = new Point(16, buttonY) };
        btnLicences.Click += delegate
        {
            using var form = new LicencesForm();
            form.ShowDialog(this);
        };
        var btnOk = new PillButton { Text = "OK", Size = new Size(96, 32), Location = new Point(380, buttonY), DialogResult = DialogResult.OK };
        Controls.AddRange([btnLicences, btnOk]);
        CancelButton = AcceptButton = btnOk;
        ClientSize = new Size(492, buttonY + 32 + 14);
        Shown += delegate { btnOk.Focus(); };
    }
}
