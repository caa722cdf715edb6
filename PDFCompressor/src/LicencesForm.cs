/*
 * Joins licence texts embedded in the assembly as manifest resources into one read-only,
 * scrollable text box, in the order they are listed, and lets the user save that text to a file.
 * AllText does the reading and joining. The constructor calls it once and shows either the result
 * or an error message. The Save button writes whichever of those strings was shown. One missing
 * resource aborts the whole read rather than leaving a gap.
 */
using System.Reflection;

namespace PDFCompressor;

/// <summary>
/// The third-party licences for ZensaVik and its components, one after another in one scrollable,
/// copyable box, with a button to save a copy as a text file. Each part is read from a resource
/// compiled into the app, under the name given here.
/// </summary>
internal sealed class LicencesForm : Form
{
    // What each part is called, and the resource that holds it.
    static readonly (string Name, Assembly Assembly, string Resource)[] Files =
    [
        ("ZensaVik - third-party software", typeof(LicencesForm).Assembly, "Licences.THIRD-PARTY-NOTICES.txt"),
        ("1. MSAL.NET - MSAL-LICENSE.txt (MIT)", typeof(LicencesForm).Assembly, "Licences.MSAL-LICENSE.txt"),
        ("2. MimeKitLite - MimeKit-LICENSE.txt (MIT)", typeof(LicencesForm).Assembly, "Licences.MimeKit-LICENSE.txt"),
        ("4. Microsoft Edge WebView2 SDK - WebView2-LICENSE.txt", typeof(LicencesForm).Assembly, "Licences.WebView2-LICENSE.txt"),
        ("5. ZensaVik Verify - third-party-notices.txt", typeof(LicencesForm).Assembly, "Licences.verify-third-party-notices.txt")
    ];

    /// <summary>What the box contains.</summary>
    public static string AllText()
    {
        // Every part after the first gets a header of a blank line, a 72-character row of '=', its
        // name, another row and a blank line; the first part has no header, so its name is never
        // shown. Each text is trimmed so its own blank edges don't widen the gaps.
        var all = new System.Text.StringBuilder();
        foreach (var (name, assemblyOf, resource) in Files)
        {
            // A null stream means the resource name isn't in the assembly; the throw ends the
            // whole join, and the constructor turns it into one line of text in the box.
            using var stream = assemblyOf.GetManifestResourceStream(resource)
                ?? throw new InvalidOperationException(resource + " is missing from the app");
            using var reader = new StreamReader(stream);
            if (all.Length > 0)
                all.Append("\n\n").Append('=', 72).Append('\n').Append(name).Append('\n').Append('=', 72).Append("\n\n");
            all.Append(reader.ReadToEnd().Trim());
        }
        // CRLF is collapsed to LF first so existing pairs aren't doubled, then every LF becomes
        // CRLF, which the multiline TextBox needs to break lines: "a\r\nb\nc" becomes
        // "a\r\nb\r\nc", plus a closing CRLF.
        return all.ToString().Replace("\r\n", "\n").Replace("\n", "\r\n") + "\r\n";
    }

    public LicencesForm()
    {
        Text = "ZensaVik - licences";
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
        Font = new Font("Segoe UI", 9.5f);
        AutoScaleMode = AutoScaleMode.Dpi;
        ClientSize = new Size(760, 600);
        MinimumSize = new Size(480, 360);
        StartPosition = FormStartPosition.CenterParent;
        ShowInTaskbar = false;

        string text;
        try { text = AllText(); }
        catch (Exception ex)
        {
            ZensaVik.Core.Diag.Error("Reading the licences failed", ex);
            text = "The licences couldn't be read: " + ex.Message;
        }

        var box = new TextBox
        {
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Vertical,
            WordWrap = true,
            Dock = DockStyle.Fill,
            Font = new Font("Consolas", 9.5f),
            BackColor = SystemColors.Window,
            Text = text
        };

        // As wide as the client area, so the right-anchored Close keeps its place when the strip docks.
        var strip = new Panel { Dock = DockStyle.Bottom, Height = 52, Width = 760 };
        var btnSave = new PillButton { Text = "&Save a copy...", Size = new Size(120, 32), Location = new Point(12, 10), Anchor = AnchorStyles.Bottom | AnchorStyles.Left };
        var btnClose = new PillButton { Text = "Close", Size = new Size(100, 32), Anchor = AnchorStyles.Bottom | AnchorStyles.Right, DialogResult = DialogResult.Cancel };
        // Placed from the initial 760-wide client area (760 - 112 = 648, leaving a 12-pixel right
        // margin), which the Right anchor then keeps as the form resizes.
        btnClose.Location = new Point(ClientSize.Width - 112, 10);
        btnSave.Click += delegate
        {
            using var dialog = new SaveFileDialog { FileName = "ZensaVik licences.txt", Filter = "Text files (*.txt)|*.txt", OverwritePrompt = true };
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            // Written as UTF-8 without a byte-order mark; a failed write is reported in a message
            // box and the dialog stays open.
            try { File.WriteAllText(dialog.FileName, text, new System.Text.UTF8Encoding(false)); }
            catch (Exception ex) { MessageBox.Show(this, "Couldn't save the licences: " + ex.Message, Text); }
        };
        strip.Controls.AddRange([btnSave, btnClose]);

        // The Fill box is added before the Bottom strip because WinForms docks later-added
        // controls first, so the strip takes the bottom 52 pixels and the box fills the rest.
        Controls.Add(box);
        Controls.Add(strip);
        CancelButton = btnClose;
        Shown += delegate
        {
            box.SelectionStart = 0;
            box.SelectionLength = 0;   // open at the top, with nothing selected
            btnClose.Focus();
        };
        Load += delegate { GuideForm.FitToScreen(this); };
    }
}
