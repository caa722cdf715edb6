/*
 * Turns one request's signed receipt and this PC's own collection records into a readable evidence
 * receipt. The constructor keeps only the local records for the signed request, and the lookups
 * Made and Mine read them. FileList, Summary, Timeline and Files compare the signed fingerprints
 * with the local ones to produce text. ToPdf lays that text out in fixed sections and ends with
 * the JWS split into lines, while ToJson writes the signed record, the file-set hash worked out
 * here and this PC's file list. Every displayed time goes through ToLocal, so Zone must be set
 * before rendering to take effect.
 */
using System.Globalization;
using ZensaVik.Contracts;

namespace ZensaVik.Core;

/// <summary>
/// The evidence receipt for one upload request: ZensaVik's signed record of
/// the request (after its JWS has been checked), together with this PC's own
/// records of the files it collected (<see cref="Local"/>, those records for
/// this request). It is drawn as a PDF and saved as a JSON file to check it by.
/// </summary>
public sealed class RequestEvidenceReceipt
{
    public SignedRequestReceipt Signed { get; }

    /// <summary>
    /// The signed payload, read by nearly every member below.
    /// </summary>
    public RequestReceiptPayload Payload => Signed.Payload;

    /// <summary>
    /// Holds only records whose request ID matches the signed request, and is never null: an empty
    /// list when the caller had none.
    /// </summary>
    public IReadOnlyList<ReceivedRecord> Local { get; }

    /// <summary>
    /// Only reported on the PDF; nothing in this class checks the signature itself.
    /// </summary>
    public bool SignatureChecked { get; }

    /// <summary>Where the public keys come from (shown on the receipt).</summary>
    public string KeysUrl { get; }

    /// <summary>
    /// The time zone the receipt's times are shown in. The signed record uses
    /// UTC; this defaults to this PC's time zone.
    /// </summary>
    public TimeZoneInfo Zone { get; set; } = TimeZoneInfo.Local;

    /// <summary>
    /// The key location is only stored and printed, never fetched here.
    /// </summary>
    public RequestEvidenceReceipt(SignedRequestReceipt signed, IReadOnlyList<ReceivedRecord>? local, bool signatureChecked,
        string keysUrl = "https://api.zensavik.example/.well-known/zensavik-receipt-keys")
    {
        // Filtering here lets a caller pass the PC's whole log. A null list becomes empty, so the
        // lookups below need no null checks.
        Signed = signed; Local = local?.Where(r => r.RequestId == signed.Payload.Request.RequestId).ToList() ?? [];
        SignatureChecked = signatureChecked; KeysUrl = keysUrl;
    }

    private static readonly CultureInfo AU = CultureInfo.GetCultureInfo("en-AU");

    /// <summary>
    /// The first local record of kind "request"; its Recipient feeds From and the "Asked of" field.
    /// </summary>
    private ReceivedRecord? Made => Local.FirstOrDefault(r => r.Kind == "request");
    /// <summary>
    /// LastOrDefault means that when a file has several local records, the newest wins. Null when
    /// this PC holds no record for the file.
    /// </summary>
    private ReceivedRecord? Mine(Guid fileId) => Local.LastOrDefault(r => r.Kind == "file" && r.FileId == fileId);
    /// <summary>
    /// Only files with status "received" count toward the summary and the file-set hash; refused,
    /// abandoned and unfinished uploads are left out.
    /// </summary>
    private IEnumerable<ReceiptRequestFile> ReceivedFiles => Payload.Files.Where(f => f.Status == "received");

    /// <summary>
    /// The file-set hash of every received file's SHA-256 as this PC holds it,
    /// in file order: the same thing ZensaVik signed, and how the receipt
    /// checks the local file list (tools/verify-receipt.sh does the same).
    /// Null unless this PC holds a valid SHA-256 for every received file.
    /// </summary>
    public string? LocalFileSet
    {
        get
        {
            // A missing local record gives a null entry that stays in place, so the list keeps the
            // signed file order. The Count check stops a request with no received files from
            // hashing an empty list.
            var hashes = ReceivedFiles.Select(f => Mine(f.FileId)?.Sha256).ToList();
            return hashes.Count > 0 && hashes.All(FileSet.IsHex)
                ? FileSet.Hash(hashes!) : null;
        }
    }

