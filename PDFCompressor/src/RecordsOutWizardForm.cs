/*
 * Runs a six-step wizard for answering one records request: Request, Patient, Export, Review, Send
 * and Finish. Each step is drawn from scratch by Build from the shared record in local. Every
 * change goes through the cloud client, which returns the updated record, and that record replaces
 * local. NextAsync moves forward, saving the step name so a reopened window resumes where it left
 * off. On the Send step a timer polls the saved copy and redraws when the send state changes. It
 * moves to Finish once the records are sent, and Finish ends in a clean-up that deletes the local
 * copies.
 */
using ZensaVik;
using ZensaVik.Contracts;
using ZensaVik.Core;
using ZensaVik.Platform.Windows;
using System.Net.Http;

namespace PDFCompressor;

/// Records out: steps the practice's staff through answering a request for a patient's records.
/// They confirm the patient, export and attach the files, and check them. The records are sent
/// once the patient approves, and the PC is cleaned up afterwards.
internal sealed class RecordsOutWizardForm : StepForm
{
    private const string Clock = "\uE823";
    private const string Ring = "\uEA3A";
    private const string Search = "\uE721";
    private readonly AppSettings settings;
    private readonly CloudClient cloud;
    /// <summary>
    /// Called from the "check for the answer now" link before the form looks at the saved copy
    /// again.
    /// </summary>
    private readonly Func<Task> checkNow;
    /// <summary>
    /// The working copy of the request. It is replaced after every cloud call and re-read from the
    /// saved copy whenever a step is built, so it never holds edits that were not saved.
    /// </summary>
    private RecordsOutLocal local;
    /// <summary>
    /// Exists only while the Export step is shown, and is disposed at the start of every Build.
    /// </summary>
    private FileSystemWatcher? watcher;
    /// <summary>
    /// The staff member's choice on the Patient step: "same", "differ", "not_ours", or null before
    /// a choice. It survives redraws because Build does not reset it.
    /// </summary>
    private string? match;
    /// <summary>
    /// The two Review ticks. They start ticked only if the saved record says the files were already
    /// checked, and adding or removing a file resets them to that flag.
    /// </summary>
    private bool rightPatient;
    private bool rightDocs;
    /// <summary>
    /// Set by the Finish tick. Clean-up refuses to run until it is true.
    /// </summary>
    private bool inFile;

    /// <summary>
    /// Indexes 0 to 5 here match the cases in Build and in NextAsync, so adding or reordering a
    /// step means changing all three.
    /// </summary>
    protected override string[] Steps => ["Request", "Patient", "Export", "Review", "Send", "Finish"];
    protected override string[] Titles =>
    [
        "The request", "Confirm the patient", "Export and attach the records", "Review and approve",
        "Send the records", "Finish"
    ];

    /// <summary>
    /// Shown on every step until the request is sent or declined. The Patient step also hides it
    /// when "not found" is chosen, because Next then does the same job.
    /// </summary>
    private readonly PillButton btnCant = new PillButton("Can't send these records");
    /// <summary>
    /// Drives Watch on the Send step. Watch stops it on any other step, and BuildSend starts it
    /// again.
    /// </summary>
    private readonly System.Windows.Forms.Timer watch = new System.Windows.Forms.Timer { Interval = 700 };

    /// <summary>
    /// Left empty until there is an outcome. The closing handler only fills it in when nothing else
    /// has, so a sent or declined message is never replaced.
    /// </summary>
    public string Result { get; private set; } = "";

    public RecordsOutWizardForm(AppSettings s, CloudClient c, RecordsOutLocal l, Func<Task> check)
        : base("Transfer out", "\uE724", width: 760, bodyHeight: 380)
    {
        settings = s;
        cloud = c;
        // Merges in the saved copy of this request, as PickUpSaved does, so the form starts from
        // the latest state and not from the copy it was handed.
        local = l.KeepingFrom(c.RecordsOut?.Find(l.RequestId));
        checkNow = check;
        // A request whose files were already checked reopens with both Review ticks set.
        rightPatient = rightDocs = local.FilesChecked;
        // Builds the header text from the name and the short birth date. Either part is left out
        // when it is missing, and an unparseable date drops only the ", born" part.
        ModeText = "Transfer out" + (local.PatientName.Length > 0
            ? "  ·  " + local.PatientName + (Dob(local.PatientDob, "d MMM yyyy") is string born
                ? ", born " + born : "") : "");
        // "Can't send these records" sits on the buttons row, on the left.
        btnCant.Height = 34;
        // The button sits at x 116 on the same row as Next.
        btnCant.FitWidth(150);
        btnCant.Location = new Point(116, btnNext.Top);
        Controls.Add(btnCant);
        btnCant.Click += async (_, _) => await CantSendAsync();
        watch.Tick += (_, _) => Watch();
        // Closing the window during a wait means "I'll deal with this later", not "cancel it":
        // a queued send still goes once the patient approves.
        FormClosing += (_, e) =>
        {
            // Reads the saved copy because a queue made through the cloud client may be newer than
            // local, and falls back to local when nothing is saved.
            var saved = cloud.RecordsOut?.Find(local.RequestId) ?? local;
            if (saved.QueuedAt != null && saved.SentAt == null && Result.Length == 0)
            {
                Result = "Records for " + Patient + " will be sent automatically once the patient approves.";
                DialogResult = DialogResult.OK;
            }
        };
        FormClosed += (_, _) =>
        {
            // The watcher and the timer are disposed only here; Build just stops and replaces
            // them.
            watcher?.Dispose();
            watch.Dispose();
        };
        // Reopens at the saved step by name, or goes straight to Finish if the records have
        // already gone.
        Shown += (_, _) => Show(RecordsOutSteps.Index(local.SentAt != null ? "finish" : local.Step));
    }

    // --- helpers ---

    private RecordsConsentAnswers? Answers => local.Answers;
    /// <summary>
    /// Used inside sentences, so an unnamed patient reads naturally.
    /// </summary>
    private string Patient => local.PatientName.Length > 0 ? local.PatientName : "the patient";

    /// <summary>
    /// Converts a UTC time to local time for display, such as the time the SMS was sent.
    /// </summary>
    private static string When(DateTime t) => t.ToLocalTime().ToString("d MMM h:mm tt");

    /// <summary>
    /// Returns null when the date of birth can't be parsed, and callers then show the raw text or
    /// skip the row.
    /// </summary>
    private static string? Dob(string? iso, string format = "d MMMM yyyy") => RecordsApprovalCheck.ParseDob(iso) is { } d
        ? d.ToString(format) : null;

