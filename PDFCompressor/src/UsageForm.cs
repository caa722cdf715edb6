/*
 * Shows a dialog with the plan's usage for this period, fetched from CloudClient once the dialog
 * is on screen. The constructor lays out fixed controls: a heading, the period label, an empty
 * rows panel, a link and a close button. LoadAsync then fills the period label and adds one
 * stacked entry per usage kind to the panel. A failed fetch leaves the panel empty and puts the
 * error in the period label.
 */
namespace PDFCompressor;

using System.ComponentModel.Design;
using ZensaVik.Contracts;
using ZensaVik.Core;
using ZensaVik.Platform.Windows;

/// <summary>
/// This period's use against the plan's included amounts: used and reserved against included,
/// per bucket.
/// </summary>
internal sealed class UsageForm : Form
{
    private readonly CloudClient cloud;
    private readonly Label lblPeriod = new() { AutoSize = false, ForeColor = Look.Slate };
    private readonly Panel rows = new();

    public UsageForm(CloudClient c)
    {
        cloud = c;
        Text = "Usage";
        // If the icon can't be extracted, the form keeps its default icon.
        try
        {
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        }
        catch
        {
        }

        Font = new Font("Segoe UI", 9.5f);
        AutoScaleMode = AutoScaleMode.Dpi;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(520, 360);
        Controls.Add(new Label { Text = "This month", Location = new Point(16, 12), AutoSize = true, Font = new Font("Segoe UI", 12f, FontStyle.Bold), ForeColor = Look.Navy });
        lblPeriod.SetBounds(16, 40, 488, 40);
        rows.SetBounds(16, 84, 488, 220);
        var billing = new LinkLabel { Text = "Plan and billing at portal.example", Location = new Point(16, 318), AutoSize = true };
        billing.LinkClicked += (_, _) => { try { Shell.OpenUrl("https://portal.example/billing"); } catch { } };
        var close = new PillButton { Text = "Close", DialogResult = DialogResult.Cancel, Size = new Size(90, 32), Location = new Point(414, 312) };
        Controls.AddRange([lblPeriod, rows, billing, close]);
        // Escape closes the dialog through the Close button.
        CancelButton = close;
        Load += (_, _) => GuideForm.FitToScreen(this);
        Load += (_, _) => Modern.Heading(this, "\uE9D2", "What your plan includes, and what you've used.");
        // Loading starts on Shown, so the dialog is already visible showing "Checking..." while
        // the request runs.
        Shown += async (_, _) => await LoadAsync();
    }

    private async Task LoadAsync()
    {
        lblPeriod.Text = "Checking...";
        try
        {
            // CancellationToken.None means the request runs to the end even if the dialog closes
            // first.
            var u = await cloud.UsageAsync(CancellationToken.None);
            lblPeriod.Text = $"{u.Plan} plan, {u.PeriodStart.ToLocalTime():d MMMM} to {u.PeriodEnd.ToLocalTime():d MMMM yyyy}. There are no extra charges: at a limit, upgrade or wait for the next month.";
            var y = 0;
            // Each call adds one entry at y, then moves y down 48 pixels: a bold label, the
            // amount, and a bar 22 pixels lower when there is an included amount.
            void Add(string label, UsageItem item, Func<long, string> format)
            {
                // Reserved counts as used: 120 used and 30 reserved against 500 included reads
                // "150 of 500".
                long used = item.Used + item.Reserved;
                rows.Controls.Add(new Label { Text = label, Location = new Point(0, y), AutoSize = true, Font = new Font(Font, FontStyle.Bold) });
                rows.Controls.Add(new Label { Text = format(used) + (item.Included is { } inc ? " of " + format(inc) : ""), Location = new Point(240, y), Size = new Size(248, 20), TextAlign = ContentAlignment.MiddleLeft });
                if (item.Included is long)
                {
                    // The bar shows Share as a percentage: 0.3 gives 30, and a null Share gives 0.
                    rows.Controls.Add(new ProgressBar { Location = new Point(0, y + 22), Size = new Size(488, 12), Maximum = 100, Value = (int)Math.Round((item.Share ?? 0) * 100) });
                }
                y += 48;
            }
            Add("SMS", u.Sms, n => n.ToString("N0"));
            Add("Storage", u.Storage, UsageText.Bytes);
            Add("PCs", u.Pcs, n => n.ToString("N0"));
            // The photo ID row appears only when the response carries that item.
            if (u.IdChecks is { } v)
            {
                Add("Photo ID checks", v, n => n.ToString("N0"));
            }
            rows.Controls.Add(new Label { Text = "Largest file: " + UsageText.Bytes(u.MaxFileBytes), Location = new Point(0, y), AutoSize = true, ForeColor = Look.Slate });
        }
        catch (Exception x) when (x is CloudException or HttpRequestException)
        {
            lblPeriod.Text = "Couldn't check usage (" + x.Message + ").";
        }
    }
}