    /// <summary>How this PC's file names compare with the signed ones.</summary>
    public RequestFileListStatus FileList
    {
        get
        {
            // Pairs each signed file with this PC's record, keeping only the pairs it holds. Files
            // collected elsewhere don't affect the status.
            var have = Payload.Files.Select(f => (f, m: Mine(f.FileId))).Where(x => x.m != null).ToList();
            if (have.Count == 0) return RequestFileListStatus.NotOnThisPc;
            // Mismatch is tested first, so one disagreeing file overrides every other outcome. The
            // local hash is compared with the collecting PC's hash and with the uploader's hash,
            // each only when present; a null signed value counts as agreeing.
            if (have.Any(x => x.m!.Sha256 != (x.f.CollectedSha256 ?? x.m.Sha256)
                || x.f.Sha256 is string e && e != x.m.Sha256))
                return RequestFileListStatus.Mismatch;
            // Without a signed file-set hash there is nothing to bind the local list to, so only
            // per-file agreement can be claimed.
            if (Payload.Request.FileSetSha256 is not string set) return RequestFileListStatus.CollectingPcOnly;
            // Partial covers any inequality, including LocalFileSet being null because some
            // received file was collected elsewhere.
            return LocalFileSet == set ? RequestFileListStatus.Bound : RequestFileListStatus.Partial;
        }
    }

    /// <summary>
    /// Gives one sentence per status; it is printed under the summary, in bold for Mismatch.
    /// </summary>
    public string FileListText => FileList switch
    {
        RequestFileListStatus.Bound => "File names from this PC. Their fingerprints match the ones the uploader's browser reported, and together give the file-set hash ZensaVik signed.",
        RequestFileListStatus.Partial => "File names from this PC for the files collected here. Their fingerprints match the signed ones; the other files weren't collected here, so only their signed fingerprints are shown.",
        RequestFileListStatus.CollectingPcOnly => "File fingerprints from the collecting PC only; timeline signed. The upload page didn't report fingerprints (it was loaded before evidence receipts).",
        RequestFileListStatus.Mismatch => "Warning: a fingerprint on this PC doesn't match the one ZensaVik signed for that file. Rely on the signed timeline only.",
        _ => "File names not on this PC (the files were collected elsewhere, or not yet). The fingerprints shown are the signed ones.",
    };

    // A signed UTC time in the receipt's time zone.
    private DateTime ToLocal(string? at)
        => TimeZoneInfo.ConvertTimeFromUtc(Receipts.ParseTime(at) ?? DateTime.UnixEpoch, Zone);
    /// <summary>
    /// All four formatters go through ToLocal, so a missing or unparseable time shows as the Unix
    /// epoch in Zone rather than throwing.
    /// </summary>
    private string Day(string? at) => ToLocal(at).ToString("d MMM yyyy", AU);
    private string ShortDay(string? at) => ToLocal(at).ToString("d MMM", AU);
    /// <summary>
    /// ToLowerInvariant keeps the am/pm marker lower case whatever the culture data gives, so times
    /// read alike across the receipt.
    /// </summary>
    private string Clock(string? at) => ToLocal(at).ToString("h:mm tt", AU).ToLowerInvariant();
    private string Stamp(string? at) => ToLocal(at).ToString("d/MM/yyyy h:mm:ss tt", AU).ToLowerInvariant();

    /// <summary>Which clock the times are in (shown on the receipt for the record).</summary>
    public string ZoneText
    {
        get
        {
            // Takes the offset at the request's creation time rather than now, so daylight saving
            // matches the times the receipt shows. It falls back to the current time only when the
            // creation time can't be parsed.
            var offset = Zone.GetUtcOffset(Receipts.ParseTime(Payload.Request.CreatedAt) ?? DateTime.UtcNow);
            // The sign is written separately because the hh\:mm format prints only the magnitude;
            // an offset of minus five hours gives "UTC-05:00".
            return $"{Zone.StandardName} (UTC{(offset < TimeSpan.Zero ? "-" : "+")}{offset:hh\\:mm})";
        }
    }