    /// <summary>
    /// Adds an "s" for anything but one: Plural(1, "file") gives "1 file", and Plural(0, "file")
    /// gives "0 files".
    /// </summary>
    private static string Plural(int n, string one) => $"{n} {one}{(n == 1 ? "" : "s")}";

    /// <summary>
    /// Stores the step name with the record and takes back whatever the cloud client returns as the
    /// new working copy.
    /// </summary>
    private void Save(string stepName) => local = cloud.SaveRecordsOut(local with { Step = stepName });

    /// Re-read the saved copy, so changes made elsewhere are not overwritten by saving what this
    /// form last loaded.
    private void PickUpSaved() => local = local.KeepingFrom(cloud.RecordsOut?.Find(local.RequestId));

    // --- the steps ---

    protected override void Build(int i)
    {
        // Every step starts clean: the folder watcher, the timer and any progress bar from the
        // previous step are dropped before the new controls are made.
        watcher?.Dispose();
        watcher = null;
        watch.Stop();
        bar = null;
        // Re-reads the saved copy before drawing, so each step reflects sends, approvals or
        // overrides made while another step was showing.
        PickUpSaved();
        btnCant.Visible = local.SentAt == null && local.DeclinedAt == null;
        switch (i)
        {
            case 0: BuildRequest(); break;
            case 1: BuildPatient(); break;
            case 2: BuildExport(); break;
            case 3: BuildReview(); break;
            case 4: BuildSend(); break;
            // Any index past 4 draws Finish.
            default: BuildFinish(); break;
        }
    }

    /// <summary>
    /// Leaves 8 pixels of the body's width spare on the right.
    /// </summary>
    private int Wide => body.ClientSize.Width - 8;

    /// One read-only card of labelled facts. Long values wrap, so an address or a name never
    /// needs horizontal scrolling. Rows with nothing to show are skipped.
    private Card Fields(int x, int y, int w, string? heading, params (string Label, string Value)[] rows)
    {
        var card = new Card { Fill = Color.White, Border = Look.Line, Radius = 10, Location = new Point(x, y) };
        var top = 12;
        if (heading != null)
        {
            card.Controls.Add(new Label
            {
                Text = heading, Font = Look.Field, ForeColor = Look.Navy, BackColor = Color.White,
                AutoSize = true, Location = new Point(14, top), UseMnemonic = false
            });
            top += 28;
        }
        foreach (var (label, text) in rows.Where(r => !string.IsNullOrWhiteSpace(r.Value)))
        {
            card.Controls.Add(new Label
            {
                Text = label, ForeColor = Look.Slate, BackColor = Color.White,
                Location = new Point(14, top), Size = new Size(118, 20), UseMnemonic = false
            });
            // The value column starts at x 136 and keeps a 14-pixel right margin. On a card 360
            // wide, a value gets 210 pixels and wraps within them.
            var width = w - 136 - 14;
            var value = new Label
            {
                Text = text, Font = Look.Field, ForeColor = Look.Ink, BackColor = Color.White,
                Location = new Point(136, top), UseMnemonic = false
            };
            // Measures the wrapped height at that width, so a long address makes its row taller
            // and never runs past the card.
            value.Size = new Size(width, TextRenderer.MeasureText(value.Text, value.Font,
                new Size(width, 0), TextFormatFlags.WordBreak).Height + 2);
            card.Controls.Add(value);
            top = value.Bottom + 6;
        }
        // The card fits its last row. With no heading and no rows it is 18 pixels high.
        card.Size = new Size(w, top + 6);
        body.Controls.Add(card);
        return card;
    }

    /// Two cards side by side, sharing the row at the same height.
    private int Columns(int y, Func<int, int, Card> left, Func<int, int, Card> right)
    {
        // Splits the width with a 12-pixel gap. For Wide 700 each card is 344 wide, and the right
        // one starts at x 356.
        var half = (Wide - 12) / 2;
        var first = left(0, half);
        var second = right(half + 12, half);
        // The builders receive their own top but are moved here, so both cards share one top edge
        // and the taller card's height.
        first.Top = second.Top = y;
        first.Height = second.Height = Math.Max(first.Height, second.Height);
        return first.Bottom;
    }

    /// The patient card at the top of the Request step.
    private int PatientCard(int y)
    {
        var card = new Card { Fill = Look.Soft, Border = Look.Line, Radius = 10,
            Bounds = new Rectangle(0, y, Wide, 62) };
        card.Controls.Add(new Label
        {
            Text = "Patient", ForeColor = Look.Slate, BackColor = Look.Soft, AutoSize = true,
            Location = new Point(14, 8)
        });
        card.Controls.Add(new Label
        {
            Text = local.PatientName.Length > 0 ? local.PatientName : "In the request PDF",
            Font = Look.Section, ForeColor = Look.Navy, BackColor = Look.Soft, AutoSize = true,
            Location = new Point(14, 28), UseMnemonic = false
        });
        // The date of birth sits at Wide/2 + 6. That is where the right-hand card of Columns
        // starts, so it lines up with the cards below it (356 when Wide is 700).
        if (Dob(local.PatientDob, "d MMMM yyyy") is { } born)
        {
            card.Controls.Add(new Label
            {
                Text = "Date of birth", ForeColor = Look.Slate, BackColor = Look.Soft, AutoSize = true,
                Location = new Point(Wide / 2 + 6, 8)
            });
            card.Controls.Add(new Label
            {
                Text = born, Font = Look.Section, ForeColor = Look.Navy, BackColor = Look.Soft,
                AutoSize = true, Location = new Point(Wide / 2 + 6, 28)
            });
        }
        body.Controls.Add(card);
        return card.Bottom;
    }

