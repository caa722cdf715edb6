/*
 * Defines the request and response records, the fixed reason codes that decline and override
 * bodies use, and a normaliser for provider numbers. Each reason class pairs its string constants
 * with an All list of the accepted values. ProviderNumbers.Normalise cleans the input, checks its
 * shape, pads the serial and recomputes the check character, returning null on any failure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace ZensaVik.Contracts;

/// <summary>The upload's own caps — GET /api/uploads/{token}/limits. These are not the
/// practice's send rules; they describe the upload link: how many more files it takes,
/// how big each may be, what it accepts.</summary>
public sealed record UploadLimits(
    int MaxFiles,
    int FilesLeft,
    long MaxFileBytes,
    IReadOnlyList<string> Types);

/// <summary>Body for the claim's Records decision — POST
/// /api/claims/{key}/receipt/records-decision.</summary>
public sealed record ClaimRecordsOut(bool TakeOver, string KeyHash);

/// <summary>A non-take-over answer must be one of <see cref="RecordsDeclineReasons"/> —
/// never free text.</summary>
public sealed record DeclineRecordsOut(string Reason, string KeyHash);

public static class RecordsDeclineReasons
{
    public const string NotOurPatient = "not_our_patient";
    public const string DetailsDiffer = "details_differ";
    public const string PatientDeclined = "patient_declined";
    public const string AlreadySent = "already_sent";
    public const string Other = "other";

    /// <summary>
    /// Holds every constant in declaration order; a reason constant added above but not listed here
    /// is missing from All.
    /// </summary>
    public static readonly IReadOnlyList<string> All =
        [NotOurPatient, DetailsDiffer, PatientDeclined, AlreadySent, Other];
}

/// <summary>Body for the override — POST /api/approvals/{ticket}/override. Override means
/// sent WITHOUT the patient approving — not a rejection, not a safety call.</summary>
public sealed record ApprovalOverrideBody(string Reason, string KeyHash);

public static class ApprovalOverrideReasons
{
    public const string Phone = "phone";
    public const string InPerson = "in_person";
    public const string NoMobile = "no_mobile";
    public const string Other = "other";

    public static readonly IReadOnlyList<string> All =
        [Phone, InPerson, NoMobile, Other];
}

/// <summary>GET /api/approvals/{token} — the document the patient is asked to approve:
/// who it comes from, who it goes to, and what it is for.</summary>
public sealed record ApprovalDetails(
    string FromPractice,
    string ToPractice,
    string ToPractitioner,
    // What the referral is FOR, in plain terms.
    string Scope);

/// <summary>Body for requesting a one-time code by text —
/// POST /api/approvals/{token}/phone-code.</summary>
public sealed record RequestPhoneCodeBody(bool CalledBack, string? StaffName = null);

/// <summary>POST /api/approvals/{token}/phone-code — the code, when it expires, and how
/// many codes have been issued out of those allowed.</summary>
public sealed record RequestPhoneCodeResponse(string Code, DateTime ExpiresAt, int Issued, int Allowed);

/// <summary>
/// Clinician provider numbers: a serial of up to six digits (zero-padded to six), one
/// location character, and one check character, so a mistyped digit is caught.
///
/// The check is the weighted sum of the serial's digits plus six times the location
/// character's index, modulo 11, indexed into a fixed alphabet.
/// </summary>
public static partial class ProviderNumbers
{
    private static readonly int[] Weights = { 3, 5, 8, 4, 2, 1 };
    /// <summary>
    /// Index 0 to 31; the letters I, O, S and Z are absent.
    /// </summary>
    private const string Locations = "0123456789ABCDEFGHJKLMNPQRTUVWXY";
    /// <summary>
    /// Eleven characters, one for each possible remainder of the sum modulo 11.
    /// </summary>
    private const string Checks = "YXWTLKJHFBA";

    /// <summary>
    /// Accepts one to six digits, then a digit or letter, then a letter: three to eight characters
    /// in all.
    /// </summary>
    private static Regex Shape() => new(@"^[0-9]{1,6}[0-9A-Z][A-Z]$");

    /// <summary>The canonical form — whitespace stripped, upper-cased, serial zero-padded —
    /// or null for a number that is not well-formed or whose check does not hold.</summary>
    public static string Normalise(string input)
    {
        // A null input becomes empty, which fails the shape test and yields null.
        var n = new string((input ?? "").Where(c => !char.IsWhiteSpace(c)).ToArray()).ToUpperInvariant();
        if (!Shape().IsMatch(n)) return null;

        // Everything but the last two characters is the serial, so "42" becomes "000042".
        var serial = n[..^2].PadLeft(6, '0');
        // The regex admits I, O, S and Z, which Locations lacks, so IndexOf can return -1 here.
        var location = Locations.IndexOf(n[^2]);
        if (location < 0) return null;           // the location character must be a known one

        var sum = location * 6;
        // For "4 2 1 k", the serial is 000042 and the location '1' has index 1, so the sum is 6 +
        // 4×2 + 2×1 = 16, and 16 mod 11 = 5 selects 'K'.
        for (var i = 0; i < 6; i++) sum += (serial[i] - '0') * Weights[i];
        // On success the result is always eight characters: the six-digit serial, the location and
        // the check.
        return Checks[sum % 11] == n[^1] ? serial + n[^2] + n[^1] : null;
    }
}
