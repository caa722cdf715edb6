/*
 * Builds a readable evidence receipt from a signed payload and, optionally, this PC's own record
 * of the same link, and renders it as a PDF or as indented JSON. The signed payload (Signed, read
 * through Payload) supplies the link details, the file entries and the event list. The local record only
 * adds names, full hashes, recipient and staff details, and the constructor drops it unless its
 * transfer id matches. The derived views are the file-list status, the confirmed and mismatched
 * sets, the summary, the timeline rows and the file rows. They are worked out again on every
 * access from those two inputs and Zone, so Zone must be set before rendering to change the times
 * shown.
 */
using System.Globalization;
using System.Text.Json;
using ZensaVik.Contracts;
using static ZensaVik.Contracts.Receipts;

namespace ZensaVik.Core;

/// <summary>One signed receipt, laid out for a person to read. It can be rendered on its own, with
/// nothing fetched.</summary>
public sealed class EvidenceReceipt
{
    public SignedReceipt Signed { get; }
    /// <summary>
    /// The signed payload; every signed fact below is read through it.
    /// </summary>
    public ReceiptPayload Payload => Signed.Payload;

    /// <summary>This PC's own record of the link. Null if this PC didn't send it, or if its transfer
    /// id doesn't match the signed one.</summary>
    public SentLinkRecord? Local { get; }

    /// <summary>Whether the signature was checked against the published keys.</summary>
    public bool SignatureChecked { get; }

    /// <summary>
    /// Shown in the PDF and written to the JSON so a reader can fetch the keys; nothing in this
    /// class fetches it.
    /// </summary>
    public string KeysUrl { get; }

    public EvidenceReceipt(SignedReceipt signed, SentLinkRecord? local, bool signatureChecked,
        string keysUrl = "https://api.transfer-receipts.example/.well-known/zensavik-receipt-keys")
    {
        Signed = signed;
        // A local record for a different transfer would attach the wrong names and hashes, so it
        // is dropped here and every later use of Local sees null.
        Local = local != null && local.TransferId == signed.Payload.Link.TransferId ? local : null;
        SignatureChecked = signatureChecked;
        KeysUrl = keysUrl;
    }

    /// <summary>SHA-256 of the ordered file digests on this PC: what the signed fileSetSha256 says
    /// it should be. Null if the file list isn't on this PC or a digest isn't valid hex.</summary>
    public string? LocalFileSet
    {
        get
        {
            var local = Local;
            // The property pattern fails for a null record and for an empty list, so both give
            // null, as does any digest FileSet.IsHex rejects; otherwise the digests are hashed in
            // the list's own order.
            if (local is not { Files.Count: > 0 } || !local.Files.All(f => FileSet.IsHex(f.Sha256))) return null;
            return FileSet.Hash(local.Files.Select(f => f.Sha256));
        }
    }

    /// <summary>How the file list on this PC relates to the signed file-set hash, if at all.</summary>
    public FileListStatus FileList
    {
        get
        {
            var local = LocalFileSet;
            if (local == null) return FileListStatus.NotOnThisPc;
            // No local list gives NotOnThisPc, and a local list with no signed hash gives
            // ThisPcOnly; otherwise the two strings must be equal character for character for
            // Bound, and anything else is Mismatch.
            return Payload.Link.FileSetSha256 == null ? FileListStatus.ThisPcOnly
                 : Payload.Link.FileSetSha256 == local ? FileListStatus.Bound : FileListStatus.Mismatch;
        }
    }

    /// <summary>
    /// The default arm covers NotOnThisPc.
    /// </summary>
    public string FileListText => FileList switch
    {
        FileListStatus.Bound =>
            "File list from this PC. Its fingerprint (file-set hash) matches the one ZensaVik signed, so the timeline is bound to exactly these files.",
        FileListStatus.ThisPcOnly =>
            "File list from this PC only; timeline signed. This link was made before evidence receipts, so ZensaVik holds no fingerprint of the files.",
        FileListStatus.Mismatch =>
            "Warning: the file list on this PC doesn't match the fingerprint ZensaVik signed. Rely on the signed timeline only.",
        _ =>
            "File list not kept for you on this PC (sent by another Windows user or PC, or before evidence receipts). File names and SHA-256 values aren't shown; the timeline is signed.",
    };

    // ---- Display ------------------------------------------------------------------------------