    private void BuildRequest()
    {
        SetNext("Next: Confirm patient");
        var m = local.Data?.Request;
        var y = PatientCard(0) + 10;
        // Any scope other than "summary" is shown as all records.
        var scope = local.Scope == "summary" ? "A health summary" : "All records";
        // An urgent request shows the reason given in the consent answers in brackets, when one
        // was given.
        var urgent = local.Urgent
            ? "Urgent: within 7 days" + (Answers?.Scope.Reason is { Length: > 0 } r ? $" ({r})" : "")
            : "Not urgent";
        // Rows whose value is null or blank are skipped by Fields. A missing request PDF therefore
        // drops the Request row, and an empty practitioner drops that row.
        y = Columns(y,
            (x, w) => Fields(x, y, w, "Requesting practice",
                ("Practice", local.FromPractice), ("Practitioner", local.Practitioner),
                ("Provider number", local.ProviderNumber),
                ("Phone", PhoneText.Display(local.FromPhone))),
            (x, w) => Fields(x, y, w, "Records requested",
                ("Send", scope), ("Urgency", urgent),
                ("Request", local.RequestPdfPath is { } p && File.Exists(p) ? "Request and consent PDF" : null))) + 10;
        var notes = new List<string>();
        if (m?.CheckWords is { Length: > 0 } words) notes.Add(RecordsConsentPdf.CheckedBy(local.FromPractice, words));
        if (Answers is { } a) notes.Add($"Consent signed by {a.Signature.Name} on {a.SignedAt.ToLocalTime():d MMMM yyyy}.");
        notes.Add("You confirm the patient and prepare the records. ZensaVik then asks the patient by SMS, and sends once they approve.");
        // Requests without structured data carry their details only in the PDF, so this note is
        // put first.
        if (local.Data == null)
            notes.Insert(0, "This request is from an older ZensaVik: the patient's details are only in the request PDF.");
        y = InfoCard(y, "\uEA18", "Checks so far", string.Join("\n", notes)).Bottom + 10;
        var open = new PillButton("View request && consent", false, "\uE8A5")
        { Location = new Point(0, y), Height = 34 };
        // Disabled when there is no PDF path or the file is no longer on disk.
        open.Enabled = local.RequestPdfPath is { } pdf && File.Exists(pdf);
        open.FitWidth(200);
        open.Click += (_, _) => Open(local.RequestPdfPath);
        body.Controls.Add(open);
    }

    private void BuildPatient()
    {
        // The patient's details come from one of three places: the consent answers, details typed
        // in by staff from a paper consent, or only the request PDF.
        var p = Answers?.Patient;
        int bottom;
        if (p != null)
        {
            // Joins first name, other names and surname, leaving out blank other names so no
            // double space appears.
            var name = (p.FirstName + " " + (string.IsNullOrWhiteSpace(p.OtherNames) ? "" : p.OtherNames + " ") + p.Surname).Trim();
            var a = p.Address;
            // State and postcode are trimmed together, so a missing state leaves just the
            // postcode. Blank parts are dropped before joining with commas.
            var addr = a == null ? "" : string.Join(", ", new[] { a.Street, a.Suburb, (a.State + " " + a.Postcode).Trim() }
                .Where(x => !string.IsNullOrWhiteSpace(x)));
            bottom = Columns(0,
                (x, w) => Fields(x, 0, w, null,
                    ("Name", name), ("Date of birth", Dob(p.DateOfBirth) ?? p.DateOfBirth)),
                (x, w) => Fields(x, 0, w, null,
                    ("Address", addr.Length > 0 ? addr : "Not given"),
                    ("Mobile", p.Phone is { Length: > 0 } ? p.Phone : "Not given"))) + 4;
            // Children named in the consent are listed on their own line under the cards.
            if (Answers.Children is { Count: > 0 } kids)
                bottom = Say("Children under 14: " + string.Join(", ", kids.Select(k => k.Name)),
                    bottom, 22, false, Look.Slate).Bottom;
        }
        else if (local.PatientEnteredByStaff)
        {
            bottom = Columns(0,
                (x, w) => Fields(x, 0, w, null,
                    ("Name", local.PatientName), ("Date of birth", Dob(local.PatientDob) ?? local.PatientDob)),
                (x, w) => Fields(x, 0, w, null,
                    ("Consent", "Signed on paper"), ("Details from", local.FromPractice))) + 4;
            bottom = Say("The signed paper consent is in the request PDF.",
                bottom, 22, false, Look.Slate).Bottom;
        }
        else
            bottom = InfoCard(0, "\uE8A5", "The patient's details are in the request PDF",
                "Open it from the Request step.").Bottom;
        bottom = Say("Find them in your practice software. Is it the same patient?",
            bottom + 8, 24, bold: true).Bottom + 2;
        // A patient matched on an earlier visit starts as "same". A choice made during this visit
        // is kept.
        match ??= local.MatchedAt != null ? "same" : null;
        (string Value, string Title, string Line, string Glyph)[] options =
        [
            ("same", "Same patient", "The details match your records", "\uE73E"),
            ("differ", "Details don't match", "One or more details are different", "\uE7BA"),
            ("not_ours", "Patient not found", "You can't find them in your records", "\uE721")
        ];
        for (var i = 0; i < options.Length; i++)
        {
            var (value, title, line, glyph) = options[i];
            var card = new OptionCard
            {
                Title = title, Line = line, Glyph = glyph, Selected = match == value,
                Font = Font, Bounds = new Rectangle(0, bottom, Wide, 46)
            };
            // Choosing an option redraws this step, so the mobile box or the warning matching the
            // choice appears.
            card.Chosen += () => { match = value; Show(1); };
            body.Controls.Add(card);
            bottom += 50;
        }
        // Next is enabled only for "same" and "not_ours". "differ" leaves it disabled until the
        // staff member picks one of those two.
        SetNext(match == "not_ours" ? "Can't send these records" : "Next: Export",
            match is "same" or "not_ours");
        btnCant.Visible = match != "not_ours" && local.SentAt == null && local.DeclinedAt == null;
        if (match == "same")
        {
            // The patient's approval is asked for by SMS to this mobile.
            var mobile = new Label
            {
                Text = "Mobile on your file, for the patient's approval", Font = Look.Field, ForeColor = Look.Navy,
                Location = new Point(0, bottom + 4), AutoSize = true
            };
            mobile.Height = TextRenderer.MeasureText(mobile.Text, mobile.Font).Height;
            // The box's name is how NextAsync finds it to read the mobile, so the two names must
            // stay the same.
            var input = new TextBox
            {
                Name = "mobile", Location = new Point(0, mobile.Bottom + 4), Size = new Size(220, 26),
                Text = local.Mobile != null ? Mobile.Display(local.Mobile) : "",
                AccessibleName = "Mobile on your file"
            };
            body.Controls.AddRange([mobile, input]);
        }
        else if (match == "differ")
            Say($"Nothing can be sent until it's the same patient. Check the name, date of birth and address against your file. Unsure? Call {local.FromPractice} on {PhoneText.Display(local.FromPhone)}. If it isn't them, choose Patient not found.",
                bottom + 4, 44, false, Look.WarnInk);
        else if (match == "not_ours")
            Say("Search again by name and date of birth. Still not found? Choose Can't send these records, and " + local.FromPractice + " is told they aren't your patient.",
                bottom + 4, 44, false, Look.WarnInk);
    }

    /// <summary>
    /// Used by the "send the SMS again" link, which passes the Next button to disable during the
    /// request. On success the current step is redrawn from the updated record.
    /// </summary>
    private async Task AskAsync(Control button)
    {
        button.Enabled = false;
        Status("Sending the SMS...");
        try
        {
            local = await cloud.AskApprovalAsync(local, CancellationToken.None);
            Show(step);
            Status("SMS sent.");
        }
        catch (Exception ex) when (ex is CloudException or HttpRequestException)
        {
            Status(ex.Message, true);
            button.Enabled = true;
        }
    }

