/*
 * Builds the evidence note for a records request as plain lines of text, lays the same lines out
 * as a PDF, and makes a safe file name for it. Optional lines appear only when their fact is
 * recorded, and the sent files with their SHA-256 always come last.
 */
using System.Globalization;

namespace ZensaVik.Core;

public static class RecordsOutNote
{
    /// <summary>
    /// Times are shown in the machine's local zone, with English month names and AM/PM whatever the
    /// culture.
    /// </summary>
    private static string When(DateTime t) =>
        t.ToLocalTime().ToString("d MMMM yyyy 'at' h:mm tt", CultureInfo.InvariantCulture);

    /// <summary>The evidence note's text, one line per fact, with the files sent and their SHA-256 last.</summary>
    public static string Text(RecordsOutLocal l, string? consentSha256Hex = null)
    {
        var s = new System.Text.StringBuilder();
        string who = l.PatientName.Length > 0 ? l.PatientName : "the patient";
        s.AppendLine($"Medical records sent for {who} (ZensaVik).");
        s.AppendLine($"Disclosed to: {l.FromPractice}{(l.Practitioner is { Length: > 0 } ? ", " + l.Practitioner : "")}{(l.ProviderNumber is { Length: > 0 } ? " (provider number " + l.ProviderNumber + ")" : "")}.");
        // Only the first 16 hex characters of the consent fingerprint are printed, so the slice
        // needs a hash at least that long.
        s.AppendLine("Authority: transfer of care - signed patient transfer request (ZensaVik consent" + (consentSha256Hex == null ? "" : ", fingerprint " + consentSha256Hex[..16]) + ").");
        if (l.Data?.Request.CheckWords is { Length: > 0 } consentCheck)
            s.AppendLine(RecordsConsentPdf.CheckedBy(l.FromPractice, consentCheck));
        if (l.MatchedAt is { } m) s.AppendLine($"Patient match checked by {l.MatchedBy} on {When(m)}.");
        // Only the mobile's last three characters go into the note; a shorter or missing number
        // leaves the ending blank.
        string tail = l.Mobile is { Length: >= 3 } ? l.Mobile[^3..] : "";
        if (l.ApprovalOutcome == "approved" && l.ApprovalAnsweredAt is { } pa)
            s.AppendLine($"The patient's approval: given by SMS to the mobile on our file (ending {tail}), with their date of birth matched, {When(pa)}.");
        if (l.Override is { } reason && l.OverrideAt is { } ov)
            s.AppendLine($"The patient's approval was overridden by {l.OverrideBy} on {When(ov)}: {RecordsOverrideText.For(reason)}{(reason == "phone" && l.OverrideDobChecked ? " (date of birth checked on the call)" : "")}{(l.OverrideNote is { Length: > 0 } n ? " (" + n + ")" : "")}.");
        // The sender and the automatic-send remark appear only once SentAt is set, and any scope
        // other than summary reads as all records.
        s.AppendLine($"Sent: {(l.Scope == "summary" ? "a health summary" : "all records")}{(l.SentAt is { } sa ? ", on " + When(sa) + " by " + l.SentBy : "")}{(l.SentAt is not null && l.SentAutomatically ? " (sent automatically once the patient approved)" : "")}.");
        if (l.CheckedAt is { } ca) s.AppendLine($"Files checked as this patient's by {l.CheckedBy} on {When(ca)}.");
        foreach (var f in l.Files ?? [])
            s.AppendLine($"- {f.Name}, SHA-256 {f.Sha256Hex}");
        return s.ToString().TrimEnd();
    }

    /// <summary>The PDF's file name, made safe: "Records transfer out - patient - d MMM yyyy".</summary>
    public static string FileName(string patient, DateTime at) =>
        SafeName.File($"Records transfer out - {(patient.Length > 0 ? patient : "patient")} - {at.ToLocalTime():d MMM yyyy}", ".pdf");

    public static byte[] Pdf(RecordsOutLocal l, string? consentSha256Hex = null)
    {
        var pdf = new PdfWriter();
        pdf.BrandHeader("Health Edition", "Records transfer out", l.PatientName.Length > 0 ? l.PatientName : null);
        // Splitting on newlines and trimming carriage returns turns each AppendLine into one
        // paragraph, whatever line ending was used.
        foreach (var line in Text(l, consentSha256Hex).Split('\n'))
            pdf.Paragraph(line.TrimEnd('\r'), PdfFont.Regular, 10);
        return pdf.Save("Records transfer out", DateTime.UtcNow, (page, pages) => $"Records transfer out  ·  page {page} of {pages}");
    }
}
