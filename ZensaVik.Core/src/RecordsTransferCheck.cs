/*
 * Turns a sent transfer and the patient's completed consent form into plain sentences for the
 * outcome screens. Differences compares the form's names and birth date with the local transfer
 * snapshot, and uses Dob to write dates out. CheckWords, InPersonWords and IdentityWords turn the
 * recorded identity check, remote or in person, into a phrase. IdentityWords prefers wording
 * already stored on the record.
 */
using System.Globalization;
using System.Linq;
using System.Text;

namespace ZensaVik.Core;

/// <summary>
/// The outcome-screen COMPARISON for a records transfer, shared by the Main app's transfer
/// detail and the consent tab: which identity particulars on the completed form differ
/// (accent-, space-, case- and punctuation-insensitive) from the record we transmitted, and what
/// we checked their ID against.
/// </summary>
public static class RecordsTransferCheck
{
    /// <summary>Which identity particulars on the completed form differ from what we transmitted
    /// — empty when the form is consistent with the record (the normal case). Accent-, space-,
    /// case- and punctuation-insensitive, because digitised names carry stray spaces and
    /// transliteration ("Renée" / "Renee"): the comparison flags a real difference, not a
    /// keyboard that can't produce an accent.</summary>
    public static IReadOnlyList<string> Differences(RecordsConsentAnswers a, RecordsTransferLocal local)
    {
        // FormD splits accented letters into a base letter plus combining marks. Keeping only
        // letters then drops those marks along with spaces, hyphens, apostrophes and digits, so
        // "Renée" and "renee" both become "RENEE".
        static string N(string s) => new string(s.Normalize(NormalizationForm.FormD)
            .Where(char.IsLetter).ToArray()).ToUpperInvariant();
        var d = new List<string>();
        // In each message "you entered" is the transmitted record and "the patient entered" is the
        // form, both trimmed but otherwise as typed.
        if (N(a.Patient.FirstName) != N(local.PatientFirstName))
            d.Add($"First name: you entered {local.PatientFirstName.Trim()}, the patient entered {a.Patient.FirstName.Trim()}.");
        // an EMPTY snapshot middle name means "no check"; only a non-empty pair is compared
        if (N(local.PatientMiddleName ?? "").Length > 0
            && N(a.Patient.OtherNames ?? "").Length > 0 && N(a.Patient.OtherNames) != N(local.PatientMiddleName))
            d.Add($"Middle name: you entered {local.PatientMiddleName!.Trim()}, the patient entered {a.Patient.OtherNames!.Trim()}.");
        if (N(a.Patient.Surname) != N(local.PatientSurname))
            d.Add($"Surname: you entered {local.PatientSurname.Trim()}, the patient entered {a.Patient.Surname.Trim()}.");
        // Birth dates are compared as raw strings with no normalising, so any textual difference
        // counts.
        if (a.Patient.DateOfBirth != local.DateOfBirth)
            d.Add($"Date of birth: you entered {Dob(local.DateOfBirth)}, the patient entered {Dob(a.Patient.DateOfBirth)}.");
        // Lines come out in the order first name, middle name, surname, date of birth.
        return d;
    }

    /// <summary>"25 December 2005" from an ISO yyyy-MM-dd value — unambiguous written out, the way
    /// both the outcome screen and the transfer detail show a date for comparison.</summary>
    public static string Dob(string iso) =>
        DateOnly.TryParseExact(iso, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
            ? d.ToString("d MMMM yyyy", CultureInfo.InvariantCulture) : iso;

    /// <summary>The quality-review identity claim for a consent, folding in the token-level photo
    /// ID: a "+photo_id" receipt is the SAME claim as the base method plus "I matched the photo
    /// with Stripe" (records-identity-tokens.md §7 — the token changes what's claimed and lays an
    /// audit trail, it can never loosen a check). For the base method and the watermark
    /// variants, identical to the base mapping.</summary>
    public static string CheckWords(string method, string? last3 = null)
    {
        // For a method that isn't a photo-ID variant, the wording is the base method's alone.
        if (!ZensaVik.Contracts.ReleaseMethods.WithPhotoId(method)) return BaseCheckWords(method, last3);
        var hasExtra = method.Split('+')[0] != "photo_id";   // photo_id alone: just the base claim
        // With a base other than photo_id, the photo-ID clause follows the base wording.
        return BaseCheckWords(method, last3) + (hasExtra ? ", and checking their photo ID (driver's licence or passport) with Stripe" : "");
    }

    private static string BaseCheckWords(string method, string? last3)
    {
        // Only the text before the first '+' picks the wording, and a null method reads as "sms".
        // Any unrecognised base falls through to the SMS sentence. The digits appear only when
        // last3 has exactly three characters, for example "(ending 123)".
        var baseMethod = (method ?? "sms").Split('+')[0];
        return baseMethod switch
        {
            "photo_id" => "checking their photo ID (driver's licence or passport) with Stripe",
            "microsoft" => "having them sign in with their Microsoft account",
            "google" => "having them sign in with their Google account",
            "phone" => "calling them back and giving them a one-time code",
            _ => "sending this form to the mobile number on their file" + (last3 is { Length: 3 } ? " (ending " + last3 + ")" : "") + ", with a one-time SMS code",
        };
    }

    /// <summary>The "Checked ID" claim for PAPER/in-person identity. For "Known to the practice"
    /// the colleague's name is the record. Otherwise names the type staff checked — guidance
    /// paraphrased into plain words (records-transfers.md §13.2).</summary>
    public static string InPersonWords(string staff, string idType)
    {
        // Trimming lets a padded " Known to the practice " match, but the match is case-sensitive.
        // Any other type is lowercased, so "Passport" gives "checking their passport in person
        // (staff)".
        var id = idType.Trim();
        return id == PaperIdKnown ? $"knowing them in person ({staff})" : $"checking their {id.ToLowerInvariant()} in person ({staff})";
    }

    /// <summary>
    /// The same text is the last entry of PaperIdTypes, so choosing it there selects the "knowing
    /// them in person" wording.
    /// </summary>
    public const string PaperIdKnown = "Known to the practice";

    /// <summary>The record's one-line identity claim for the detail page: the specific remote
    /// check named in words, the ID type for a paper form, its own words for an in-person known
    /// identity, or the SMS default when the record pre-dates identity notation.</summary>
    public static string IdentityWords(RecordsTransferLocal local)
    {
        // A stored IdCheck is returned verbatim and wins even over a paper consent.
        if (local.IdCheck is { } c) return c;
        if (local.PaperConsent)
        {
            // This paper wording carries no staff name. A missing or blank type falls back to
            // "checking their ID in person".
            var pit = local.PaperIdType?.Trim() ?? "";
            return pit == PaperIdKnown ? "knowing them in person"
                : !string.IsNullOrWhiteSpace(local.PaperIdType) ? "checking their " + pit.ToLowerInvariant() + " in person" : "checking their ID in person";
        }
        // Without last3, the SMS fallback names no digits.
        return CheckWords("sms");
    }

    /// <summary>The sender's offered ID types for paper/in-person consent (§13.2) — the
    /// first is the default.</summary>
    public static readonly IReadOnlyList<string> PaperIdTypes =
        ["Driver's licence", "Passport", "Medicare card", PaperIdKnown];
}