    /// <summary>
    /// Plural(1, "day") gives "1 day"; Plural(14, "day") and Plural(0, "day") give "14 days" and "0
    /// days".
    /// </summary>
    private static string Plural(int n, string one) => n == 1 ? $"1 {one}" : $"{n} {one}s";
    // By its last three digits only.
    private string Mobile => Payload.Request.MobileLast3 is string t ? $"the mobile ending {t}" : "their mobile";
    // The address this PC's log kept for the request (masked), else the
    // mobile, else a plain description.
    private string From => Made?.Recipient is string t ? EvidenceReceipt.Mask(t)
        : Payload.Request.MobileLast3 is string s ? "the mobile ending " + s : "the person asked";

    /// <summary>
    /// The method string joins methods with '+'. photo_id is dropped, and both null and unknown
    /// parts read as an SMS code, so "google+sms" becomes "Google sign-in and SMS code".
    /// </summary>
    private static string Method(string? method)
        => string.Join(" and ",
            (method ?? "sms").Split('+').Where(m => m != "photo_id").Select(m => m switch
            {
                "microsoft" => "Microsoft sign-in",
                "google" => "Google sign-in",
                "device" => "a browser already checked",
                "none" => "no check (the practice chose none)",
                "id" => "photo ID check approved by staff",
                _ => "SMS code",
            }));

    /// <summary>
    /// Parses the method string exactly as Method does, but gives verb phrases for timeline
    /// sentences. The SMS phrase names the mobile through Mobile.
    /// </summary>
    private string HowChecked(string? method)
        => string.Join(" and ",
            (method ?? "sms").Split('+').Where(m => m != "photo_id").Select(m => m switch
            {
                "microsoft" => "signed in with Microsoft",
                "google" => "signed in with Google",
                "device" => "came back on a browser already checked",
                "none" => "opened the link (the practice chose no check)",
                "id" => "passed a photo ID check (Stripe Identity) that staff approved after comparing the verified name and date of birth with their record",
                _ => "entered the SMS code sent to " + Mobile,
            }));

    /// <summary>
    /// Switches on the check setting together with the mobile's last digits. For "signin", the SMS
    /// fallback is mentioned only when those digits were signed. Any other value, including null,
    /// reads as no check.
    /// </summary>
    public string CheckRequired => (Payload.Request.IdentityCheck, Payload.Request.MobileLast3) switch
    {
        ("signin", var m) => "Microsoft or Google sign-in with the address it was sent to" + (m != null ? ", or an SMS code sent to " + Mobile + " if they couldn't sign in" : ""),
        ("signin_sms", _) => "Microsoft or Google sign-in with the address it was sent to, and an SMS code sent to " + Mobile,
        ("sms", _) => "An SMS code sent to " + Mobile,
        ("photo_id", _) => "A photo ID check (Stripe Identity) on its own, approved by the staff member who asked",
        _ => "None (the practice chose no check)",
    };

    // A file by its number, with the name this PC received it under when it
    // has one.
    private string FileName(int index)
    {
        // Looks a file up by its Index rather than its list position. The shown number is Index +
        // 1, so index 0 reads "file 1", with a name only when this PC holds a record.
        var inSheet = Payload.Files.FirstOrDefault(x => x.Index == index);
        var at = inSheet == null ? null : Mine(inSheet.FileId);
        return at == null ? $"file {index + 1}" : $"file {index + 1} ({Shown(at.Name)})";
    }

