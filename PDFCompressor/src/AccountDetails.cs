/*
 * Shows the practice's details as read-only captioned rows, with a link to change them online. The
 * constructor lays out one 24-pixel row per entry in Names. Show fills the values from the
 * settings and can be called again to refresh them.
 */
using ZensaVik.Core;

namespace PDFCompressor;

/// <summary>The practice's name, type and contact details, read-only with a link to change them online.</summary>
sealed class AccountDetails : Panel
{
    /// <summary>
    /// Row captions; their order must match the rows array in Show.
    /// </summary>
    private static readonly string[] Names = { "Name", "Type", "Phone", "Email", "Privacy officer" };
    private readonly Label heading = new();
    private readonly Label[] values = new Label[Names.Length];
    private readonly LinkLabel change = new();

    public AccountDetails(int width, int labelWidth)
    {
        // A 24-pixel heading, five 24-pixel rows and 30 for the link: 174 pixels.
        Size = new Size(width, 24 + Names.Length * 24 + 30);
        heading.SetBounds(0, 0, width, 22);
        heading.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);
        heading.ForeColor = Look.Navy;
        Controls.Add(heading);
        for (int i = 0; i < Names.Length; i++)
        {
            Controls.Add(new Label { Text = Names[i], Location = new Point(0, 26 + i * 24), AutoSize = true, ForeColor = Look.Slate });
            // Values start at labelWidth, ellipsise when too long, and show ampersands literally.
            values[i] = new Label
            {
                Location = new Point(labelWidth, 26 + i * 24),
                Size = new Size(width - labelWidth, 22),
                AutoEllipsis = true,
                UseMnemonic = false
            };
            Controls.Add(values[i]);
        }
        change.Text = "Change these at my.zensavik.example";
        change.LinkArea = new LinkArea(change.Text.IndexOf("my.zensavik"), "my.zensavik.example".Length);
        change.SetBounds(0, 28 + Names.Length * 24, width, 22);
        // A failure to open the browser is ignored.
        change.LinkClicked += (_, _) => { try { ZensaVik.Platform.Windows.Shell.OpenUrl("https://my.zensavik.example/practice"); } catch { } };
        Controls.Add(change);
    }

    public void Show(AppSettings s)
    {
        heading.Text = "Your " + s.Words.Terms.OrgWord;
        // A blank privacy officer shows "Not set", and the contact is appended after a comma only
        // when it is present.
        string[] rows = { s.PracticeName, s.Words.EditionName, s.PracticePhone, s.PracticeEmail,
            s.PrivacyOfficer.Trim().Length == 0 ? "Not set"
                : s.PrivacyOfficer + (s.PrivacyOfficerContact.Trim().Length > 0 ? ", " + s.PrivacyOfficerContact : "") };
        for (int i = 0; i < values.Length; i++)
        {
            values[i].Text = rows[i];
            // Screen readers hear the caption together with the value.
            values[i].AccessibleName = Names[i] + ": " + rows[i];
        }
    }
}
