/*
 * Shows a small fixed dialog that collects the staff member's name, email and mobile, prefilled
 * from the settings, and stores them only once they pass a check. Save checks the three values
 * through SetupWizard.YouProblem and shows any problem in place; Skip closes with Cancel and
 * stores nothing.
 */
using System.Drawing;
using System.Windows.Forms;
using ZensaVik.Core;

namespace PDFCompressor;

/// <summary>The optional one-line setup shown before the first download. The download only
/// needs the transfer code, so this only fills the service's "who asked" fields, saying
/// clearly that those details are optional and kept on this PC.</summary>
internal sealed class WhoForm : Form
{
    public WhoForm(AppSettings s, PrivacyAck ack)
    {
        Text = "Tell us who you are";
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
        Font = new Font("Segoe UI", 9.5f);
        AutoScaleMode = AutoScaleMode.Dpi;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(480, 260);

        Controls.Add(new Label
        {
            Text = "Your name goes on records. Just for you, on this PC.",
            Location = new Point(16, 14), Size = new Size(448, 22), ForeColor = Look.Slate
        });
        int y = 48;
        // Each call lays out one row at the current y: the label on the left, the input at x 180
        // and a small hint under it. It then moves y down 52, so the rows land at 48, 100 and 152
        // in call order.
        T Row<T>(string label, T t, string value, string hint) where T : Control
        {
            Controls.Add(new Label { Text = label, Location = new Point(16, y + 3), AutoSize = true });
            t.Text = value; t.SetBounds(180, y, 284, 24);
            Controls.Add(t);
            Controls.Add(new Label
            {
                Text = hint, Location = new Point(180, y + 26), AutoSize = true, ForeColor = Look.Muted,
                Font = new Font("Segoe UI", 8.25f)
            });
            y += 52;
            return t;
        }
        var txtName = Row("Your name", new NameBoxes { Label = "Your" }, SetupWizard.StaffName(s, ack) ?? "", "e.g. \"Code given by Jane Smith\"");
        var txtEmail = Row("Your email", new TextBox(), SetupWizard.DefaultEmail(s), "For test links");
        var txtMobile = Row("Your mobile (optional)", new TextBox(), s.StaffMobile, "For test codes");

        // Sits below the third row, which ends at 204, and stays empty until Save finds a problem.
        var error = new Label { Location = new Point(16, 212), Size = new Size(240, 36), ForeColor = Ui.Bad };
        var save = new PillButton { Text = "Save", Size = new Size(90, 30), Location = new Point(276, 216), Font = new Font(Font, FontStyle.Bold) };
        var skip = new PillButton { Text = "Skip", DialogResult = DialogResult.Cancel, Size = new Size(90, 30), Location = new Point(374, 216) };
        Controls.AddRange(new Control[] { error, save, skip });

        AcceptButton = save;
        CancelButton = skip;
        save.Click += (_, _) =>
        {
            var problem = SetupWizard.YouProblem(txtName.Text, txtEmail.Text, txtMobile.Text);
            // A problem leaves DialogResult unset, so the dialog stays open with the entries
            // intact for correcting.
            if (problem != null) { error.Text = problem; return; }
            SetupWizard.SaveYou(s, txtName.Text, txtEmail.Text, txtMobile.Text);
            // Set only after SaveYou, so OK means the values were written.
            DialogResult = DialogResult.OK;
        };
        Load += (_, _) => GuideForm.FitToScreen(this);
        // Runs after every control is added, so the enlargement covers them all.
        Ui.Enlarge(this);
    }
}
