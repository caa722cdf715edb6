/*
 * Lays out the PDFs for a request that a patient's former practice send their medical records to a
 * new practice. Build has two modes: with no received files it makes the signed request, which
 * opens with a callout to the old practice; with received files it makes a record that opens with
 * a "Records received" box. BuildPaper always makes that record, for a consent signed on paper.
 * Both share one order: Start writes the header, boxes are added top to bottom, Request and Record
 * add the request and audit boxes, and Finish saves with a footer on each page.
 */
using System.Linq;
using ZensaVik.Contracts;

namespace ZensaVik.Core;

/// <summary>The signed consent statement, laid out for the record.</summary>
public static class RecordsConsentPdf {
    /// <summary>
    /// Also serves as the default title for Start and Finish, and Finish compares titles against
    /// RecordTitle to choose which brand line goes in the footer.
    /// </summary>
    public const string Title = "Medical records transfer request";
    public const string RecordTitle = "Records transfer record";
    public const string Tag = "Health Edition";
    public const string Phone = "(07) 5550 0100";
    public const string Site = "transfer-records.example";
    public const string SiteUri = "https://www.transfer-records.example";
    public const string MadeBy = "northwind-health.example";
    public const string MadeByUri = "https://www.northwind-health.example";
    public const string FooterBrand = "Request made via ZensaVik  ·  transfer-records.example  ·  (07) 5550 0100";
    public const string RecordFooterBrand = "Record made via ZensaVik  ·  transfer-records.example  ·  (07) 5550 0100";

    public const string FooterMadeBy =
        "Made by Northwind Health Software, an ISO/IEC 27001 certified company  ·  northwind-health.example";

    /// <summary>
    /// Check and StaffName are shown as given. ReviewedAt decides whether the details are described
    /// as checked or not yet checked, and an empty ConsentSha256 leaves the fingerprint row and its
    /// note out.
    /// </summary>
    public sealed record Audit(string Reference, string Check, string ConsentSha256,
        DateTime CollectedAt, string StaffName, DateTime? ReviewedAt, string? ReviewedBy);

    public sealed record ReceivedFile(string Name, long Bytes, string Sha256Hex, DateTime CollectedAt);

    public sealed record Timeline(DateTime Started, DateTime? Signed, DateTime? Requested, DateTime? Received);

    /// <summary>
    /// The date uses the short month form in local time, so the name matches the date the patient
    /// saw rather than the UTC date.
    /// </summary>
    public static string FileName(string patient, DateTime signed)
        => SafeName.File($"{Title} - {patient} - {signed.ToLocalTime():d MMM yyyy}", ".pdf");

    public static string RecordFileName(string patient, DateTime at)
        => SafeName.File($"{RecordTitle} - {patient} - {at.ToLocalTime():d MMM yyyy}", ".pdf");

    /// <summary>
    /// A blank or whitespace-only previous name becomes "their previous practice". The consent word
    /// is "consent" from Build and "paper consent" from BuildPaper.
    /// </summary>
    private static string RecordSubtitle(string patient, string previous, ConsentReceiving r, string consent)
        => $"{patient}'s medical records from {(previous.Trim().Length > 0 ? previous.Trim() : "their previous practice")}, " +
            $"received by {r.Doctor} at {r.Practice}. The request and {consent} follow.";

