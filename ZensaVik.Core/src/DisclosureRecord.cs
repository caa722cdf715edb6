/*
 * Builds the plain-text record of a release and the lines that describe delivery, recipient
 * checks, evidence receipts and openings. Build joins labelled lines into one block per document,
 * using LinkMethod and EvidenceLine for delivery and its local Check for each file's tick-off,
 * while SentBy and WithSms produce the "Link sent by" text that the caller passes in. OpenedNote
 * and ReleaseLines walk a transfer's receipts in opening order and describe each check through
 * MethodText. Everything is stateless apart from one fixed culture, so dates read the same on
 * every PC. Local treats a time of unspecified kind as UTC, while Label and Day shift only values
 * already marked UTC.
 */
using ZensaVik.Contracts;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.IO;

namespace ZensaVik.Core;

/// <summary>The written record of how a release was sent: what was sent, to whom, and by what method.</summary>
public static class DisclosureRecord
{
    /// <summary>
    /// A fixed culture keeps day-first dates and the am/pm marker the same whatever the PC's own
    /// regional settings are.
    /// </summary>
    private static readonly CultureInfo AU = CultureInfo.GetCultureInfo("en-AU");

    /// <summary>A link email that ZensaVik's server sent for the practice.</summary>
    public const string ServerSent = "Link emailed by ZensaVik (server-sent)";

    /// <summary>
    /// This placeholder is used when there is no opened email and no finished send, so staff can
    /// see what to fill in. WithSms uses its own wording for that gap.
    /// </summary>
    private const string Unknown = "[how the link email was sent]";

    /// <summary>Which way the link email went. A device identifier is never shown.</summary>
    public static string SentBy(IOpenedEmail? email) =>
        email is { Opened: true } e
            ? e.AppLabel switch
            {
                "Outlook (classic)" => "Email (Outlook classic)",
                "the new Outlook" => "Email (new Outlook)",
                _ => "Email",
            }
            : Unknown;

    /// <summary>Which way a confirmed send went.</summary>
    public static string SentBy(DirectSend? sent) =>
        sent is { Done: true } ? sent.Account.Provider == MailProvider.ZensaVik
            ? ServerSent : "Email sent by ZensaVik from " + MailAccount.Label(sent.Account)
            : Unknown;

    /// <summary>How a link to a practice's own mailbox is said for people.</summary>
    public static string ToMailbox(string practice) => "To " + practice + "'s ZensaVik mailbox";

    /// <summary>How the link email went, with the phone to read the SMS code being added when there
    /// is one.</summary>
    public static string WithSms(string? emailSentBy, string? smsLast3, bool smsSent) =>
        smsSent
            ? "SMS by ZensaVik to the mobile ending " + smsLast3 +
                (emailSentBy == null ? "" : "; " + emailSentBy)
            : emailSentBy ?? "[how the link was sent]";