    // All output is for a reader in this practice: Australian date formats, in the zone Zone gives.
    private static readonly CultureInfo AU = CultureInfo.GetCultureInfo("en-AU");

    /// <summary>The zone times are shown in. Defaults to this PC's zone.</summary>
    public TimeZoneInfo Zone { get; set; } = TimeZoneInfo.Local;

    /// <summary>
    /// Signed times are treated as UTC; a string ParseTime can't read becomes the Unix epoch
    /// instead of throwing, so a bad stamp shows as 1 Jan 1970 UTC shifted into Zone.
    /// </summary>
    private DateTime ToLocal(string at) =>
        TimeZoneInfo.ConvertTimeFromUtc(ParseTime(at) ?? DateTime.UnixEpoch, Zone);

    private string Day(string at) => ToLocal(at).ToString("d MMM yyyy", AU);
    /// <summary>
    /// ToLowerInvariant makes the AM/PM marker lower case, whatever the culture data supplies.
    /// </summary>
    private string Clock(string at) => ToLocal(at).ToString("h:mm tt", AU).ToLowerInvariant();

    // "8/07/2026 10:51:00 pm": day month year with 12-hour time. The time zone going with it is
    // said in ZoneText, not here.
    private string Stamp(string at) => ToLocal(at).ToString("d/MM/yyyy h:mm:ss tt", AU).ToLowerInvariant();

    /// <summary>The zone times are shown in: "Australian Eastern Standard Time (UTC+10:00)". Shown
    /// rather than assumed, because this receipt may be read elsewhere.</summary>
    public string ZoneText
    {
        get
        {
            // The offset is taken at the link's creation time, so a zone with daylight saving
            // shows the offset in force then; with no readable creation time the current time is
            // used.
            var offset = Zone.GetUtcOffset(ParseTime(Payload.Link.CreatedAt) ?? DateTime.UtcNow);
            // Custom TimeSpan formats drop the sign, so it is written separately: an offset of
            // minus three and a half hours shows as "UTC-03:30".
            return $"{Zone.StandardName} " +
                   $"(UTC{(offset < TimeSpan.Zero ? "-" : "+")}{offset:hh\\:mm})";
        }
    }

    /// <summary>"j***@example.com": the first character and the domain of the address, or
    /// "the recipient" when there is no usable address.</summary>
    public static string Mask(string? email)
    {
        if (string.IsNullOrWhiteSpace(email)) return "the recipient";
        var e = email.Trim();
        // LastIndexOf takes the final '@', so everything after it is kept as the domain part.
        var at = e.LastIndexOf('@');
        // at > 0 rejects a value with no '@' or one that starts with '@'; "ab@cd" gives "a***@cd".
        return at > 0 ? e[0] + "***" + e[at..] : "the recipient";
    }

    /// <summary>
    /// Only a count of exactly 1 is singular: Plural(0, "file") gives "0 files" and Plural(3,
    /// "day") gives "3 days".
    /// </summary>
    private static string Plural(int n, string one) => n == 1 ? "1 " + one : $"{n} {one}s";

    /// <summary>"Australia", "New Zealand", "United States": the English name for a country code.
    /// "an unknown country" when there is no code, and the code itself when it isn't recognised.</summary>
    public static string Country(string? code)
    {
        if (string.IsNullOrEmpty(code)) return "an unknown country";
        // RegionInfo throws ArgumentException for a name it doesn't know, and the raw code is then
        // shown instead.
        try { return new RegionInfo(code).EnglishName; }
        catch (ArgumentException) { return code; }
    }

    /// <summary>
    /// Used inside sentences, so the fallback reads correctly after "sent to".
    /// </summary>
    private string Mobile => Payload.Link.MobileLast3 == null ? "their mobile" : "the mobile ending " + Payload.Link.MobileLast3;

    /// <summary>
    /// The method is a '+'-joined list, each part becomes a phrase, and the phrases are joined with
    /// "and". "google+sms" gives "signed in with Google and entered the SMS code sent to …". A null
    /// method counts as SMS, an unknown part reads as the SMS phrase, and photo_id parts are
    /// dropped, so "photo_id" alone yields an empty string.
    /// </summary>
    public string HowChecked(string? method) =>
        string.Join(" and ", (method ?? "sms").Split('+')
            .Where(m => m != "photo_id")
            .Select(m => m switch
            {
                "microsoft" => "signed in with Microsoft",
                "google" => "signed in with Google",
                "phone" => "entered the code read out by phone",
                "device" => "opened it again on a browser already checked",
                "mailbox" => "opened it from their practice's ZensaVik mailbox (unlocked with the practice passphrase)",
                "id" => "passed a photo ID check (Stripe Identity) that staff approved after comparing the verified name and date of birth with their record",
                _ => "entered the SMS code sent to " + Mobile,
            }));

