/*
 * Builds a fixed-size modal dialog in code with a prompt label, a text box and two buttons, and
 * returns the typed text only when the dialog closes with OK.
 */
using System.Drawing;
using System.Windows.Forms;

namespace PDFCompressor;

// A small dialog that asks for a link and returns what was typed, or null when cancelled
internal static class LinkBox
{
    public static string? Ask(IWin32Window owner, string title, string line)
    {
        using var dlg = new Form
        {
            Text = title, Font = new Font("Segoe UI", 9.5f), AutoScaleMode = AutoScaleMode.Dpi,
            BackColor = Color.White, FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false, MinimizeBox = false, StartPosition = FormStartPosition.CenterParent,
            ClientSize = new Size(520, 172), ShowInTaskbar = false,
        };
        var label = new Label { Text = line, Bounds = new Rectangle(16, 14, 488, 60) };
        var box = new TextBox { Bounds = new Rectangle(16, 80, 488, 26), AccessibleName = "Link" };
        var open = new PillButton("&Open", true) { Bounds = new Rectangle(312, 124, 92, 34), DialogResult = DialogResult.OK };
        var cancel = new PillButton("Cancel") { Bounds = new Rectangle(412, 124, 92, 34), DialogResult = DialogResult.Cancel };
        dlg.Controls.AddRange(new Control[] { label, box, open, cancel });
        // Setting DialogResult on the buttons closes the dialog on click, and AcceptButton and
        // CancelButton map Enter to Open and Escape to Cancel, so every path ends at the
        // ShowDialog check.
        dlg.AcceptButton = open;
        dlg.CancelButton = cancel;
        return dlg.ShowDialog(owner) == DialogResult.OK ? box.Text : null;
    }
}
