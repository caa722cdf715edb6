/*
 * Small modal questions built in code, in the look of the practice key dialogs: a heading with a
 * glyph, the choices, then the main button beside a way out. Ask is a yes-or-no question.
 * OverrideBox asks how a patient approved a records send they didn't approve by SMS; CantSendBox
 * asks why the records can't be sent. Both answer with the server's reason codes, and each
 * returns null when the person backs out.
 */
using ZensaVik.Contracts;

namespace PDFCompressor;

/// <summary>A yes-or-no question with a glyph. The safe answer, "no", has the focus.</summary>
internal static class Ask
{
    /// <summary>True only when the person clicks <paramref name="yes"/>.</summary>
    public static bool Show(IWin32Window owner, string glyph, string title, string text, string yes, string no)
    {
        using var f = AskForms.New("ZensaVik");
        var heading = AskForms.Heading(f, title, text, glyph);
        var btnYes = new PillButton(yes, primary: true) { DialogResult = DialogResult.OK };
        var btnNo = new PillButton(no) { DialogResult = DialogResult.Cancel };
        AskForms.Buttons(f, heading.Bottom + 20, btnYes, btnNo);
        f.CancelButton = btnNo;
        f.ActiveControl = btnNo;
        return f.ShowDialog(owner) == DialogResult.OK;
    }
}

/// <summary>How the patient approved a send without their SMS answer.</summary>
internal static class OverrideBox
{
    /// <summary>
    /// The reason code (one of <see cref="ApprovalOverrideReasons"/>), what was said for "other",
    /// and whether the date of birth was checked on a call; null when cancelled.
    /// <paramref name="declinedOrDobMismatch"/> says the patient declined or gave another date of
    /// birth, which the heading then names.
    /// </summary>
    public static (string Reason, string? Note, bool DobChecked)? Ask(IWin32Window owner, bool declinedOrDobMismatch)
    {
        using var f = AskForms.New("Send without the patient's approval");
        var heading = AskForms.Heading(f, "How did the patient approve?",
            declinedOrDobMismatch
                ? "They declined, or the date of birth didn't match. Send only once you've spoken to them."
                : "They haven't answered the SMS. Say how they approved instead.", "\uE7BA");
        (string Code, string Text)[] reasons =
        [
            (ApprovalOverrideReasons.Phone, "I called the patient and they approved"),
            (ApprovalOverrideReasons.InPerson, "The patient approved here in person"),
            (ApprovalOverrideReasons.NoMobile, "We have no mobile for the patient"),
            (ApprovalOverrideReasons.Other, "Another way"),
        ];
        var tiles = AskForms.Choices(f, heading.Bottom + 14, reasons.Select(r => r.Text));
        var note = new TextBox { Bounds = new Rectangle(52, tiles[^1].Bottom + 6, 488, 26), MaxLength = 200, Enabled = false, AccessibleName = "What the patient said" };
        var dob = new BigTick { Text = "I checked their date of birth on the call", Location = new Point(20, note.Bottom + 10), Enabled = false };
        dob.FitToText();
        f.Controls.AddRange(new Control[] { note, dob });
        var ok = new PillButton("&Send", primary: true) { DialogResult = DialogResult.OK, Enabled = false };
        var cancel = new PillButton("Cancel") { DialogResult = DialogResult.Cancel };
        AskForms.Buttons(f, dob.Bottom + 18, ok, cancel);
        f.CancelButton = cancel;

        int Picked() => Array.FindIndex(tiles, t => t.Checked);
        void Update()
        {
            int i = Picked();
            note.Enabled = i == 3;
            dob.Enabled = i == 0;
            ok.Enabled = i >= 0 && (i != 3 || note.Text.Trim().Length > 0);
        }
        foreach (var t in tiles) t.CheckedChanged += (_, _) => Update();
        note.TextChanged += (_, _) => Update();

        if (f.ShowDialog(owner) != DialogResult.OK) return null;
        int picked = Picked();
        string reason = reasons[picked].Code;
        return (reason, reason == ApprovalOverrideReasons.Other ? note.Text.Trim() : null, picked == 0 && dob.Checked);
    }
}