    /// <summary>Why a code was given by phone, for the release line of the timeline.</summary>
    private string CodeGivenWhy() => Payload.Link.IdentityCheck switch
    {
        "signin" or "signin_sms" => "Microsoft or Google sign-in did not complete",
        "phone" => "the code read out by phone didn't work",
        _ => "the SMS code didn't work",
    };

    /// <summary>What the practice asked for.</summary>
    public string CheckRequired => Payload.Link.IdentityCheck switch
    {
        "signin" => "Microsoft or Google sign-in with the address it was sent to" +
            (Payload.Link.CodeChannel == "sms"
                ? ", or an SMS code sent to " + Mobile + " if they couldn't sign in"
                : ", or a code read out by phone if they couldn't sign in"),
        "signin_sms" => "Microsoft or Google sign-in with the address it was sent to, and an SMS code sent to " + Mobile,
        "phone" => "A code read out by phone",
        "photo_id" => "A photo ID check (Stripe Identity) on its own, approved by the staff member who sent it",
        _ => "An SMS code sent to " + Mobile,
    };

    private string FileName(int index)
    {
        // Indexes are zero-based and shown one-based, and the name is added only when this PC's
        // list has that index: index 0 gives "file 1 (name)".
        var f = Local?.Files.FirstOrDefault(f => f.Index == index);
        return f == null ? $"file {index + 1}" : $"file {index + 1} ({f.Name})";
    }

    // ---- What this receipt proves, in order -------------------------------------------------

    /// <summary>Counts of the signed records; they back the summary paragraph.</summary>
    public int Downloaded => Payload.Files.Count(f => f.Downloads > 0 || Payload.Events.Any(e => e.Type == "download" && e.File == f.Index));
    
    /// <summary>
    /// With no local entry for the event's file (no local record at all included), the signed
    /// result stands. Otherwise the reported hash must equal the local one exactly, letter case
    /// included.
    /// </summary>
    private bool MatchesList(ReceiptEvent e)
    {
        var f = Local?.Files.FirstOrDefault(f => f.Index == e.File);
        return f == null || string.Equals(f.Sha256, e.Sha256, StringComparison.Ordinal);
    }

    /// <summary>
    /// Events with no file index are collected as -1, which matches no file entry.
    /// </summary>
    public ISet<int> Confirmed => Payload.Events
        .Where(e => e.Type == "integrity" && e.Result == "match" && MatchesList(e))
        .Select(e => e.File ?? -1).ToHashSet();

    /// <summary>
    /// A file that also has a confirming event is left out, so one good report outweighs a bad one
    /// for the same file.
    /// </summary>
    public ISet<int> Mismatched => Payload.Events
        .Where(e => e.Type == "integrity" && (e.Result != "match" || !MatchesList(e)))
        .Select(e => e.File ?? -1).Where(i => !Confirmed.Contains(i)).ToHashSet();

    /// <summary>
    /// An empty file list is never all confirmed, and a mismatch for any index, -1 included, blocks
    /// it.
    /// </summary>
    public bool AllConfirmed => Payload.Files.Count > 0 && Payload.Files.All(f => Confirmed.Contains(f.Index)) && Mismatched.Count == 0;