    private async Task OverrideAsync()
    {
        // The dialog is told when the patient declined or the date of birth didn't match. A null
        // answer means the staff member cancelled, and nothing changes.
        var choice = OverrideBox.Ask(this, local.ApprovalOutcome is "declined" or "dob_mismatch");
        if (choice == null) return;
        try
        {
            // Only cloud errors are shown in the status line here.
            local = await cloud.OverrideApprovalAsync(local, choice.Value.Reason, choice.Value.Note, choice.Value.DobChecked, CancellationToken.None);
            Show(step);
        }
        catch (CloudException ex) { Status(ex.Message, true); }
    }

    private void BuildExport()
    {
        var y = Say(local.Scope == "summary"
            ? "Export a health summary."
            : "Export all the patient's records.", 0, 24, bold: true).Bottom + 2;
        // The guidance depends on both this practice's software and the software the requesting
        // practice reported. Without the latter, the generic lines below are shown.
        var software = ClinicalSoftware.Clean(settings.ClinicalSoftware);
        var requested = ClinicalSoftware.Clean(local.Data?.Request.Software);
        if (requested != null)
        {
            // The requesting practice's product is named only when this practice's software is
            // known too.
            if (software != null && ClinicalSoftware.Product(requested) is { } product)
                y = Say(local.FromPractice + " uses " + product + ".", y, 22, false, Look.Slate).Bottom;
            var guidance = RecordsExportGuidance.For(software, requested, local.FromPractice);
            foreach (var line in guidance.Lines)
                y = Say(line, y, 22).Bottom;
            var x = 0;
            foreach (var help in guidance.Links)
            {
                var link = new LinkLabel
                {
                    Text = help.Label, Location = new Point(x, y + 2), AutoSize = true, UseMnemonic = false
                };
                link.LinkClicked += (_, _) =>
                {
                    try { Shell.OpenUrl(help.Url); }
                    catch (Exception ex) { Diag.Warn("Couldn't open a help article", ex); }
                };
                body.Controls.Add(link);
                // Help links run left to right on one row, each 16 pixels after the previous one.
                x += link.PreferredWidth + 16;
            }
            // The row of links takes 24 pixels only when there is at least one link.
            if (guidance.Links.Count > 0) y += 24;
        }
        else
        {
            y = Say("Best Practice: File > Export patient, as XML. Or a PDF health summary from the patient's record.",
                y, 22).Bottom;
            y = Say("Other software: export the patient's record as XML or PDF.",
                y, 22).Bottom;
        }
        y += 8;
        var open = new PillButton("Open export folder", false, "\uE8A5")
        { Location = new Point(0, y), Size = new Size(190, 34) };
        var add = new PillButton("Add files...") { Location = new Point(198, y), Size = new Size(130, 34) };
        var hintLabel = new Label
        {
            Location = new Point(342, y + 8), AutoSize = true, ForeColor = Look.Slate,
            Text = "Files saved in the export folder are added here."
        };
        body.Controls.AddRange([open, add, hintLabel]);
        y += 44;
        // The list fills the rest of the body, but is never shorter than 128 pixels.
        var cards = new CardList
        {
            Bounds = new Rectangle(0, y, Wide, Math.Max(128, body.ClientSize.Height - y - 4)),
            BackColor = Color.White, AccessibleName = "Files to send"
        };
        var empty = new Label
        {
            Bounds = new Rectangle(0, y + 24, Wide, 24), ForeColor = Look.Muted, BackColor = Color.White,
            TextAlign = ContentAlignment.MiddleCenter,
            Text = "No files yet. Export them to the folder, or choose Add files."
        };
        body.Controls.Add(empty);
        body.Controls.Add(cards);
        // The empty-list message is laid over the top of the list, and Refill shows it only when
        // there are no items.
        empty.BringToFront();
        // Rebuilds the list from local.Files, and enables Next only when there is something to
        // send. Files already sent are marked as sent and have no Remove action.
        void Refill()
        {
            cards.BeginUpdate();
            cards.Items.Clear();
            foreach (var f in local.Files ?? new List<RecordsOutFile>())
                cards.Items.Add(new CardItem
                {
                    Title = f.Name, Line = f.Type.ToUpperInvariant() + "  ·  " + DataHygiene.Size(f.Bytes), Tag = f,
                    Status = f.SentAt != null ? "Sent" : "Added",
                    Tone = f.SentAt != null ? Tone.Good : Tone.Calm,
                    Action = f.SentAt == null ? "Remove" : ""
                });
            cards.EndUpdate();
            empty.Visible = cards.Items.Count == 0;
            SetNext("Next: Review", local.ToSend.Count > 0);
        }
        cards.ActionClicked += item =>
        {
            // Removing goes through the cloud client, which returns the updated record, and both
            // Review ticks go back to the saved checked flag.
            local = cloud.RemoveRecordsOutFile(local, (RecordsOutFile)item.Tag!);
            rightPatient = rightDocs = local.FilesChecked;
            Refill();
        };
        // One menu is shared by all items and refilled for the item clicked.
        var more = new ContextMenuStrip { ShowImageMargin = false };
        cards.MoreClicked += (item, at) =>
        {
            var f = (RecordsOutFile)item.Tag!;
            more.Items.Clear();
            more.Items.Add("&Open").Click += (_, _) => Open(f.Path);
            more.Items.Add("&Show in folder").Click += (_, _) =>
            {
                // Any failure to start Explorer is ignored.
                try { System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + f.Path + "\""); }
                catch { }
            };
            more.Show(cards, at);
        };
        // Used for both the automatic first opening and the button, which differ only in the
        // status wording.
        void Reveal(bool first)
        {
            if (local.ExportFolder == null) return;
            // Creates the folder first, so opening or pasting the path never points at a folder
            // that doesn't exist.
            Directory.CreateDirectory(local.ExportFolder);
            // Copy the path too, to paste into the software's export dialog.
            try { Clipboard.SetText(local.ExportFolder); }
            catch (Exception ex) { Diag.Warn("Couldn't copy the folder path", ex); }
            Open(local.ExportFolder);
            Status((first ? "The export folder is open" : "Folder opened") +
                ", and its path copied: paste it into your software's export dialog.");
        }
        open.Click += (_, _) => Reveal(false);
        add.Click += (_, _) =>
        {
            using var dialog = new OpenFileDialog
            {
                Multiselect = true, Title = "Add files", Filter = "Records (*.xml;*.pdf)|*.xml;*.pdf|All files (*.*)|*.*"
            };
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            AddFiles(dialog.FileNames);
            Refill();
        };
        // Watch the folder and add each new file a moment after it appears, without a keypress.
        if (local.ExportFolder != null)
        {
            Directory.CreateDirectory(local.ExportFolder);
            try
            {
                // Picks up files already in the folder, for example ones exported while this step
                // was not showing, before watching for new ones.
                var seen = RecordsOutExport.NewFiles(local, Directory.EnumerateFiles(local.ExportFolder));
                if (seen.Count > 0) AddFiles(seen);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            { Diag.Warn("Couldn't look in the export folder", ex); }
            // Events are raised on the form's thread through SynchronizingObject, so the handlers
            // can touch controls directly.
            watcher = new FileSystemWatcher(local.ExportFolder) { IncludeSubdirectories = false, EnableRaisingEvents = true, SynchronizingObject = this };
            async void Settled(string path)
            {
                // Waits 1.5 seconds so the exporting program can finish writing. The check
                // afterwards drops a file that has since gone, and stops if the form closed or the
                // step changed during the wait.
                await Task.Delay(1500);
                if (IsDisposed || step != 2) return;
                if (File.Exists(path) && RecordsOutExport.Wanted(local, path))
                {
                    AddFiles([path]);
                    Refill();
                }
            }
            watcher.Created += (_, e) => Settled(e.FullPath);
            // A file that arrives by a rename inside the folder is caught as well as one that is
            // newly created.
            watcher.Renamed += (_, e) => Settled(e.FullPath);
        }
        Refill();
        // The folder is opened automatically only once per window, and only when there are no
        // files to send yet.
        if (!exportOpened && local.ToSend.Count == 0)
        {
            // Open the export folder the first time the step has no files.
            exportOpened = true;
            Reveal(true);
        }
    }