    // The received name of an upload, made safe to show: control characters
    // become spaces, and it's cut to a sensible length.
    private static string Shown(string? name)
    {
        // A tab or newline inside the name becomes a space before trimming, so a name can't break
        // a PDF line or table cell.
        var s = new string((name ?? "").Select(c => char.IsControl(c) ? ' ' : c).ToArray()).Trim();
        // A 130-character name becomes its first 119 characters plus an ellipsis: 120 in all.
        return s.Length > 120 ? s[..119] + "…" : s;
    }

    /// <summary>
    /// Needs the collecting PC to have reported "match". When this PC also holds a record, its hash
    /// must equal the uploader's too. Without a local record, the collecting PC's word alone
    /// decides.
    /// </summary>
    private bool Confirmed(ReceiptRequestFile f) => f.Collected == "match"
        && (Mine(f.FileId) is not { } m || m.Sha256 == f.Sha256);
    // What the collecting PC read, or what this PC holds: either one not
    // matching the uploader's is a mismatch worth saying out loud.
    private bool Mismatched(ReceiptRequestFile f)
        => f.Collected == "mismatch"
            || (Mine(f.FileId) is { } m && f.Sha256 is string s && m.Sha256 != s);

    // The paragraph that answers "who sent what, when, and was it confirmed
    // unaltered": from, what, when, how the uploader was checked, how many
    // were collected, and whether each one came out the same.
    public string Summary()
    {
        // Builds one sentence, clause by clause, ending with a full stop on both return paths.
        var r = Payload.Request;
        var received = ReceivedFiles.ToList();
        var n = received.Count;
        var text = new System.Text.StringBuilder();
        // Upload events stay in signed order, so "first" below means the earliest one listed.
        var uploads = Payload.Events.Where(e => e.Type == "upload").ToList();
        // With nothing received, the sentence gives the request's own creation time and notes an
        // open or submitted request as still open.
        if (n == 0)
        {
            text.Append($"No files received from {From} for '{r.DocumentTypeLabel}', requested on {Day(r.CreatedAt)} at {Clock(r.CreatedAt)}");
            text.Append(r.Status is "open" or "submitted" ? "; the request is still open" : "");
            return text.Append('.').ToString();
        }
        // Prefers the first upload of a file that was actually received, so a refused earlier
        // upload doesn't set the time. Otherwise it uses the first upload of any kind.
        var first = uploads.FirstOrDefault(e => received.Any(f => f.Index == e.File)) ?? uploads.First();
        text.Append($"{Plural(n, "file")} received from {From} for '{r.DocumentTypeLabel}' on {Day(first.At)} at {Clock(first.At)}");
        // The release with the same release number as that upload explains how that uploader was
        // checked; otherwise the first release listed is used.
        var rel = Payload.Events.FirstOrDefault(e => e.Type == "release" && e.Release == first.Release)
            ?? Payload.Events.FirstOrDefault(e => e.Type == "release");
        if (rel != null)
        {
            // The day is repeated only when the check fell on a different day from the upload,
            // giving "on <day> at <time>"; on the same day it reads "at <time>".
            var when = Day(rel.At) == Day(first.At) ? "at " + Clock(rel.At) : "on " + Day(rel.At) + " at " + Clock(rel.At);
            text.Append($"; uploader checked by {Method(rel.Method)} {when} ({EvidenceReceipt.Country(rel.Country)})");
        }
        // Only received files with a collection time count as collected.
        var taken = received.Where(f => f.CollectedAt != null).ToList();
        if (taken.Count > 0)
        {
            var lastAt = taken.Max(f => f.CollectedAt!);
            // The staff name comes from the last collected event when it is non-empty, else from
            // the staff member who requested it.
            var by = Payload.Events.LastOrDefault(e => e.Type == "collected")?.Staff is {Length: > 0} s ? s : r.RequestedBy;
            // The year is dropped when collection fell in the same year as the first upload.
            var onDay = ToLocal(lastAt).Year == ToLocal(first.At).Year ? ShortDay(lastAt) : Day(lastAt);
            // Three received files with two collected give "2 of 3 collected". When all are
            // collected, 1 reads "collected", 2 reads "both collected" and 4 reads "all 4
            // collected".
            var how = taken.Count != n ? $"{taken.Count} of {n} collected"
                : n switch { 1 => "collected", 2 => "both collected", _ => $"all {n} collected" };
            text.Append($"; {how} by {by} on {onDay} at {Clock(lastAt)}");
            var confirmed = taken.Count(Confirmed);
            var mismatched = taken.Count(Mismatched);
            // A mismatch replaces any "confirmed" wording, so the summary never says both.
            if (mismatched > 0) text.Append($"; {Plural(mismatched, "file")} did NOT match the fingerprint from the uploader's browser");
            else if (confirmed == taken.Count) text.Append(" and confirmed unaltered");
            else if (confirmed > 0) text.Append($", {confirmed} confirmed unaltered");
            // Added only when there is no mismatch. It reads "any" when every collected file lacks
            // the uploader's fingerprint, and "some" otherwise.
            if (taken.Any(f => f.Collected is "no-reference" or null) && mismatched == 0)
                text.Append("; no fingerprint from the uploader's browser to compare for "
                    + (taken.Count(f => f.Collected is "no-reference" or null) == taken.Count ? "any" : "some"));
        }
        else text.Append("; not collected yet");
        return text.Append('.').ToString();
    }

