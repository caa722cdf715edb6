/*
 * Shows a menu of tiles for starting a transfer, built only from the choices the caller says are
 * available, and reports the outcome through its properties and DialogResult. A new automated
 * transfer runs NewRecordsTransferForm and sets Result and Changed. The emailed-or-posted choice
 * only sets OpenOtherSend and closes, leaving the caller to open the other form. Practitioners and
 * practice key open their own dialogs and leave this one open.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using ZensaVik.Contracts;
using ZensaVik.Core;

namespace PDFCompressor;

/// <summary>The place a transfer starts: each choice opens the form built for that job.</summary>
internal sealed class TransferRecordsForm : Form
{
    public string? Result { get; private set; }   // the reference a new automated transfer got
    public bool Changed { get; private set; }      // a new automated transfer was added
    public bool OpenOtherSend { get; private set; } // an emailed or posted request opens in the other form

    public TransferRecordsForm(AppSettings settings, CloudClient cloud, bool inAvailable, bool outAvailable)
    {
        Text = "Transfer records";
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
        Font = new Font("Segoe UI", 9.5f);
        AutoScaleMode = AutoScaleMode.Dpi;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        ShowInTaskbar = false;
        BackColor = Color.White;

        var title = new WindowHeading("Transfer records", "Start a transfer. Where each one is up to shows on the home page.", "\uE8A5")
            { Bounds = new Rectangle(20, 16, 580, 56) };
        Controls.Add(title);

        // Which choices show depends on what is available. Each choice runs the form built for
        // it, and the dialog result tells the caller what happened.
        var options = new List<(StartTile Tile, Action Open)>();
        // Tiles are numbered in tab order as they are added, so the Add calls below set both
        // screen order and keyboard order.
        void Add(string title, string line, string glyph, Action open)
        {
            var tile = new StartTile
            {
                Text = title, Detail = line, Glyph = glyph, Font = Font, TabIndex = options.Count
            };
            tile.Click += (_, _) => open();
            options.Add((tile, open));
            Controls.Add(tile);
        }
        if (inAvailable)
            Add("&New automated transfer", "The patient signs an electronic consent, with an optional photo ID check.",
                "\uE8A5", () =>
                {
                    using var f = new NewRecordsTransferForm(settings, cloud);
                    // Anything but OK leaves this dialog open and Result and Changed untouched.
                    if (f.ShowDialog(this) != DialogResult.OK) return;
                    Result = f.Result;
                    Changed = true;
                    DialogResult = DialogResult.OK;
                });
        if (outAvailable)
            Add("&Answer an emailed or posted request", "Send records for a signed request.", "\uE715",
                () => { OpenOtherSend = true; DialogResult = DialogResult.OK; });
        if (inAvailable)
            Add("Our &practitioners", "Add, change or remove them.", "\uE716", () =>
            {
                using var f = new DoctorsForm(cloud);
                f.ShowDialog(this);
            });
        // Shown only when the cloud has a practice code for this practice.
        if (cloud.OwnPracticeCode is { } code)
            Add("Practice &key", "Practice code " + code + ", and practices you trust.", "\uE72E",
                () => PracticeKeyForm.ShowPracticeKey(this, cloud));

        // Tiles stack down from the title's bottom (72), with 12 pixels before the first and 10
        // between; each is as tall as its text needs at 580 wide.
        var nextTop = title.Bottom + 12;
        foreach (var (tile, _) in options)
        {
            tile.Bounds = new Rectangle(20, nextTop, 580, tile.NeededHeight(580));
            nextTop = tile.Bottom + 10;
        }

        // A TabIndex one past the last tile makes Close last in tab order.
        var close = new PillButton("Close") { Height = 34, DialogResult = DialogResult.Cancel, TabIndex = options.Count };
        close.FitWidth(90);
        close.Location = new Point(600 - close.Width, nextTop + 6);
        Controls.Add(close);
        CancelButton = close;

        // The height follows the tiles, so it grows or shrinks with the number of choices shown.
        ClientSize = new Size(620, close.Bottom + 18);
        Load += (_, _) => GuideForm.FitToScreen(this);
    }
}