    private void AddFiles(IEnumerable<string> paths)
    {
        // Limits are fetched once and applied to every file in this batch.
        var limits = cloud.RecordsOutLimits(local);
        var refused = new List<string>();
        foreach (var path in paths)
        {
            var inner = local;
            // The record is passed by ref so each addition builds on the one before. A non-null
            // result is the reason that file was refused.
            var note = cloud.AddRecordsOutFile(ref inner, path, limits);
            local = inner;
            if (note != null) refused.Add(note);
        }
        rightPatient = rightDocs = local.FilesChecked; // a fresh file means looking at it again
        // Shows at most the first two refusal notes as an error, and clears the status line when
        // nothing was refused.
        Status(refused.Count == 0 ? "" : string.Join(" ", refused.Take(2)), refused.Count > 0);
    }

    /// Whether the export folder has already been opened for the staff member.
    private bool exportOpened;

    private void BuildReview()
    {
        var files = local.ToSend;
        var y = Columns(0,
            (x, w) => Fields(x, 0, w, null,
                ("Patient", local.PatientName.Length > 0 ? local.PatientName : "See the request"),
                ("Date of birth", Dob(local.PatientDob))),
            (x, w) => Fields(x, 0, w, null,
                ("Sending to", local.FromPractice), ("Practitioner", local.Practitioner ?? "Not named"))) + 10;
        var tiles = new FlowLayoutPanel
        {
            Bounds = new Rectangle(0, y, Wide, 172), FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false, AutoScroll = true, BackColor = Color.White,
            AccessibleName = "Files to send"
        };
        body.Controls.Add(tiles);
        var refused = 0;
        var pictures = new List<(PictureBox Box, string Path)>();
        // Each tile returns the outcome of its patient check, and files that name someone else are
        // counted for the warning below.
        foreach (var f in files)
        {
            var (tile, box, outcome) = PreviewTile(f);
            tiles.Controls.Add(tile);
            pictures.Add((box, f.Path));
            if (outcome == RecordsFilePeek.Outcome.Differs) refused++;
        }
        y = tiles.Bottom + 8;
        var kind = local.Scope == "summary" ? "a health summary" : "all the patient's records";
        // Each tick calls ReviewNext, so Send becomes available as soon as both are set.
        Confirm(y, "These are " + Patient + "'s records, and only theirs",
            "Checked by you, with the time.", rightPatient, on => { rightPatient = on; ReviewNext(); });
        Confirm(y + 60, "They're what was asked for: " + kind,
            files.Count == 1 ? "1 file." : $"{files.Count} files.", rightDocs,
            on => { rightDocs = on; ReviewNext(); });
        ReviewNext();
        // The override link appears only while sending is not yet allowed.
        if (!local.MaySend)
        {
            var change = new LinkLabel
            {
                Text = "Patient here, or no mobile? Override...", AutoSize = true,
                Location = new Point(0, y + 124), LinkColor = Look.AccentInk, LinkBehavior = LinkBehavior.HoverUnderline
            };
            change.LinkClicked += async (_, _) => await OverrideAsync();
            body.Controls.Add(change);
        }
        if (refused > 0)
            Status(refused == 1
                ? "A file names someone else. Open it and check before you send."
                : $"{refused} files name someone else. Open them and check before you send.", true);
        // Fill the thumbnails in after the step is shown, so the review opens straight away.
        BeginInvoke(async () =>
        {
            foreach (var (box, path) in pictures)
            {
                if (IsDisposed || step != 3) return;
                await Task.Yield();
                if (Thumbnails.For(path, 128) is { } image && !box.IsDisposed) box.Image = image;
            }
        });
    }

    /// Send becomes available only once both ticks are in place.
    private void ReviewNext()
    {
        // Tick callbacks can fire after the step has changed, and must not relabel Next on another
        // step.
        if (step != 3) return;
        var count = local.ToSend.Count;
        // Reads "Send 2 files" when sending is allowed, and otherwise offers to send once the
        // patient approves.
        var text = local.MaySend ? "Send " + Plural(count, "file") : "Send once the patient approves";
        SetNext(text, count > 0 && rightPatient && rightDocs);
    }

