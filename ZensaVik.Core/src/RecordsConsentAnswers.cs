/*
 * Turns an uploaded consent JSON into a RecordsConsentAnswers, or rejects it with one fixed
 * message. Parse first checks the byte size, then deserializes, then runs Valid. Valid looks up
 * the wording first, because the later checks need that wording's child rule and its required
 * count of agreed points. Every rejection returns the same message, so the caller never learns
 * which check failed.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using ZensaVik.Contracts;

namespace ZensaVik.Core;

/// <summary>What a patient agreed to, filled out, and signed: one of each per request.</summary>
/// <param name="V">Always 1 while this record exists.</param>
/// <param name="Wording">Wire value of the consent wording.</param>
/// <param name="WordingSha256">The wording's sha256 at signing. Hex.</param>
/// <param name="Request">The scope this rode on. Null on files synced before the selector shipped, which were always full. <see cref="Scope"/> reads that.</param>
/// <param name="ForOthers">Whether the signer also signs for the listed children. Null reads as false.</param>
public sealed record RecordsConsentAnswers(
    int V,
    string Wording,
    string WordingSha256,
    ConsentPatient Patient,
    List<ConsentChild> Children,
    ConsentPreviousPractice PreviousPractice,
    ConsentReceiving Receiving,
    int Agreed,
    ConsentSignature Signature,
    DateTime SignedAt,
    ConsentRequestScope? Request = null,
    bool? ForOthers = null)
{
    /// <summary>
    /// Web defaults read camelCase property names and match them without regard to case.
    /// </summary>
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// A null string always fails, even for optional fields. Required fields must also hold a
    /// non-blank character, so "  " passes ok(s, 100) but fails ok(s, 100, true).
    /// </summary>
    internal static bool ok(string? s, int max, bool required = false) =>
        s is not null && s.Length <= max && (!required || s.Trim().Length > 0);

    /// <summary>
    /// Only the exact form yyyy-MM-dd with a year of 1900 or later passes, so "2001-2-3" and
    /// "1899-12-31" both fail.
    /// </summary>
    internal static bool ok_date(string s) =>
        DateOnly.TryParseExact(s, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var d)
        && d.Year >= 1900;

    /// <summary>
    /// The date of birth must already have passed ok_date, or ParseExact throws. ToLocalTime makes
    /// the signing day depend on the machine's time zone.
    /// </summary>
    internal static bool ok_minor(string dob, DateTime signedAt)
    {
        var d = DateOnly.ParseExact(dob, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        var s = DateOnly.FromDateTime(signedAt.ToLocalTime());
        // For a birth date of 2010-06-15, a signing on 2024-06-14 gives 14 - 1 = 13, a minor,
        // while a signing on 2024-06-15 gives 14, not a minor.
        var age = s.Year - d.Year - (s < d.AddYears(s.Year - d.Year) ? 1 : 0);
        return age < RecordsConsent.ChildAgeLimit;
    }

    public bool SignsForOthers => ForOthers == true;

    /// <summary>Null reads as the full scope, because that's what they signed when they didn't know there was a choice.</summary>
    public ConsentRequestScope Scope => Request ?? new ConsentRequestScope("full", false, "");

    /// <summary>First, then other names, then surname, blanks skipped and spaces trimmed from the ends.</summary>
    public string PatientName => string.Join(" ", new[] { Patient.FirstName, Patient.OtherNames, Patient.Surname }
        .Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x.Trim()));

    /// <summary>512 KiB: the largest consent file accepted.</summary>
    public const int MaxBytes = 512 * 1024;

    /// <summary>Valid, and why not.</summary>
    public static (RecordsConsentAnswers? file, string? why) Parse(Stream stream)
    {
        // The stream must be seekable. An empty stream is rejected, 524288 bytes passes and 524289
        // bytes fails.
        if (stream.Length is > MaxBytes or 0)
            return (null, "The consent isn't complete, so it wasn't saved.");

        RecordsConsentAnswers? a;
        try
        {
            // Reading always starts at 0, and finally puts the position back to 0 so the caller
            // can read the stream again.
            stream.Position = 0;
            a = JsonSerializer.Deserialize<RecordsConsentAnswers>(stream, Json);
        }
        catch (JsonException)
        {
            return (null, "The consent isn't complete, so it wasn't saved.");
        }
        finally { stream.Position = 0; }

        if (a is null || !Valid(a))
            return (null, "The consent isn't complete, so it wasn't saved.");

        return (a, null);
    }

    /// <inheritdoc cref="Parse(Stream)"/>
    public static (RecordsConsentAnswers? file, string? why) Parse(byte[] json) => Parse(new MemoryStream(json, false));

    static bool Valid(RecordsConsentAnswers a)
    {
        var p = a.Patient;
        // A missing address becomes empty strings, which pass because none of its fields are
        // required.
        var addr = p?.Address ?? new ConsentAddress("", "", "", "");
        var sig = a.Signature;
        // Null strokes become an empty list, which only a typed signature accepts.
        var strokes = sig?.Strokes ?? new();

        // The wording must be known and its hash must match what was signed.
        var w = RecordsConsent.For(a.Wording);
        if (a.V != 1 || w is null || a.WordingSha256 != w.Sha256Hex) return false;

        if (p is null || !ok(p.FirstName, 100, true) || !ok(p.OtherNames, 100) || !ok(p.Surname, 100, true)
            || !ok_date(p.DateOfBirth) || !ok(addr.Street, 200) || !ok(addr.Suburb, 100) || !ok(addr.State, 3)
            || !ok(addr.Postcode, 4) || !ok(p.Email, 254) || !ok(p.Phone, 20, true)) return false;

        var kids = a.Children ?? [];
        var childrenOk = kids.Count <= RecordsConsent.MaxChildren && kids.All(c => ok(c.Name, 100, true) && ok_date(c.DateOfBirth));
        // This must run before the minor check, whose ParseExact would throw on a bad child date.
        if (!childrenOk) return false;

        // Where the wording's last point covers others, every child must be a minor at signing.
        if (w.LastPointForOthers && kids.Any(c => !ok_minor(c.DateOfBirth, a.SignedAt))) return false;

        var prev = a.PreviousPractice;
        if (prev is null || !ok(prev.Name, 200, true) || !ok(prev.Address, 200)
            || !ok(prev.Phone, 20) || !ok(prev.Doctor, 100)) return false;
        // This address is optional, but when present it needs a suburb and a state.
        var pa = prev.PatientAddress;
        if (pa is not null && (!ok(pa.Street, 200) || !ok(pa.Suburb, 100, true) || !ok(pa.State, 3, true) || !ok(pa.Postcode, 4))) return false;

        var rv = a.Receiving;
        if (rv is null || !ok(rv.Practice, 200) || !ok(rv.Address, 400) || !ok(rv.Phone, 30)
            || !ok(rv.Email, 254) || !ok(rv.Doctor, 100) || !ok(rv.ProviderNumber, 8)) return false;

        // The scope must be exactly "full" or "summary", and the match is case-sensitive.
        if (a.Request is not null && (a.Request.Send is not ("full" or "summary") || !ok(a.Request.Reason, 200))) return false;
        // Agreed must equal the count the wording requires with or without children. If the
        // wording covers others and children are listed, ForOthers must be true.
        if (a.Agreed != w.Required(a.ForOthers == true)
            || (w.LastPointForOthers && kids.Count > 0 && a.ForOthers != true)) return false;

        if (sig is null || !ok(sig.Name, 100, true)) return false;
        // A drawn signature needs at least one stroke.
        if (!sig.Typed && strokes.Count == 0) return false;
        // At most 200 strokes are allowed, each with at most 2000 points, and every point must
        // hold exactly two numbers.
        if (strokes.Count > 200 || !strokes.All(s => s.Count <= 2000 && s.All(pt => pt.Length == 2))) return false;
        // Width and height must each be between 1 and 4000.
        if (sig.Width is <= 0 or > 4000 || sig.Height is <= 0 or > 4000) return false;

        return true;
    }
}