    /// <summary>One paragraph to read first. The detail still shows underneath, so nothing here
    /// contradicts it.</summary>
    public string Summary()
    {
        var link = Payload.Link;
        // The count comes from the signed link summary, not from the number of file entries, and
        // both the opening clause and the totals use it.
        var n = link.FileCount;

        var s = new System.Text.StringBuilder();
        s.Append($"{Plural(n, "file")} sent to {Mask(Local?.Recipient)} on {Day(link.CreatedAt)} at {Clock(link.CreatedAt)}");

        // Only the first release says how the recipient got in; later ones appear only in the
        // timeline.
        var released = Payload.Events.FirstOrDefault(e => e.Type == "release");
        // "not opened yet" is used while the link is active, and "never opened" for any other
        // status.
        if (released == null) s.Append(link.Status == "active" ? "; not opened yet" : "; never opened");
        else
        {
            // The date is repeated only when the release fell on a different local day from
            // creation.
            var when = Day(released.At) == Day(link.CreatedAt) ? "at " + Clock(released.At) : "on " + Day(released.At) + " at " + Clock(released.At);
            s.Append($"; recipient {HowChecked(released.Method)} {when} ({Country(released.Country)})");
        }

        var downloaded = Downloaded;
        var confirmed = Payload.Files.Count(f => Confirmed.Contains(f.Index));
        // Download and confirmation counts are stated only once the link has been opened.
        if (released != null)
        {
            if (AllConfirmed) s.Append(n == 1
                ? "; the file was downloaded and confirmed unaltered"
                : $"; all {n} files downloaded and confirmed unaltered");
            else
            {
                s.Append($"; {downloaded} of {n} {(n == 1 ? "file" : "files")} downloaded");
                if (confirmed > 0) s.Append($", {confirmed} confirmed unaltered");
                if (Mismatched.Count > 0) s.Append($", {Mismatched.Count} reported as not matching what was sent");
            }
        }

        // The last deletion event wins; with none, an active link says when it expires and other
        // statuses add nothing.
        var deleted = Payload.Events.LastOrDefault(e => e.Type == "deleted");
        if (deleted != null) s.Append($"; files deleted {Day(deleted.At)} at {Clock(deleted.At)} {Why(deleted.Reason)}");
        else if (link.Status == "active") s.Append($"; the link stays open until {Day(link.ExpiresAt)} at {Clock(link.ExpiresAt)}");

        // The clauses are separated by semicolons and closed with one full stop.
        return s.Append('.').ToString();
    }

    /// <summary>
    /// A null or unknown reason reads as expiry.
    /// </summary>
    private static string Why(string? reason) => reason switch
    {
        "recipient-deleted" => "when the recipient chose 'delete now'",
        "revoked" => "when the practice revoked the link",
        "locked" => "after too many wrong codes locked the link",
        "upload-checks" => "after ZensaVik refused a file that wasn't properly encrypted",
        "used-up" => "after the last allowed opening",
        "account-closed" => "when the account closed",
        _ => "after the link expired",
    };

    /// <summary>The signed events as a timeline, in the zone Zone gives, plus what each of them was.</summary>
    public IReadOnlyList<TimelineRow> Timeline() =>
        Payload.Events.Select(e => new TimelineRow(Stamp(e.At), Describe(e))).ToList();

    public sealed record TimelineRow(string When, string What);