    /// One file's tile: a thumbnail, its name and size, and for an XML export the patient it
    /// names, checked against the request.
    private (Card Tile, PictureBox Box, RecordsFilePeek.Outcome Check) PreviewTile(RecordsOutFile f)
    {
        var tile = new Card
        {
            Fill = Color.White, Border = Look.Line, Radius = 10, Size = new Size(232, 160),
            Margin = new Padding(0, 0, 10, 0)
        };
        var box = new PictureBox
        {
            Bounds = new Rectangle(12, 12, 64, 80), SizeMode = PictureBoxSizeMode.Zoom,
            BackColor = Look.Soft
        };
        var name = new Label
        {
            Text = f.Name, Font = Look.Field, ForeColor = Look.Navy, BackColor = Color.White,
            Bounds = new Rectangle(86, 12, 136, 40), AutoEllipsis = true, UseMnemonic = false
        };
        var meta = new Label
        {
            Text = f.Type.ToUpperInvariant() + "  ·  " + DataHygiene.Size(f.Bytes), ForeColor = Look.Slate,
            BackColor = Color.White, Bounds = new Rectangle(86, 54, 136, 20)
        };
        // Who the file is about, read from an XML export rather than from the filename.
        var check = RecordsFilePeek.Outcome.NotFound;
        string verdict = "Open it to check the patient";
        Color verdictInk = Look.Slate;
        // Only XML exports are read for the patient they name. Other files keep the neutral "open
        // it to check" line and the NoCheck outcome.
        if (f.Type == "xml")
        {
            var about = RecordsFilePeek.Xml(f.Path);
            // The patient named in the file is compared with the first name, surname and date of
            // birth on the request.
            check = RecordsFilePeek.Compare(about, local.PatientFirstName, local.PatientSurname,
                local.PatientDob);
            var (words, allows, agrees) = RecordsFilePeek.Words(check, about);
            verdict = words;
            // The first flag takes precedence for the warning colour, then the second for the good
            // colour, and otherwise neutral.
            verdictInk = allows ? Look.WarnInk : agrees ? Look.Good : Look.Slate;
        }
        var mark = new Label
        {
            Text = check == RecordsFilePeek.Outcome.Differs ? "\uE7BA"
                : check == RecordsFilePeek.Outcome.Matches ? "\uE73E" : "\uE946",
            Font = Look.Icons(10), ForeColor = verdictInk, BackColor = Color.White, AutoSize = true,
            Location = new Point(12, 102)
        };
        var line = new Label
        {
            Text = verdict, ForeColor = verdictInk, BackColor = Color.White,
            Bounds = new Rectangle(32, 100, 192, 36), UseMnemonic = false
        };
        var open = new LinkLabel
        {
            Text = "Open", AutoSize = true, Location = new Point(12, 134), BackColor = Color.White,
            LinkColor = Look.AccentInk, LinkBehavior = LinkBehavior.HoverUnderline, AccessibleName = "Open " + f.Name
        };
        open.LinkClicked += (_, _) => Open(f.Path);
        // The picture opens the file too.
        box.Cursor = Cursors.Hand;
        box.Click += (_, _) => Open(f.Path);
        tile.Controls.AddRange([box, name, meta, mark, line, open]);
        // The picture box is returned so the Review step can fill in the thumbnail later.
        return (tile, box, check);
    }

    // --- sending and the wait ---

    /// The state the Send step last showed. When the state changes under the open window, the
    /// next look redraws the step.
    private string? shownState;
    /// <summary>
    /// The cloud's in-flight send counts as "sending" only when it belongs to this request.
    /// </summary>
    private string CurrentState() => RecordsAutoSend.State(local, null,
        cloud.RecordsOutSending == local.RequestId, DateTime.UtcNow);
    private ProgressBar? bar;
    private Label? barText;

    private void BuildSend()
    {
        var files = local.ToSend.Count;
        var filesText = Plural(files, "file");
        // Remembers the state that was drawn, so Watch can tell when it changes.
        var state = shownState = CurrentState();
        var asked = local.ApprovalAskedAt != null;
        Color? tone = null, toneInk = null;
        string glyph = "\uE823", headline, detail;
        if (state == "sending")
        {
            lblStep.Text = "Sending the records"; glyph = "\uE724"; headline = "Encrypting and uploading";
            detail = "Each file is encrypted on this PC so only the staff member who asked can open it.";
            SetNext("Sending...", false);
        }
        else if (state == "declined")
        {
            lblStep.Text = "The patient didn't approve"; tone = Look.WarnTint; toneInk = Look.Warn;
            detail = "Tell the practice you can't send these records.";
            headline = "Nothing will be sent"; glyph = "\uE7BA";
            SetNext("Send " + filesText, false);
        }
        else if (state == "dob_mismatch")
        {
            lblStep.Text = "Date of birth didn't match"; tone = Look.WarnTint; toneInk = Look.Warn;
            detail = "Call the patient. If they confirm, override.";
            headline = "Nothing will be sent"; glyph = "\uE7BA";
            SetNext("Send " + filesText, false);
        }
        else if (state == "expired")
        {
            lblStep.Text = "The request has closed";
            var closed = $"Call {local.FromPractice} on {PhoneText.Display(local.FromPhone)} if they still need the records.";
            tone = Look.WarnTint; toneInk = Look.Warn; detail = closed;
            headline = "Nothing was sent"; glyph = "\uE7BA";
            SetNext("Send " + filesText, false);
        }
        else if (state == "error")
        {
            lblStep.Text = "Couldn't send";
            // A send that failed after being queued needs nothing more from the staff member. Next
            // is enabled only when nothing is queued.
            var fix = local.QueuedAt == null ? "Fix it, then try again." : "Closing this window doesn't cancel it.";
            tone = Look.WarnTint; toneInk = Look.Warn; detail = fix;
            headline = local.SendProblem ?? ""; glyph = "\uE7BA";
            SetNext(local.MaySend ? "Try again: send " + filesText : "Send once the patient approves",
                local.QueuedAt == null);
        }
        else if (local.MaySend)
        {
            lblStep.Text = "Send the records";
            (tone, toneInk, headline) = local.Override != null
                ? (Look.WarnTint, Look.Warn, "The patient's approval was overridden")
                : (Look.GoodTint, Look.Good, "The patient approved");
            detail = (local.Override != null ? $"By {local.OverrideBy}. " : "")
                + "Each file is encrypted on this PC so only the staff member who asked can open it.";
            glyph = local.Override != null ? "\uE7BA" : "\uE73E";
            SetNext("Send " + filesText);
        }
        else
        {
            lblStep.Text = "Waiting for the patient's approval";
            headline = "Your records are ready and will be sent automatically once the patient approves.";
            // Only the last three digits of the mobile are shown. A mobile shorter than three
            // characters shows none.
            var mobile = local.Mobile is { Length: >= 3 } m ? m[^3..] : "";
            detail = state == "waiting" && asked
                ? $"SMS sent to the mobile ending {mobile}, {When(local.ApprovalAskedAt!.Value)}. If they haven't answered in 2 days, ZensaVik reminds them once. You can close this window: it doesn't cancel the send."
                : "Choose Send once the patient approves. ZensaVik sends them the SMS.";
            // While waiting, Next just closes the window. The closing handler then reports that
            // the queued send will still go.
            if (state == "waiting") SetNext("&Close");
            else SetNext("Send once the patient approves");
        }
        var y = InfoCard(0, glyph, headline ?? "", detail, tone, toneInk).Bottom + 10;
        // Patient and files on the left, the receiving practice on the right.
        y = Columns(y,
            (x, w) => Fields(x, y, w, null, ("Patient", local.PatientName.Length > 0 ? local.PatientName : "See the request"),
                ("Files ready", filesText)),
            (x, w) => Fields(x, y, w, null, ("Receiving practice", local.FromPractice),
                ("Practitioner", local.Practitioner ?? "Not named"))) + 12;
        y = Ticks(y, state) + 10;
        if (state == "sending")
        {
            // The bar is filled in by UpdateBar on each timer tick until the state changes.
            bar = new ProgressBar { Maximum = 100, Bounds = new Rectangle(0, y, Wide, 16) };
            barText = new Label { Bounds = new Rectangle(0, y + 20, Wide, 22), ForeColor = Look.Slate };
            body.Controls.AddRange([bar, barText]);
            UpdateBar();
        }
        else if (!local.MaySend && local.SentAt == null)
        {
            // Links along one row: check for the patient's answer, ask again, or override.
            var x = 0;
            // Each link is disabled while its action runs. It is enabled again only if it still
            // exists, because the action may have redrawn the step and disposed it.
            void Link(string text, Func<Task> act)
            {
                var link = new LinkLabel
                {
                    Text = text, AutoSize = true, Location = new Point(x, y), LinkColor = Look.AccentInk,
                    LinkBehavior = LinkBehavior.HoverUnderline
                };
                link.LinkClicked += async (_, _) =>
                {
                    link.Enabled = false;
                    await act();
                    if (!link.IsDisposed) link.Enabled = true;
                };
                body.Controls.Add(link);
                x += TextRenderer.MeasureText(text, link.Font).Width + 24;
            }
            // "Check now" is offered only after the SMS was sent, while there is no answer, and
            // while the state is "none" or "waiting".
            if (asked && local.ApprovalOutcome == null && state is "none" or "waiting")
                Link("Check for the patient's answer now", async () =>
                {
                    await checkNow();
                    Watch();
                });
            // "Send the SMS again" is offered after a first SMS, unless the patient approved or
            // the request has closed.
            if (asked && local.ApprovalOutcome is not "approved" && state != "expired")
                Link("Send the SMS again", () => AskAsync(btnNext));
            if (state != "expired" && local.ApprovalOutcome is not "approved")
                Link("Override...", OverrideAsync);
        }
        // Started on every build of this step. Watch stops the timer when the step is left.
        watch.Start();
    }