    /// <summary>
    /// Gives one row per signed event, in signed order, with the full date and time from Stamp.
    /// </summary>
    public IReadOnlyList<TimelineRow> Timeline()
        => Payload.Events.Select(e => new TimelineRow(Stamp(e.At), Describe(e))).ToList();

    // A SHA-256 cut to its first 16 hex digits for the timeline; the files
    // table shows it whole.
    private static string Short(string? hex)
        => hex == null ? "" : hex.Length == 64 ? hex[..16] + "…" : hex;

    /// <summary>
    /// An unknown event type shows as its raw type string, so new kinds still appear on the
    /// timeline. A missing file index defaults to 0 and reads as file 1, and a missing size reads
    /// as zero.
    /// </summary>
    private string Describe(ReceiptEvent e) => e.Type switch
    {
        "created" => "Request made on " + (string.IsNullOrEmpty(e.Device) ? "a practice PC" : e.Device) + (e.Staff is {Length: >0} staff ? " by " + staff : "") + $" for '{Payload.Request.DocumentTypeLabel}'; the link stays open {Plural(Payload.Request.ExpiryDays, "day")}.",
        "release" => $"Release {e.Release}: the uploader {HowChecked(e.Method)}, from {EvidenceReceipt.Country(e.Country)}" + (e.IpPrefix is { Length: > 0 } p ? " (network " + p + ")" : "") + (e.Browser is string browser ? ", " + browser : "") + (e.Account is string a ? ". Account reference " + a : "") + ".",
        "upload" => Cap(FileName(e.File.GetValueOrDefault())) + " uploaded (" + Sizes.MB(e.Bytes.GetValueOrDefault()) + " encrypted)"
            + (e.Release is int release ? $" after release {release}" : "")
            + (e.Sha256 == null ? "; no fingerprint from the uploader's browser (an older upload page)."
                : "; the uploader's browser reported SHA-256 " + Short(e.Sha256) + (e.DeviceSigned == true ? ", signed by that browser's key." : ".")),
        "collected" => Cap(FileName(e.File.GetValueOrDefault())) + " collected"
            + (e.Staff is { Length: > 0 } by ? " by " + by : "")
            + (e.Device is { Length: > 0 } device ? " on " + device : "")
            + (e.Result switch
            {
                "match" => ": the SHA-256 the staff app worked out matched the uploader's",
                "mismatch" => ": the SHA-256 the staff app worked out (" + Short(e.Sha256) + ") did NOT match the uploader's; the file was kept",
                "no-reference" => ": the staff app worked out SHA-256 " + Short(e.Sha256) + " (no fingerprint from the uploader to compare)",
                _ => " (before evidence receipts: no fingerprint recorded)",
            })
            + (e.StaffSigned == true ? ", signed by the staff member's own key." : "."),
        "photo-id" => PhotoIdReceiptText.Describe(e, Clock, "upload page"),
        "link-emailed" => e.Result == "failed" ? "ZensaVik's server tried to email the request link (server-sent), but the email service refused it." : "Request link emailed by ZensaVik (server-sent).",
        "ended" => e.Reason switch
        {
            "closed" => "The practice closed the request. The link stopped working.",
            "key-revoked" => "The staff member's key was revoked in the portal, so the request closed.",
            "upload-checks" => "ZensaVik refused three files because they weren't properly encrypted, so the request closed.",
            "account-closed" => "The practice's ZensaVik account closed, so the link stopped working.",
            "declined" => "The practice it was sent to said it can't send the records, so the request closed.",
            "answered" => "The patient answered, so the link closed (one answer).",
            "overridden" => "Staff confirmed the patient's approval another way, so the link closed.",
            _ => "The request's link expired.",
        },
        "deleted" => $"{Cap(FileName(e.File.GetValueOrDefault()))}: " + (e.Reason switch
        {
            "collected" => "the encrypted copy was deleted from ZensaVik's storage once collected.",
            "not-collected" => "not collected within 14 days, so the encrypted copy was deleted (by the regular clean-up).",
            "upload-checks" => "refused because it wasn't properly encrypted, and deleted at once.",
            "key-revoked" => "deleted at once when the staff member's key was revoked (nobody else could open it).",
            _ => "an upload that never finished was deleted (by the regular clean-up).",
        }),
        _ => e.Type
    };