    /// <summary>One record per document, each with the file it was made from.</summary>
    public static string Build(IEnumerable<string> documents, SecureLinkResult link, DateTime when,
        string? recipient, string sentBy, AppSettings settings, string? staffName,
        ReleaseAuthority? authority, string releasedWith,
        string? reference = null, RecordSubject? subject = null,
        IReadOnlyList<DateTime?>? checkedAt = null,
        string? recipientName = null, IReadOnlyList<DateTime?>? previewedAt = null,
        string? recipientCompany = null, string? originals = null,
        string? recipientKind = null, TransferCheck? transfer = null)
    {
        // Transfer details only ride a release backed by a signed form.
        if (authority?.SignedForm != true) transfer = null;
        // The reference is cleaned before the null test further down, so that test and the "Their
        // reference" line both see the cleaned value.
        reference = TheirReference.Clean(reference);
        // Lines end in CRLF. Each document's block is joined to the next with two of them, which
        // leaves a blank line between records.
        var nl = "\r\n";
        // The time is formatted as given, with no shift between UTC and local, unlike the Label
        // calls used for ticks and previews. The day has no leading zero, the month has two digits
        // and the clock is 12-hour.
        var whenText = when.ToString("d/MM/yyyy h:mm tt", AU);
        // The same name or placeholder also appears in the same-patient line, so both lines name
        // one person.
        var by = staffName ?? "[your name]";
        // Person, practice or both: every part is cleaned and kept short before it is joined, and
        // the parts left empty are dropped.
        var words = settings.Words;
        // The practice's word set supplies the heading, the subject and reference labels, and the
        // transfer, approval and missing-authority wording.
        var terms = words.Terms;
        // Each part is cleaned with its own length limit (50 for the kind, 100 for the name and
        // company), and parts that come back null are dropped. For example, a kind and a company
        // with no name give "kind, company".
        var recipientParts = string.Join(", ", new[]
        {
            RecordSubject.Clean(recipientKind, 50),
            RecordSubject.Clean(recipientName, 100),
            RecordSubject.Clean(recipientCompany, 100),
        }.Where(n => n != null));
        // There are four cases. With no address and no parts, the placeholder is used. With no
        // address, the parts stand alone. With an address and no parts, the bare address is used.
        // With both, the result is "parts <address>".
        var to = recipient == null
            ? (recipientParts.Length > 0 ? recipientParts
                : "[recipient name and email / organisation]")
            : recipientParts.Length == 0 ? recipient
            : recipientParts + " <" + recipient + ">";
        // The index i lines each document up with the checkedAt and previewedAt lists. Only the
        // file name, without folder or extension, is shown. Optional lines appear only when their
        // value is present. The form, birth date and same-patient lines can appear only under a
        // signed form, because transfer was cleared otherwise. A null authority prints the word
        // set's gap text.
        return string.Join(nl + nl, documents.Select((doc, i) => words.Heading + " - " + whenText + nl
            + (subject?.Name is { } fileNamed ? terms.SubjectLabel + ": " + fileNamed + nl : "")
            + (transfer?.DateOfBirth is { } birthOnFile ? "Date of birth: " + DateOfBirth.Text(birthOnFile) + nl : "")
            + (subject?.Reference is { } fileRef ? terms.ReferenceLabel + ": " + fileRef + nl : "")
            + "Documents: " + Path.GetFileNameWithoutExtension(doc) + nl
            + (Check(i) is { } check ? check + nl : "")
            + "Sent to: " + to + nl
            + (reference == null ? "" : "Their reference: " + reference + nl)
            + (authority?.Transfer ?? false ? words.NewPlace + nl : "")
            + "Method: " + LinkMethod(link) + nl
            + "Link sent by: " + sentBy + nl
            + (EvidenceLine(link) is { } evidence ? evidence + nl : "")
            + "Authority: " + (authority?.Record ?? words.AuthorityGap) + nl
            + (transfer?.Form is { } form
                ? "Request form: " + form.Name + ", SHA-256 " + form.Sha256 + " (not sent)" + nl : "")
            + (transfer?.SamePatientAt is { } tied ? "Same patient: checked against the request form by "
                + by + ", " + Label(tied) + nl : "")
            + (authority?.Approval ?? false ? "Approved by: " + words.ApproverName + nl : "")
            + "Copies on this PC: none made (encrypted on this PC and uploaded)" + nl
            + (string.IsNullOrEmpty(originals) ? "" : originals + nl)
            + "Released by: " + by + " (" + releasedWith + ")"));

        // When the recipient ticked this file off, and when they had previewed it.
        string? Check(int i) =>
            checkedAt != null && i < checkedAt.Count && checkedAt[i] is { } at
                ? "Checked: right file" + (subject == null ? "" : " for " + subject.Display) +
                    (previewedAt != null && i < previewedAt.Count && previewedAt[i] is { } opened
                        ? ", previewed " + Label(opened) : "") +
                    ", ticked " + Label(at)
                : null;
    }

    /// <summary>How a link was delivered, named plainly.</summary>
    public static string LinkMethod(SecureLinkResult link)
    {
        // Both delivery routes share this opening, and both end with the expiry date as a day
        // only.
        var head = "Secure link (ZensaVik, end-to-end encrypted), ";
        // A mailbox delivery replaces the recipient-check wording entirely. Otherwise CheckText
        // describes how the person proved who they were.
        return head + (link.Mailbox is { } mailbox
            ? "delivered to " + mailbox + "'s ZensaVik mailbox, which only that organisation can open"
            : "recipient checked by " + CheckText(link.Check, link.Channel, link.ToLast3))
            + ", expires " + Day(link.ExpiresAt);
    }