    /// <summary>
    /// One sentence per event. A release with CodeGivenAt set is told as a code given by staff, and
    /// other releases use HowChecked. The integrity arms go in order: a match listed on this PC,
    /// then a match whose hash differs from this PC's list, then every other result. A missing file
    /// index reads as file 1, and an unlisted type is shown as its raw string.
    /// </summary>
    private string Describe(ReceiptEvent e) => e.Type switch
    {
        "created" => $"Link made on {(string.IsNullOrEmpty(e.Device) ? "a practice PC" : e.Device)}" +
                        (Local?.StaffName is { } who ? " by " + who : "") +
                        $"; it expires after {Plural(Payload.Link.ExpiryDays, "day")}.",
        "ready" => "Files encrypted on the sending PC and uploaded; ZensaVik checked each was properly encrypted, and the link was ready to send.",
        "release" => e.CodeGivenAt != null
            ? $"Release {e.Release}: {CodeGivenWhy()}; code given by phone by {e.Staff ?? "staff"}{(e.CalledBack == true ? " " + PhoneCodes.ChecksWords(true, e.RecordsChecked == true, e.EmailMatched) : "")}, {Clock(e.CodeGivenAt)}. The recipient entered it, from {Country(e.Country)}{(e.IpPrefix is { Length: > 0 } pr ? " (network " + pr + ")" : "")}{(e.Browser is { } b ? ", " + b : "")}."
            : $"Release {e.Release}: the recipient {HowChecked(e.Method)}, from {Country(e.Country)}{(e.IpPrefix is { Length: > 0 } p ? " (network " + p + ")" : "")}{(e.Browser is { } br ? ", " + br : "")}{(e.Account is { } a ? ". Account reference " + a : "")}.",
        "download" => $"Download of {FileName(e.File ?? 0)} started{(e.Release is { } r ? $" (release {r})." : ".")}",
        "download-resumed" => $"Download of {FileName(e.File ?? 0)} resumed after a dropped connection.",
        "integrity" when e.Result == "match" && MatchesList(e) =>
            $"The recipient's browser confirmed {FileName(e.File ?? 0)} matched what was sent (SHA-256 {Short(e.Sha256)})" +
            (e.DeviceSigned == true ? ", signed by that browser's key." : "."),
        "integrity" when e.Result == "match" =>
            $"The recipient's browser reported {FileName(e.File ?? 0)} matched, but with SHA-256 {Short(e.Sha256)}, which is NOT the one on this PC's list" +
            (e.DeviceSigned == true ? ", signed by that browser's key." : "."),
        "integrity" =>
            "The recipient's browser reported " + FileName(e.File ?? 0) + " did NOT match what was sent" +
            (e.Sha256 is { } h ? " (it computed SHA-256 " + Short(h) + ")" : " (it couldn't be decrypted)") +
            (e.DeviceSigned == true ? ", signed by that browser's key." : "."),
        "photo-id" => PhotoIdReceiptText.Describe(e, Clock, "link"),
        "receipt-email" => "The practice was emailed that the link had been opened.",
        "link-emailed" => e.Result == "failed"
            ? "ZensaVik's server tried to email the link (server-sent), but the email service refused it."
            : "Link emailed by ZensaVik (server-sent): ZensaVik's server briefly handled the link to send it.",
        "link-sms" => e.Result == "failed"
            ? "ZensaVik's mailer tried to send the link by SMS, but the SMS service refused it."
            : "Link sent by SMS by ZensaVik's mailer" + (Local?.SmsLast3 is { } m2 ? " to the mobile ending " + m2 + "." : "."),
        "ended" => e.Reason switch
        {
            "recipient-deleted" => "The recipient chose 'I've saved everything, delete the files now'. The link stopped working.",
            "revoked" => "The practice revoked the link. It stopped working.",
            "locked" => "Too many wrong codes: the link locked.",
            "upload-checks" => "ZensaVik refused a file because it wasn't properly encrypted, so the link ended.",
            "used-up" => "The link had been opened as many times as it allowed.",
            "account-closed" => "The practice's ZensaVik account closed, so the link stopped working.",
            _ => "The link expired.",
        },
        "deleted" => e.By == "sweeper" ? "The encrypted files were deleted from ZensaVik's storage (by the regular clean-up)."
                                  : "The encrypted files were deleted from ZensaVik's storage at once.",
        _ => e.Type,
    };

    /// <summary>
    /// Only a 64-character value is cut to its first 16 characters plus an ellipsis; other lengths
    /// print whole and null prints nothing.
    /// </summary>
    private static string Short(string? hex) => hex is { Length: 64 } ? hex[..16] + "…" : hex ?? "";

    /// <summary>One row per file, name and full hash from this PC's own record of what it sent.</summary>
    public IReadOnlyList<FileRow> Files() => Payload.Files.Select(f =>
    {
        var local = Local?.Files.FirstOrDefault(x => x.Index == f.Index);
        // A mismatch report wins over a confirmation, which wins over the signed download counter;
        // only that counter, not download events, separates "Not reported" from "Not downloaded".
        var confirmed = Mismatched.Contains(f.Index) ? "Reported as not matching" : Confirmed.Contains(f.Index) ? "Yes" : f.Downloads > 0 ? "Not reported" : "Not downloaded";
        // Name and hash come only from this PC, while the size prefers the local byte count and
        // falls back to the signed one.
        return new FileRow(f.Index + 1, local?.Name ?? "(not on this PC)", Sizes.MB(local?.Bytes ?? f.Bytes), local?.Sha256 ?? "(not on this PC)", confirmed);
    }).ToList();

    public sealed record FileRow(int Number, string Name, string Size, string Sha256, string Confirmed);

    // ---- The rendering ------------------------------------------------------------------------