    // Sentence case for a line that starts with a file's name.
    private static string Cap(string s) => s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s[1..];

    /// <summary>
    /// Gives one row per signed file, including refused and unfinished ones, numbered from 1.
    /// </summary>
    public IReadOnlyList<FileRow> Files() => Payload.Files.Select(f =>
    {
        var at = Mine(f.FileId);
            // Upload states that ended early come first. Mismatch is tested before Confirmed, so a
            // disagreeing file never shows "Yes". Then comes collected, then deleted uncollected,
            // then waiting.
            string result = f.Status switch
            {
                "rejected" => "Refused: not properly encrypted",
                "abandoned" => "Upload not finished",
                "uploading" => "Uploading",
                _ when Mismatched(f) => "NOT matching the uploader's",
                _ when Confirmed(f) => "Yes",
                _ when f.Collected == "no-reference" => "Collected; no uploader fingerprint",
                _ when f.CollectedAt != null => "Collected",
                _ when f.DeletedAt != null => "Not collected",
                _ => "Waiting to be collected",
            };
        // The hash shown prefers this PC's own value, then the uploader's fingerprint, then the
        // collecting PC's. The size prefers the local record.
        return new FileRow(f.Index + 1, at == null ? "(not on this PC)" : Shown(at.Name), Sizes.MB(at?.Bytes ?? f.Bytes), at?.Sha256 ?? f.Sha256 ?? f.CollectedSha256 ?? "(none reported)", result);
    }).ToList();