    /// The four ticks: patient confirmed, files checked, the patient's approval, and sending.
    private int Ticks(int y, string state)
    {
        // An override takes precedence over the patient's answer. Any answer other than "approved"
        // is shown as not approved.
        var overridden = local.Override != null;
        (string Glyph, string Text, Color Ink) asked = overridden ? ("\uE73E", "Approval overridden", Look.Warn)
            : local.ApprovalOutcome == "approved" ? ("\uE73E", "Patient approved", Look.Good)
            : local.ApprovalOutcome != null ? ("\uE7BA", "Not approved", Look.Warn)
            : ("\uE823", "Patient's approval", Look.Accent);
        (string Glyph, string Text, Color Ink) last = state == "sent" ? ("\uE73E", "Sent", Look.Good)
            : state == "sending" ? ("\uE823", "Sending", Look.Accent)
            : state == "error" ? ("\uE7BA", "Not sent yet", Look.Warn)
            : ("\uEA3A", "Send", Look.Muted);
        (string Glyph, string Text, Color Ink)[] ticks =
        {
            (local.MatchedAt != null ? ("\uE73E", "Patient confirmed", Look.Good) : ("\uEA3A", "Patient confirmed", Look.Muted)),
            (local.FilesChecked ? ("\uE73E", "Files checked", Look.Good) : ("\uEA3A", "Files checked", Look.Muted)),
            asked,
            last
        };
        var x = 0;
        foreach (var (glyph, text, ink) in ticks)
        {
            var icon = new Label
            {
                Text = glyph, Font = Look.Icons(11), ForeColor = ink, AutoSize = true,
                Location = new Point(x, y + 3)
            };
            var label = new Label
            {
                Text = text, ForeColor = Look.Ink, AutoSize = true, Location = new Point(x + 20, y),
                UseMnemonic = false
            };
            body.Controls.AddRange([icon, label]);
            // Each item takes a 20-pixel icon, its text width in the form font, and a 22-pixel
            // gap.
            x += 20 + TextRenderer.MeasureText(text, Font).Width + 22;
        }
        return y + 24;
    }

    private void UpdateBar()
    {
        if (bar == null) return;
        var (done, total, current) = cloud.RecordsOutProgress;
        // Counts the files finished before the one in progress, plus the progress through that
        // one, as a share of the total; done is the number of the file in progress. For file 2 of
        // 4 at half way, that is 1.5 / 4 × 100, shown as 37.
        bar.Value = total == 0 ? 0 : (int)Math.Min(100, (done - 1 + current) / Math.Max(1, total) * 100);
        barText!.Text = total == 0 ? "Starting..." : $"File {done} of {total}";
    }

    /// Each tick of the timer: picks up the saved request, moves on to Finish once it has been
    /// sent, and redraws the step if its state changed.
    private void Watch()
    {
        // Ticks arriving after the Send step is left stop the timer and do nothing else.
        if (step != 4 || IsDisposed) { watch.Stop(); return; }
        var saved = cloud.RecordsOut?.Find(local.RequestId);
        // Takes the saved copy as it stands, so a send finished by the cloud client in the
        // background shows up here.
        if (saved != null) local = saved;
        if (local.SentAt != null)
        {
            watch.Stop();
            Result = "Records sent to " + local.FromPractice + ".";
            Show(5);
            Status(local.SentAutomatically ? "Sent automatically once the patient approved. Add the note to the patient's file, then clean up."
                : "Sent. Add the note to the patient's file, then clean up.");
            return;
        }
        // Redraws only when the state changes, and otherwise just moves the progress bar, so the
        // step isn't rebuilt every 700 ms.
        if (CurrentState() != shownState) Show(4);
        else UpdateBar();
    }