    public byte[] ToPdf(string generatedBy, DateTime generatedAt)
    {
        var link = Payload.Link;
        // The writer lays content out in call order, so the sequence of calls below is the order
        // on the page.
        var w = new PdfWriter();
        w.Title("ZensaVik evidence receipt");
        w.Space(4);

        w.Field("Practice", link.Practice + (link.PracticeAbn is { } abn ? " (ABN " + abn + ")" : ""));
        w.Field("Link ID", link.PublicId);
        w.Field("Receipt signed", Stamp(Payload.IssuedAt) + " by ZensaVik (Harbourline Pty Ltd)");

        w.Heading("Summary");
        w.Paragraph(Summary());
        // Bold only for a mismatch, so the warning stands apart from the ordinary notes.
        w.Paragraph(FileListText, FileList == FileListStatus.Mismatch ? PdfFont.Bold : PdfFont.Regular, 9.5);

        w.Heading("Details");
        // Recipient details exist only in the local record; the signed record adds nothing to this
        // field.
        w.Field("Sent to", Local?.Recipient is { } email
            ? email + (Local.SmsLast3 is { } sms ? ", and by SMS to the mobile ending " + sms : "")
            : Local?.SmsLast3 is { } three ? "By SMS to the mobile ending " + three : "Not recorded on this PC. ZensaVik never stores the address (only a keyed hash, to check a sign-in).");
        w.Field("Sent from", (string.IsNullOrEmpty(link.SentFrom) ? "a practice PC" : link.SentFrom) +
                             (Local?.StaffName is { } staff ? ", by " + staff : ""));
        w.Field("Sent", Stamp(link.CreatedAt));
        w.Field("Identity check", CheckRequired);
        w.Field("Expiry chosen", Plural(link.ExpiryDays, "day") + ", until " + Stamp(link.ExpiresAt));
        w.Field("Practice notice", link.ReceiptEmail ? "Email to the practice when first opened" : "None chosen");
        // A status outside the four known values is printed as stored.
        w.Field("Status", link.Status switch { "active" => "Open", "expired" => "Expired", "revoked" => "Ended", "exhausted" => "Used up", _ => link.Status });
        w.Field("Times", "Shown in " + ZoneText + ". The signed record uses UTC.");
        // These come from the local record alone, and the label says so, keeping them apart from
        // the signed facts.
        if (Local?.CodesGiven is { Count: > 0 } codes)
            w.Field("Codes given", string.Join("; ", codes) + " (this PC's own record, not part of the signed record)");

        w.Heading("Files");
        // Fixed column widths, and the hash column uses a small monospaced face.
        w.Table([new PdfWriter.Column("#", 20), new PdfWriter.Column("Name", 145), new PdfWriter.Column("Size", 45),
            new PdfWriter.Column("SHA-256 of the original file", 205, PdfFont.Mono, 7), new PdfWriter.Column("Confirmed", 80)],
            Files().Select<FileRow, IReadOnlyList<string>>(f => [f.Number.ToString(CultureInfo.InvariantCulture), f.Name, f.Size, f.Sha256, f.Confirmed]));

        w.Heading("Timeline");
        // The second column takes whatever ContentWidth leaves after the 105 given to the time.
        w.Table([new PdfWriter.Column("Time", 105), new PdfWriter.Column("What happened", PdfWriter.ContentWidth - 105)],
            Timeline().Select<TimelineRow, IReadOnlyList<string>>(r => [r.When, r.What]));

        w.Heading("Verification");
        w.Paragraph("ZensaVik signed the timeline above with its receipt key, so it can't be changed without the change showing. Anyone can check the signature against ZensaVik's published keys.", PdfFont.Regular, 9.5);
        w.Field("Signed record (SHA-256)", Signed.PayloadSha256, 150, 8.5);
        w.Field("Key ID", Signed.Kid, 150, 8.5);
        w.Field("Algorithm", "ES256 (ECDSA P-256 with SHA-256), as a JSON Web Signature (RFC 7515)", 150, 8.5);
        w.Field("Signature", Signed.SignatureText, 150, 8.5);
        w.Field("Published keys", KeysUrl, 150, 8.5);
        w.Field("Signature checked", SignatureChecked ? "Yes, against the published keys when this receipt was made" : "Not checked when this receipt was made", 150, 8.5);
        w.Field("File-set hash (signed)", link.FileSetSha256 ?? "None (link made before evidence receipts)", 150, 8.5);
        w.Field("File-set hash (this PC)", LocalFileSet ?? "No file list on this PC", 150, 8.5);
        w.Space(4);
        w.Paragraph("How to check it: the receipt file saved with this PDF (same name, ending .json) holds the signed record and this PC's file list. Run tools/verify-receipt.sh on it (from the ZensaVik source, with bash, curl, jq and openssl). It fetches the published keys, checks the signature, and works out the file-set hash again from the files' SHA-256 values. To check a file you hold, compare its SHA-256 (on Windows: certutil -hashfile <file> SHA256; on a Mac: shasum -a 256 <file>) with the table above.", PdfFont.Regular, 9);
        w.Paragraph("What it proves: what ZensaVik's records showed when it was signed; that the recipient passed the identity check shown; that their browser reported each file's SHA-256 matched what this PC sent. What it doesn't prove: who physically read the files, or what happened to them after they were saved.", PdfFont.Regular, 9);

        w.Heading("Signed record", 11);
        w.Paragraph("The complete signed record (a JWS). Join the lines without spaces to check it.", PdfFont.Regular, 8.5);
        // The JWS is printed in 96-character lines with no extra spacing, so a reader can join
        // them back exactly.
        foreach (var chunk in Chunks(Signed.Jws, 96)) w.Paragraph(chunk, PdfFont.Mono, 6.5, 0, 0);

        // The footer callback receives the page number and the page count. generatedAt is turned
        // into UTC first (an Unspecified kind counts as local) and then into Zone.
        return w.Save("ZensaVik evidence receipt " + link.PublicId, generatedAt, (page, pages) =>
            $"Generated by {generatedBy} on {TimeZoneInfo.ConvertTimeFromUtc(generatedAt.ToUniversalTime(), Zone).ToString("d/MM/yyyy h:mm tt", AU).ToLowerInvariant()}  ·  Link ID {link.PublicId}  ·  Page {page} of {pages}");

        static IEnumerable<string> Chunks(string s, int size)
        {
            // Math.Min trims the final chunk: a 200-character string gives 96, 96 and 8.
            for (var i = 0; i < s.Length; i += size) yield return s.Substring(i, Math.Min(size, s.Length - i));
        }
    }