    /// <summary>
    /// Writes the sections in a fixed order: header fields, summary, details, files table,
    /// timeline, verification, then the raw JWS.
    /// </summary>
    public byte[] ToPdf(string generatedBy, DateTime generatedAt)
    {
        var r = Payload.Request;
        var pdf = new PdfWriter();
        pdf.Title("ZensaVik evidence receipt");
        pdf.Space(4);
        pdf.Field("Practice", r.Practice + (r.PracticeAbn is { } abn ? " (ABN " + abn + ")" : ""));
        pdf.Field("Request ID", r.RequestId.ToString("D"));
        pdf.Field("Receipt signed", Stamp(Payload.IssuedAt) + " by ZensaVik (Example Software Pty Ltd)");
        pdf.Heading("Summary", 13);
        pdf.Paragraph(Summary(), size: 10.5, space: 4);
        // The file-list sentence is bold only for a mismatch, so the warning stands out under the
        // summary.
        pdf.Paragraph(FileListText, FileList == RequestFileListStatus.Mismatch ? PdfFont.Bold : PdfFont.Regular, 9.5, 0, 4);

        pdf.Heading("Details", 13);
        pdf.Field("Documents asked for", r.DocumentTypeLabel);
        // Shows the recipient in full, unlike the summary, which masks it through From.
        pdf.Field("Asked of", Made?.Recipient is string t ? t
            : "Not recorded on this PC. ZensaVik never stores the address (only a keyed hash, to check a sign-in)" + (r.MobileLast3 is string s ? ". Mobile ending " + s : "") + ".");
        pdf.Field("Requested by", (string.IsNullOrEmpty(r.RequestedBy) ? "a staff member" : r.RequestedBy) + (string.IsNullOrEmpty(r.RequestedFrom) ? "" : ", on " + r.RequestedFrom));
        pdf.Field("Requested", Stamp(r.CreatedAt));
        pdf.Field("Identity check", CheckRequired);
        pdf.Field("Link open until", Stamp(r.ExpiresAt) + " (" + Plural(r.ExpiryDays, "day") + ")");
        pdf.Field("Status", r.Status switch { "open" => "Open", "submitted" => "Open (the uploader said they'd finished)", "closed" => "Closed", "expired" => "Expired", _ => r.Status });
        pdf.Field("Times", "Shown in " + ZoneText + ". The signed record uses UTC.");

        pdf.Heading("Files", 13);
        // The five column widths add up to 495 points.
        pdf.Table([
                new PdfWriter.Column("#", 20, PdfFont.Regular, 8.5),
                new PdfWriter.Column("Name", 140, PdfFont.Regular, 8.5),
                new PdfWriter.Column("Size", 45, PdfFont.Regular, 8.5),
                new PdfWriter.Column("SHA-256 of the original file", 205, PdfFont.Mono, 7),
                new PdfWriter.Column("Confirmed", 85, PdfFont.Regular, 8.5)],
            Files().Select<FileRow, IReadOnlyList<string>>(f => [f.Number.ToString(System.Globalization.CultureInfo.InvariantCulture), f.Name, f.Size, f.Sha256, f.Confirmed]));

        pdf.Heading("Timeline", 13);
        // The second column takes whatever content width the 105-point time column leaves.
        pdf.Table([
                new PdfWriter.Column("Time", 105, PdfFont.Regular, 8.5),
                new PdfWriter.Column("What happened", PdfWriter.ContentWidth - 105, PdfFont.Regular, 8.5)],
            Timeline().Select<TimelineRow, IReadOnlyList<string>>(x => [x.When, x.What]));

        pdf.Heading("Verification", 13);
        pdf.Paragraph("ZensaVik signed the timeline above with its receipt key, so it can't be changed without the change showing. Anyone can check the signature against ZensaVik's published keys.", size: 9.5, space: 4);
        pdf.Field("Signed record (SHA-256)", Signed.PayloadSha256, size: 8.5);
        pdf.Field("Key ID", Signed.Kid, size: 8.5);
        pdf.Field("Algorithm", "ES256 (ECDSA P-256 with SHA-256), as a JSON Web Signature (RFC 7515)", size: 8.5);
        pdf.Field("Signature", Signed.SignatureText, size: 8.5);
        pdf.Field("Published keys", KeysUrl, size: 8.5);
        pdf.Field("Signature checked", SignatureChecked ? "Yes, against the published keys when this receipt was made" : "Not checked when this receipt was made", size: 8.5);
        pdf.Field("File-set hash (signed)", r.FileSetSha256 ?? "None (no fingerprints from the uploader's browser)", size: 8.5);
        pdf.Field("File-set hash (this PC)", LocalFileSet ?? "Not every received file was collected here", size: 8.5);
        pdf.Space(4);
        pdf.Paragraph("How to check it: the receipt file saved with this PDF (same name, ending .json) holds the signed record and this PC's file list. Run tools/verify-receipt.sh on it (from the ZensaVik source, with bash, curl, jq and openssl). It fetches the published keys, checks the signature, and works out the file-set hash again from the signed fingerprints and this PC's list. To check a file you hold, compare its SHA-256 (on Windows: certutil -hashfile <file> SHA256; on a Mac: shasum -a 256 <file>) with the table above.", size: 9, space: 4);
        pdf.Paragraph("What it proves: what ZensaVik's records showed when it was signed; that the uploader passed the identity check shown; that the uploader's browser reported each file's SHA-256, and the collecting staff app confirmed it. What it doesn't prove: who physically uploaded the files beyond that check, or what happened to them after they were saved.", size: 9, space: 4);
        pdf.Heading("Signed record", 11);
        pdf.Paragraph("The complete signed record (a JWS). Join the lines without spaces to check it.", size: 8.5, space: 4);
        // A 250-character JWS prints as lines of 96, 96 and 58 characters; Math.Min keeps the last
        // Substring in range.
        const int Chunk = 96;
        for (var i = 0; i < Signed.Jws.Length; i += Chunk)
            pdf.Paragraph(Signed.Jws.Substring(i, Math.Min(Chunk, Signed.Jws.Length - i)), PdfFont.Mono, 6.5, 0, 0);

        // The footer callback runs for each page. generatedAt is converted to UTC and then to
        // Zone, and only the first eight characters of the request ID are shown.
        return pdf.Save("ZensaVik evidence receipt " + r.RequestId.ToString("D"), generatedAt,
            (page, pages) => $"Generated by {generatedBy} on {TimeZoneInfo.ConvertTimeFromUtc(generatedAt.ToUniversalTime(), Zone).ToString("d/MM/yyyy h:mm tt", AU).ToLowerInvariant()}  ·  Request ID {r.RequestId.ToString("D")[..8]}  ·  Page {page} of {pages}");
    }