/// <summary>Why this practice can't send the records a practice asked for.</summary>
internal static class CantSendBox
{
    /// <summary>The reason code (one of <see cref="RecordsDeclineReasons"/>), or null when cancelled.</summary>
    public static string? Ask(IWin32Window owner, string fromPractice)
    {
        using var f = AskForms.New("Can't send these records");
        var heading = AskForms.Heading(f, "Why can't you send them?", $"{fromPractice} is told the reason.", "\uE711");
        (string Code, string Text)[] reasons =
        [
            (RecordsDeclineReasons.NotOurPatient, "They're not our patient"),
            (RecordsDeclineReasons.DetailsDiffer, "The details don't match our patient's"),
            (RecordsDeclineReasons.PatientDeclined, "The patient didn't approve"),
            (RecordsDeclineReasons.AlreadySent, "We've already sent them"),
            (RecordsDeclineReasons.Other, "Another reason: they're asked to call us"),
        ];
        var tiles = AskForms.Choices(f, heading.Bottom + 14, reasons.Select(r => r.Text));
        var ok = new PillButton("&Tell them", primary: true) { DialogResult = DialogResult.OK, Enabled = false };
        var cancel = new PillButton("Cancel") { DialogResult = DialogResult.Cancel };
        AskForms.Buttons(f, tiles[^1].Bottom + 20, ok, cancel);
        f.CancelButton = cancel;
        foreach (var t in tiles) t.CheckedChanged += (_, _) => ok.Enabled = tiles.Any(x => x.Checked);

        if (f.ShowDialog(owner) != DialogResult.OK) return null;
        return reasons[Array.FindIndex(tiles, t => t.Checked)].Code;
    }
}

/// <summary>The parts the question boxes share.</summary>
file static class AskForms
{
    /// <summary>A fixed white dialog, 560 wide, centred on its owner.</summary>
    public static Form New(string caption)
    {
        var f = new Form
        {
            Text = caption,
            Font = new Font("Segoe UI", 9.5f),
            AutoScaleMode = AutoScaleMode.Dpi,
            BackColor = Color.White,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            MinimizeBox = false,
            StartPosition = FormStartPosition.CenterParent,
            ClientSize = new Size(560, 200),
            ShowInTaskbar = false,
        };
        try { f.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); }
        catch { }
        return f;
    }

    public static WindowHeading Heading(Form f, string title, string line, string glyph)
    {
        var heading = new WindowHeading(title, line, glyph) { Font = f.Font };
        heading.SetBounds(20, 16, 520, heading.NeededHeight(520));
        f.Controls.Add(heading);
        return heading;
    }

    /// <summary>One radio tile per choice, stacked from <paramref name="top"/>.</summary>
    public static OptionTile[] Choices(Form f, int top, IEnumerable<string> texts)
    {
        var tiles = texts.Select((text, i) => new OptionTile
        {
            Text = text, AccessibleName = text, Font = f.Font,
            Bounds = new Rectangle(20, top + i * 44, 520, 38), TabIndex = i,
        }).ToArray();
        f.Controls.AddRange(tiles);
        return tiles;
    }

    /// <summary>The main button, then the way out at the right edge, with the dialog ending under them.</summary>
    public static void Buttons(Form f, int top, PillButton main, PillButton other)
    {
        other.FitWidth(96);
        main.FitWidth(100);
        other.SetBounds(540 - other.Width, top, other.Width, 34);
        main.SetBounds(other.Left - 8 - main.Width, top, main.Width, 34);
        f.Controls.AddRange(new Control[] { main, other });
        f.ClientSize = new Size(560, top + 34 + 16);
    }
}