    // ---- The same signed record, as data ------------------------------------------------------

    /// <summary>The signed record (its JWS) as one indented JSON object, with the published keys'
    /// address, this PC's file-set hash and file list, and how that list relates to the signature
    /// ("bound", "this-pc-only", "mismatch" or "not-on-this-pc").</summary>
    public string ToJson()
    {
        var keysUrl = KeysUrl;
        var jws = Signed.Jws;
        var fileSetSha256 = LocalFileSet;
        // The JSON spelling of each FileListStatus value.
        var fileList = FileList switch
        {
            FileListStatus.Bound => "bound",
            FileListStatus.ThisPcOnly => "this-pc-only",
            FileListStatus.Mismatch => "mismatch",
            _ => "not-on-this-pc",
        };
        // With no local record, the files array is empty rather than null.
        var files = (Local?.Files ?? []).Select(f => new ReceiptFileEntry(f.Index, f.Name, f.Type, f.Bytes, f.Sha256)).ToList();
        // The type tag and version number let a reader recognise the format of the saved file.
        var document = new ReceiptFileJson("zensavik-evidence-receipt", 1, keysUrl, jws, fileSetSha256, fileList, files);
        // Web defaults write camelCase property names, so Jws becomes "jws" and FileSetSha256
        // becomes "fileSetSha256".
        return JsonSerializer.Serialize(document, new JsonSerializerOptions(JsonSerializerDefaults.Web) { WriteIndented = true });
    }

    /// <summary>Base name for the saved files: "ZensaVik evidence receipt {public-id first 8}
    /// {yyyy-MM-dd of when the link was made}".</summary>
    public string FileBaseName =>
        $"ZensaVik evidence receipt {Payload.Link.PublicId[..Math.Min(8, Payload.Link.PublicId.Length)]} {ToLocal(Payload.Link.CreatedAt):yyyy-MM-dd}";

    /// <summary>The saved JSON receipt: the signed record, this PC's file list, and how the two
    /// relate.</summary>
    public sealed record ReceiptFileJson(
        string Type,
        int V,
        string? KeysUrl,
        string? Jws,
        string? FileSetSha256,
        string? FileList,
        IReadOnlyList<ReceiptFileEntry> Files);

    /// <summary>
    /// Index keeps the zero-based value from the local list.
    /// </summary>
    public sealed record ReceiptFileEntry(int Index, string Name, string Type, long Bytes, string Sha256);
}