    /// <summary>The reference to quote when asking the recipient to confirm the files match, when the
    /// server keeps one. Phrased the same in every record of sending those files, so staff learn one
    /// reference and not three phrasings of it.</summary>
    public static string? EvidenceLine(SecureLinkResult link)
        => string.IsNullOrEmpty(link.PublicId) ? null
        : "Evidence receipt: available from Menu > Sent links, link ID " + link.PublicId;

    /// <summary>The reference to quote when asking the recipient to confirm the files match, when one is
    /// kept. Phrased the same as for a link, so staff learn one reference and not three phrasings of it.</summary>
    public static string? EvidenceLine(TransferSummary t)
        => string.IsNullOrEmpty(t.PublicId) ? null
        : "Evidence receipt available: link ID " + t.PublicId + (t.FilesMismatched > 0
            ? $", {t.FilesMismatched} file{(t.FilesMismatched == 1 ? "" : "s")} reported as not matching by the recipient"
            : t.FileCount > 0 && t.FilesConfirmed >= t.FileCount
                ? ", files confirmed unaltered by the recipient"
            : t.FilesConfirmed > 0
                ? $", {t.FilesConfirmed} of {t.FileCount} files confirmed unaltered by the recipient"
            : "");

    /// <summary>The evidence line for a request, described in its own words: it is "did the files match
    /// what I sent", which for a request means what the uploader sent, not what staff released.</summary>
    public static string? EvidenceLine(DocumentRequestSummary r)
        => "Evidence receipt available: request ID " + r.RequestId.ToString("D") +
            (r.FilesMismatched > 0
                ? $", {r.FilesMismatched} file{(r.FilesMismatched == 1 ? "" : "s")} did not match the uploader's fingerprint"
                : r.FilesCollected > 0 && r.FilesConfirmed >= r.FilesCollected
                    ? ", files confirmed unaltered"
                : r.FilesConfirmed > 0
                    ? $", {r.FilesConfirmed} of {r.FilesCollected} files confirmed unaltered"
                : "");

    /// <summary>The entry staff write in the received record for a request they have collected
    /// documents from.</summary>
    public static string ReceivedNote(DocumentRequestSummary r, DateTime? collectedAt)
        => "Documents received - "
            + Local(collectedAt ?? r.CreatedAt).ToString("d/MM/yyyy h:mm tt", AU) + "\r\n"
            + "Documents: " + r.DocumentTypeLabel
            + " (" + r.FilesCollected + " file" + (r.FilesCollected == 1 ? "" : "s") + " collected)\r\n"
            + "Method: ZensaVik request (end-to-end encrypted upload)"
            + (r.ToLast3 is { } m ? ", uploader's mobile ending " + m : "") + "\r\n"
            + "Requested by: " + (string.IsNullOrEmpty(r.RequestedBy) ? "[your name]" : r.RequestedBy)
            + " on " + Local(r.CreatedAt).ToString("d/MM/yyyy", AU) + "\r\n"
            + EvidenceLine(r);

    /// <summary>
    /// Only the channel "phone" gives read-out wording. Any other value, including null, is
    /// described as an SMS code, with a placeholder when the last three digits are missing.
    /// </summary>
    private static string Code(string? channel, string? last3) =>
        channel == "phone" ? "code read out by phone"
            : "SMS code to mobile ending " + (last3 ?? "[mobile]");

    /// <summary>
    /// Unrecognised check values fall through to Code. A check of "phone" forces phone wording.
    /// Otherwise the channel decides, and the check itself is used when the channel is null. For
    /// example, check "sms" with a null channel gives SMS wording.
    /// </summary>
    private static string CheckText(string? check, string? channel, string? last3) => check switch
    {
        "signin" => "Microsoft or Google sign-in with the address it was sent to (or "
            + Code(channel, last3) + " if they can't sign in)",
        "signin_sms" => "Microsoft or Google sign-in with the address it was sent to, and SMS code to mobile ending "
            + (last3 ?? "[mobile]"),
        "photo_id" => "a photo ID check (Stripe Identity) approved by staff",
        _ => Code(check == "phone" ? "phone" : channel ?? check, last3),
    };