    public sealed record TimelineRow(string When, string What);
    public sealed record FileRow(int Number, string Name, string Size, string Sha256, string Confirmed);

    /// <summary>
    /// The receipt file saved beside the PDF, to check a receipt against
    /// (tools/verify-receipt.sh): ZensaVik's signed record, where the public
    /// keys are, and this PC's file list (its own SHA-256 of each file here).
    /// </summary>
    public string ToJson()
    {
        var keysUrl = KeysUrl;
        var jws = Signed.Jws;
        var set = LocalFileSet;
        // These strings are the JSON names of the file-list statuses; anything unlisted is written
        // as "not-on-this-pc".
        var status = FileList switch
        {
            RequestFileListStatus.Bound => "bound",
            RequestFileListStatus.Partial => "partial",
            RequestFileListStatus.CollectingPcOnly => "collecting-pc-only",
            RequestFileListStatus.Mismatch => "mismatch",
            _ => "not-on-this-pc",
        };
        // Lists only the files this PC holds, in signed order, with null name, type or hash
        // written as empty strings.
        var files = Payload.Files
            .Select(f => (f, at: Mine(f.FileId)))
            .Where(x => x.at != null)
            .Select(x => new EvidenceReceipt.ReceiptFileEntry(x.f.Index, x.at!.Name ?? "", x.at.Type ?? "", x.at.Bytes, x.at.Sha256 ?? ""))
            .ToList();
        // The format tag and version 1 identify the file's layout to whatever reads it.
        var json = new EvidenceReceipt.ReceiptFileJson("zensavik-evidence-receipt", 1,
            keysUrl, jws, set, status, files);
        // The Web defaults give camelCase property names; indenting keeps the file readable by
        // hand.
        return System.Text.Json.JsonSerializer.Serialize(json,
            new System.Text.Json.JsonSerializerOptions(System.Text.Json.JsonSerializerDefaults.Web) { WriteIndented = true });
    }

    // The name shared by the PDF and its .json file.
    public string FileBaseName
        => $"ZensaVik evidence receipt request {Payload.Request.RequestId.ToString("N")[..8]} {ToLocal(Payload.Request.CreatedAt):yyyy-MM-dd}";
}