    private void BuildFinish()
    {
        SetNext("&Clean up this PC");
        // The note includes the consent fingerprint from the cloud client.
        var note = RecordsOutNote.Text(local, CloudClient.ConsentFingerprint(local));
        var box = new TextBox
        {
            Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
            Text = note.Replace("\n", Environment.NewLine),
            Bounds = new Rectangle(0, 0, Wide, 190), BackColor = Look.Soft,
            AccessibleName = "Disclosure note"
        };
        var copy = new PillButton("Copy") { Location = new Point(0, 200), Size = new Size(100, 34) };
        var pdf = new PillButton(local.NotePdfPath != null && File.Exists(local.NotePdfPath) ? "Open PDF" : "Save PDF",
            true) { Location = new Point(108, 200), Size = new Size(120, 34) };
        copy.Click += (_, _) =>
        {
            try { Clipboard.SetText(box.Text); Status("Copied. Paste it into the patient's file."); }
            catch (Exception ex) { Status(ex.Message, true); }
        };
        // A PDF of the note: made the first time, then opened.
        pdf.Click += (_, _) =>
        {
            try
            {
                // The PDF is made only when there is no path or the file is gone, and it is opened
                // on every click.
                if (local.NotePdfPath == null || !File.Exists(local.NotePdfPath))
                    local = cloud.MakeRecordsOutNote(local);
                Open(local.NotePdfPath);
                pdf.Text = "Open PDF";
            }
            catch (Exception ex) when (ex is CloudException or IOException or UnauthorizedAccessException)
            {
                Status(ex.Message, true);
            }
        };
        body.Controls.AddRange([box, copy, pdf]);
        // This tick sets inFile, and clean-up refuses to run without it.
        Confirm(246, "The note and the request PDF are in the patient's file",
            "Clean up then deletes the export folder, the request and the patient's details from ZensaVik on this PC.", inFile, on => inFile = on);
    }

    // --- navigation ---

    protected override async Task NextAsync()
    {
        switch (step)
        {
            case 0:
                // Saving the next step's name means a window closed now reopens on Patient.
                Save("patient");
                Show(1);
                break;
            case 1:
                if (match == "not_ours") { await CantSendAsync("not_our_patient"); return; }
                // "differ" and no choice both stop here with an error. Only "same" goes on to be
                // recorded.
                if (match != "same") { Status(match == "differ" ? "Nothing can be sent until it's the same patient." : "Choose whether it's the same patient.", true); break; }
                // Reads the mobile box the Patient step added by name. An empty string is passed
                // when the box is not there.
                var mobile = body.Controls.Find("mobile", false).FirstOrDefault()?.Text ?? "";
                // A cloud error, such as a mobile it rejects, leaves the staff member on this step
                // with the message.
                try { local = cloud.PatientMatched(local, mobile); }
                catch (CloudException ex) { Status(ex.Message, true); break; }
                Show(2);
                break;
            case 2:
                if (local.ToSend.Count == 0) { Status("Add the exported files first.", true); break; }
                Save("check");
                Show(3);
                break;
            case 3:
                if (local.ToSend.Count == 0) { Status("Add the files to send first.", true); break; }
                if (!rightPatient || !rightDocs) { Status("Tick both boxes first.", true); break; }
                // Records the check with the step set to "send" before sending. It sends now if
                // approval or an override allows it, and otherwise asks the patient and queues the
                // send.
                local = cloud.FilesChecked(local with { Step = "send" });
                if (local.MaySend) await SendAsync();
                else await AskAndQueueAsync();
                break;
            case 4:
                // While waiting, Next only closes the window, and the queued send goes on without
                // it.
                if (CurrentState() == "waiting") Close(); // keep waiting
                else if (local.MaySend) await SendAsync();
                else await AskAndQueueAsync();
                break;
            default:
                if (!inFile) { Status("Tick that the note and request are in the patient's file first.", true); break; }
                // Disabled so a second click can't start clean-up again.
                btnNext.Enabled = false;
                IReadOnlyList<string> deletable = [RecordsOutForm.RecordsOutFolder];
                // Only the records-out folder is offered for deletion. The count that comes back
                // goes into the message, for example 3 gives "Deleted 3 files".
                var result = cloud.CleanUpRecordsOut(local, deletable);
                Result = $"Records sent to {local.FromPractice}. Deleted {Plural(result.Deleted, "file")} and the patient's details from this PC.";
                ShowDone("PC cleaned up", Result);
                break;
        }
    }

    /// Send the SMS if not already sent, then queue for ZensaVik to send after approval.
    private async Task AskAndQueueAsync()
    {
        // The patient is asked only once here. A record that has already been asked goes straight
        // to the queue.
        if (local.ApprovalAskedAt == null)
        {
            btnNext.Enabled = false;
            Status("Sending the SMS...");
            try { local = await cloud.AskApprovalAsync(local, CancellationToken.None); }
            catch (Exception ex) when (ex is CloudException or HttpRequestException)
            {
                // Nothing is queued until the patient has been asked; the staff member can try
                // again or override.
                Status(ex.Message + " Try again, or override.", true);
                btnNext.Enabled = true;
                return;
            }
        }
        QueueSend();
    }

    /// Queue the send, for ZensaVik to send once the patient approves.
    private void QueueSend()
    {
        try
        {
            local = cloud.QueueRecordsOut(local);
            // Redraws the Send step, which now shows the waiting state.
            Show(4);
            Status("Queued. ZensaVik sends the records once the patient approves.");
        }
        catch (CloudException ex) { Status(ex.Message, true); }
    }

    private async Task SendAsync()
    {
        btnNext.Enabled = btnBack.Enabled = false;
        // The send is started before the redraw, so the Send step draws in its sending state.
        var done = cloud.SendRecordsOutAsync(local, null, CancellationToken.None);
        Show(4); // shows "Sending..." while the task runs
        try
        {
            local = await done;
            Result = "Records sent to " + local.FromPractice + ".";
            // The timer may already have moved to Finish when it saw the record sent, so Finish is
            // shown only if it isn't showing yet.
            if (step != 5) Show(5);
            Status("Sent. Add the note to the patient's file, then clean up.");
        }
        catch (Exception ex) when (ex is CloudException or HttpRequestException or IOException)
        {
            // Re-reads the saved copy, so files recorded as sent before the failure are shown as
            // sent and aren't offered again.
            local = cloud.RecordsOut?.Find(local.RequestId) ?? local;
            Show(4);
            Status(ex.Message + " Files already sent stay sent; try again for the rest.", true);
        }
    }

    private async Task CantSendAsync(string? reason = null)
    {
        // The Patient step passes its own reason and skips the dialog. Otherwise a null answer
        // means the staff member cancelled.
        reason ??= CantSendBox.Ask(this, local.FromPractice);
        if (reason == null) return;
        try
        {
            local = await cloud.DeclineRecordsOutAsync(local, reason, CancellationToken.None);
            Result = local.FromPractice + " has been told you can't send these records.";
            // Hidden so the request can't be declined twice from this window.
            btnCant.Visible = false;
            ShowDone("Request declined", Result + " Clean up under Status when you're ready.");
        }
        catch (CloudException ex) { Status(ex.Message, true); }
    }
}