    /// <summary>Describes how a recipient was checked, for the record and for the file.</summary>
    public static string MethodText(string? method, string? codeChannel, string? last3,
        string? codeGivenBy = null, bool? calledBack = null, bool? recordsChecked = null,
        bool? emailMatched = null)
    {
        // A code given on a call back carries what staff checked on that call.
        if (codeGivenBy != null && calledBack == true)
            codeGivenBy = codeGivenBy + " "
                + PhoneCodes.ChecksWords(true, recordsChecked == true, emailMatched);
        // A null method falls back to "phone" or "sms" from the code channel. A combined method is
        // split on '+', so "google+phone" gives "Google sign-in and code read out by phone". Parts
        // equal to "photo_id" are dropped, and unknown parts are worded as SMS. Call-back check
        // wording is added to the giver's name only when calledBack is true.
        return string.Join(" and ", (method ?? (codeChannel == "phone" ? "phone" : "sms")).Split('+')
            .Where(p => p != "photo_id").Select(p => p switch
            {
                "microsoft" => "Microsoft sign-in",
                "google" => "Google sign-in",
                "phone" => codeGivenBy != null ? "code given by phone by " + codeGivenBy : "code read out by phone",
                "device" => "a browser already checked",
                "mailbox" => "opened from their ZensaVik mailbox",
                "id" => "a photo ID check approved by staff",
                _ => "SMS code to mobile ending " + (last3 ?? "[mobile]"),
            }));
    }

    /// <summary>The record's line for when the recipient first opened the link.</summary>
    public static string? OpenedNote(TransferSummary t)
    {
        // With no receipts the link was never opened, so the record gets no opened line at all.
        if (t.Receipts.Count == 0) return null;
        // The earliest receipt gives both the opening time and the check method. Later openings
        // are described only by ReleaseLines.
        var first = t.Receipts.OrderBy(r => r.OpenedAt).First();
        // The deletion note appears only when the recipient ended the link. The evidence line,
        // when there is one, follows after a full stop.
        return "Opened by recipient " + Local(first.OpenedAt).ToString("d/MM/yyyy h:mm tt", AU) +
            ", checked by " + MethodText(first.Method, t.CodeChannel, t.ToLast3, first.CodeGivenBy, first.CodeCalledBack, first.CodeRecordsChecked, first.CodeEmailMatched) +
            (t.EndedBy == "recipient" ? "; files deleted by the recipient after saving" : "") +
            (EvidenceLine(t) is { } evidence ? ". " + evidence : "");
    }

    /// <summary>How a link was opened, one line per opening.</summary>
    public static IReadOnlyList<string> ReleaseLines(TransferSummary t) =>
        t.Receipts.OrderBy(r => r.OpenedAt).Select(r => Local(r.OpenedAt).ToString("d/MM/yyyy h:mm tt", AU) + ": " +
            MethodText(r.Method, t.CodeChannel, t.ToLast3, r.CodeGivenBy, r.CodeCalledBack, r.CodeRecordsChecked, r.CodeEmailMatched) +
            (string.IsNullOrEmpty(r.Country) ? "" : ", from " + r.Country) +
            (r.FilesSaved.Count > 0 ? $", saved {r.FilesSaved.Count} file{(r.FilesSaved.Count == 1 ? "" : "s")}" : "" )).ToList();

    /// <summary>
    /// Times from the server can arrive with an unspecified kind and are taken as UTC here. Local
    /// values pass through ToLocalTime unchanged.
    /// </summary>
    private static DateTime Local(DateTime t) =>
        (t.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(t, DateTimeKind.Utc) : t).ToLocalTime();

    /// <summary>
    /// Unlike Local, a time of unspecified kind is shown as given, and only the date is kept.
    /// </summary>
    private static string Day(DateTime t) =>
        (t.Kind == DateTimeKind.Utc ? t.ToLocalTime() : t).ToString("d/MM/yyyy", AU);

    /// <summary>A moment shown to staff, in the office's day. A UTC value is shifted to local time;
    /// any other is shown as given.</summary>
    internal static string Label(DateTime t) =>
        (t.Kind == DateTimeKind.Utc ? t.ToLocalTime() : t).ToString("d/MM/yyyy h:mm tt", AU);
}