    /// <summary>
    /// Converts to local time first and formats with the invariant culture, so month names and
    /// AM/PM stay in English whatever the machine's culture.
    /// </summary>
    private static string When(DateTime t) => t.ToLocalTime().ToString("d MMMM yyyy 'at' h:mm tt", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Below 1048576 bytes it gives whole kilobytes by integer division, never less than 1: 500
    /// bytes gives 1 KB and 1048575 gives 1023 KB. From there it gives megabytes to one decimal, so
    /// 2621440 bytes gives 2.5 MB.
    /// </summary>
    private static string Size(long bytes) => bytes < 1048576 ? $"{Math.Max(1, bytes / 1024)} KB" : $"{bytes / 1048576.0:0.#} MB";

    public static string CheckedBy(string practice, string check) => $"Checked by {practice}, the requesting practice: {check}.";

    private static PdfWriter Start(string subtitle, string title = Title)
    {
        var pdf = new PdfWriter {
            FooterLinks = [(Site, SiteUri), (MadeBy, MadeByUri)],
        };
        pdf.BrandHeader(Tag, title, subtitle, (Site, SiteUri));
        return pdf;
    }

    /// <summary>Writes the file. <paramref name="created"/> is set in the Info dictionary, so the
    /// bytes don't depend on when the renderer runs.</summary>
    private static byte[] Finish(PdfWriter pdf, string patient, DateTime created, string title = Title)
        => pdf.Save($"{title} - {patient}", created, (page, pages) =>
            $"{title}  ·  {patient}  ·  page {page} of {pages}\n{(title == RecordTitle ? RecordFooterBrand : FooterBrand)}\n{FooterMadeBy}");

    /// <summary>A label and its value, side by side.</summary>
    private static PdfWriter.BoxRow Row(string label, string value)
        => new(label, value, PdfFont.Regular, 9);

    /// <summary>The rows that have something in them.</summary>
    private static IEnumerable<PdfWriter.BoxPart> Rows(params (string Label, string Value)[] rows)
        => rows.Where(r => !string.IsNullOrWhiteSpace(r.Value)).Select(r => Row(r.Label, r.Value.Trim()));

    /// <summary>A label above its value, for values that can wrap across lines.</summary>
    private static IEnumerable<PdfWriter.BoxPart> Fields(params (string Label, string Value)[] rows)
        => rows.Where(r => !string.IsNullOrWhiteSpace(r.Value))
               .Select(r => (PdfWriter.BoxPart)new PdfWriter.BoxField(r.Label, r.Value.Trim()));

    /// <summary>
    /// Every field goes through Fields, so the practice, practitioner, provider number, address,
    /// phone or email is left out when empty.
    /// </summary>
    private static PdfWriter.Box NewPractice(ConsentReceiving r)
        => new("New practice", [
            .. Fields(("Practice", r.Practice), ("Practitioner", r.Doctor), ("Provider number", r.ProviderNumber),
                ("Address", r.Address), ("Phone", PhoneText.Display(r.Phone)), ("Email", r.Email)),
        ]);

    /// <summary>The first half of the page: what the old practice is being asked for.</summary>
    private static void Ask(PdfWriter pdf, string previous, ConsentReceiving r, ConsentRequestScope scope, bool returnSecurely)
    {
        // The SendText is trimmed and loses its trailing full stops so it can be set mid-sentence
        // with its first letter lowercased; "Full records." becomes "please send full records to
        // …".
        var old = previous.Trim().Length > 0 ? previous.Trim() : "The previous practice";
        var what = scope.SendText.Trim().TrimEnd('.');
        pdf.Callout($"To {old}: please send {char.ToLowerInvariant(what[0])}{what[1..]} to {r.Doctor} at {r.Practice}"
            + (scope.Urgent ? ", urgently, within 7 days." : ".")
            + (returnSecurely ? " Send them back securely through the ZensaVik link this request came with." : ""),
            "0.91 0.95 1", "0.02 0.27 0.60", 10.5, false);
    }

    /// <summary>
    /// Export guidance is passed only while the request is being made. Left null, as in the record,
    /// it drops out with the other empty rows.
    /// </summary>
    private static PdfWriter.Box WhatToSend(ConsentRequestScope scope, string? export = null)
        => new("Records requested", [
            .. Rows(("Send", scope.SendText), ("Urgent", scope.Urgent ? "Yes, within 7 days" : "No"),
                ("Why", scope.Urgent ? scope.Reason : null), ("Export", export)),
        ]);

    /// <summary>
    /// A null received picks the request layout and title. Any list, even an empty one, picks the
    /// record layout, where the timeline may also be shown.
    /// </summary>
    public static byte[] Build(RecordsConsentAnswers a, Audit audit,
        IReadOnlyList<ReceivedFile>? received = null, Timeline? timeline = null, string? software = null)
    {
        var r = a.Receiving;
        var previous = a.PreviousPractice;
        var pdf = received is null
            ? Start($"{a.PatientName} asks their previous practice to send their medical records to {r.Doctor} at {r.Practice}.")
            : Start(RecordSubtitle(a.PatientName, previous.Name, r, "consent"), RecordTitle);
        if (received is null) Ask(pdf, previous.Name, r, a.Scope, true);
        else Received(pdf, received, timeline);

        // Only drawn signatures get a strokes box. Each stroke's points arrive as two-element
        // arrays and become (X, Y) pairs, scaled against the signature's own width and height. A
        // typed signature is marked "(typed)" after the name.
        var signature = new List<PdfWriter.BoxPart>();
        if (!a.Signature.Typed)
            signature.Add(new PdfWriter.BoxStrokes(
                (a.Signature.Strokes ?? []).Select(s => (IReadOnlyList<(double X, double Y)>)s.Select(pt => (pt[0], pt[1])).ToList()).ToList(),
                a.Signature.Width,
                a.Signature.Height));
        signature.Add(Row("Signed by", a.Signature.Name + (a.Signature.Typed ? " (typed)" : "")));
        signature.Add(Row("Signed", When(a.SignedAt)));
        pdf.Boxes(new PdfWriter.Box("Patient's signature", signature),
            WhatToSend(a.Scope, received is null ? RecordsExportGuidance.For(null, software, r.Practice).Text : null));

        // A missing patient address becomes an all-empty ConsentAddress so ConsentAddresses.Text
        // still gets a value. Children are joined one per line, so with none the field is empty
        // and Fields drops it.
        pdf.Boxes(
            new PdfWriter.Box("Patient", [
                .. Fields(("Name", a.PatientName), ("Date of birth", RecordsTransferCheck.Dob(a.Patient.DateOfBirth)),
                    ("Address", ConsentAddresses.Text(a.Patient.Address ?? new ConsentAddress("", "", "", ""))), ("Previous address", ConsentAddresses.Text(previous.PatientAddress)), ("Mobile", PhoneText.Display(a.Patient.Phone)), ("Email", a.Patient.Email),
                    ("Children", string.Join("\n", (a.Children ?? []).Select(c => c.Name + ", born " + RecordsTransferCheck.Dob(c.DateOfBirth))))),
            ]),
            new PdfWriter.Box("Previous practice", [
                .. Fields(
                    ("Practice", previous.Name), ("Doctor", previous.Doctor), ("Address", previous.Address), ("Phone", PhoneText.Display(previous.Phone))),
            ]),
            NewPractice(r));

        Request(pdf, audit, r.Practice, "Signed electronically on " + When(a.SignedAt));
        // Uses the wording version the patient signed, falling back to the current wording when
        // that version is not found.
        var wording = RecordsConsent.For(a.Wording) ?? RecordsConsent.Current;
        // Each one fills in the practice and the doctor, so the patient reads sentences about them,
        // not about the form.
        pdf.Boxes(new PdfWriter.Box("Patient's consent",
            [..(wording.Statements ?? []).Select(s => (PdfWriter.BoxPart)new PdfWriter.BoxNote(RecordsConsent.Fill(s, r.Practice, r.Doctor)))
            , .. wording.Points.Select((p, i) => (p, i)).Where(x => wording.Shown(x.i, a.SignsForOthers))
                .Select(x => (PdfWriter.BoxPart)new PdfWriter.BoxTick(RecordsConsent.Fill(x.p, r.Practice, r.Doctor), x.i < a.Agreed))
            , .. wording.Declaration.Length > 0 ? [new PdfWriter.BoxTick(wording.Declaration, true)] : Enumerable.Empty<PdfWriter.BoxPart>()
            ]));
        // Only the part after the last hyphen of the version is printed; "records-4" prints as
        // "4", and a version with no hyphen prints whole.
        Record(pdf, audit, $"ZensaVik standard, version {wording.Version.Split('-').Last()}");
        // The creation date is the signing time, so building the same answers again gives the same
        // bytes.
        return Finish(pdf, a.PatientName, a.SignedAt.ToLocalTime(), received is null ? Title : RecordTitle);
    }

    /// <summary>A consent signed on paper. <paramref name="local"/> holds the patient's details as
    /// the practice wrote them, so nothing typed by staff ever reaches the patient's copy.</summary>
    public static byte[] BuildPaper(RecordsTransferLocal local, ConsentReceiving receiving,
        Audit audit, IReadOnlyList<ReceivedFile> received, Timeline? timeline)
    {
        // The subtitle uses only the names the practice recorded, and the record title is always
        // used because a paper consent is only filed once records are being tracked.
        var pdf = Start(RecordSubtitle(local.PatientName, local.OldPracticeName, receiving, "paper consent"), RecordTitle);
        Received(pdf, received, timeline);

        // A paper cover sheet carries no option, so the request defaults to what the practice
        // confirmed it needs: which records, and how urgently.
        var scope = new ConsentRequestScope(local.Summary ? "summary" : "full", local.Urgent, "");
        pdf.Boxes(
            new PdfWriter.Box("Patient",
                [.. Fields(("Name", local.PatientName), ("Date of birth", RecordsTransferCheck.Dob(local.DateOfBirth)))]),
            new PdfWriter.Box("Previous practice", [.. Fields(
                ("Practice", local.OldPracticeName), ("Email", local.OldPracticeEmail))]),
            NewPractice(receiving));
        pdf.Boxes(WhatToSend(scope));
        Request(pdf, audit, receiving.Practice, "Signed on paper, kept in the patient's file");
        Record(pdf, audit, "Paper");
        // The creation date comes from the timeline's start, so callers pass a timeline here.
        return Finish(pdf, local.PatientName, timeline!.Started.ToLocalTime(), RecordTitle);
    }

    /// <summary>
    /// With an empty practice name the "Requested by" row shows only the staff name. The last two
    /// rows are fixed text, the same on every document.
    /// </summary>
    private static void Request(PdfWriter pdf, Audit audit, string practice, string consent)
        => pdf.Boxes(new PdfWriter.Box("Request",
            [.. Rows(
                ("Requested by", audit.StaffName + (practice.Length > 0 ? ", " + practice : "")),
                ("Patient check", "By " + practice + ": " + audit.Check),
                ("Details checked", audit.ReviewedAt is { } checkedAt ? "Against the patient's record, by " + audit.ReviewedBy + " on " + When(checkedAt) : "Not yet checked against the patient's record"),
                ("Consent", consent),
                ("Previous practice", "Checks the patient against its own records, and asks for their approval, before sending"),
                ("Sent by", "ZensaVik secure link, encrypted end to end"))],
            110));

    /// <summary>What came across from the old practice, and whether the requesting practice passed it on.</summary>
    private static void Received(PdfWriter pdf, IReadOnlyList<ReceivedFile> received, Timeline? timeline)
    {
        var record = new List<PdfWriter.BoxPart>();
        // An empty list still shows a "Files" row so the box is never blank.
        if (received.Count == 0) record.Add(Row("Files", "None yet"));
        foreach (var f in received)
            record.Add(Row(f.Name, $"{Size(f.Bytes)}, received {When(f.CollectedAt)}\n" +
                $"SHA-256 {f.Sha256Hex}"));
        // Timeline stages that have not happened are null, so Rows leaves them out and the list
        // shows only the steps reached so far.
        if (timeline is { } t)
            record.AddRange(Rows(
                ("Started", When(t.Started)),
                ("Consent signed", t.Signed is { } signed ? When(signed) : null),
                ("Previous practice asked", t.Requested is { } asked ? When(asked) : null),
                ("Records received", t.Received is { } came ? When(came) : null)));
        pdf.Boxes(new PdfWriter.Box("Records received", record, 130));
    }

    private static void Record(PdfWriter pdf, Audit audit, string wording)
    {
        // These three rows are always shown, in a smaller 7.5 point font than the 9 point rows
        // elsewhere, even when a value is empty.
        var record = new List<PdfWriter.BoxPart>(new (string Label, string Value)[] {
            ("Reference", audit.Reference),
            ("Consent version", wording),
            ("Consent collected", When(audit.CollectedAt))
        }.Select(r => (PdfWriter.BoxPart)new PdfWriter.BoxRow(r.Label, r.Value, PdfFont.Regular, 7.5)));
        // The fingerprint row and its explaining note go together: with no hash, neither is shown,
        // so the note never points at a fingerprint that is missing.
        if (audit.ConsentSha256.Length > 0)
        {
            record.Add(new PdfWriter.BoxRow("SHA-256", audit.ConsentSha256, PdfFont.Mono, 7));
            record.Add(new PdfWriter.BoxNote("The SHA-256 fingerprint matches the practice's ZensaVik evidence " +
                "receipt for this consent. It shows the consent hasn't changed since the patient signed it."));
        }
        pdf.Boxes(new PdfWriter.Box("Audit", record, 110));
    }
}
