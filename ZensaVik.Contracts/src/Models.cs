/*
 * Defines the records exchanged for contacts and device activation, along with helpers used across
 * them. ContactStatus.Of reads a ContactInfo's timestamps and VerifiedBy and picks one of five
 * fixed status strings, checking them in a set priority order. ContactPhone.Normalise strips
 * punctuation and a 61 prefix, then accepts only digit strings that fit the Australian pattern.
 * ContactPhone.Display spaces out those stored digits by length and prefix, so it expects
 * Normalise's output. StarterNames supplies a fixed, read-only seed list of insurer names.
 */
using System.Text.Json.Serialization;

namespace ZensaVik.Contracts;

public sealed record ContactInfo(
    Guid Id, string? Type, string Organisation, string? Team, string? Email,
    string? Phone, string? Check, string? VerifiedBy, DateTime? VerifiedAt,
    DateTime? MailboxConfirmedAt, DateTime? MailboxBouncedAt, DateTime? ConfirmSentAt)
{
    // A contact counts as verified once someone is recorded as having verified it.
    [JsonIgnore] public bool Verified => !string.IsNullOrEmpty(VerifiedBy);
    /// <summary>
    /// An empty or null team shows the organisation alone; team "Claims" gives "Org (Claims)".
    /// </summary>
    public string Display => string.IsNullOrEmpty(Team) ? Organisation : $"{Organisation} ({Team})";
}

// The one description of a contact's state, shared by every caller that shows or acts on a contact, so
// that they all reason about the same record in the same way.
public static class ContactStatus
{
    public const string Verified = "Verified";
    public const string Bounced = "Bounced";
    public const string Sent = "Confirmation sent";
    public const string NotConfirmed = "Not confirmed";
    public const string NotChecked = "Not checked";

    /// <summary>
    /// The checks run top down and the first match wins. A bounce counts only while the mailbox was
    /// never confirmed, and it outranks Verified. Example: bounced and confirmed but with no
    /// VerifiedBy falls through to NotChecked.
    /// </summary>
    public static string Of(ContactInfo c) =>
        c.MailboxBouncedAt is not null && c.MailboxConfirmedAt is null ? Bounced
        : c.Verified ? Verified
        : c.MailboxConfirmedAt is not null ? NotChecked
        : c.ConfirmSentAt is not null ? Sent
        : NotConfirmed;
}

/// <summary>
/// Holds the editable fields of a contact: there is no Id and no timestamps, and Verified is a
/// plain flag rather than who verified it.
/// </summary>
public sealed record ContactChange(
    string? Type, string? Organisation, string? Team, string? Email,
    string? Phone, string? Check, bool Verified);

// Australian telephone numbers, typed any way at all and stored one way: digits only.
public static partial class ContactPhone
{
    // Landlines and mobiles are ten digits starting 02, 03, 04, 07 or 08; 1300 and 1800 numbers are ten
    // digits; 13 numbers are six. Anything else, such as a number short a digit, is rejected.
    private static System.Text.RegularExpressions.Regex Australian() => new(@"^(0[2378]\d{8}|04\d{8}|1[38]00\d{6}|13\d{4})$");

    // Digits or null. Spaces, dashes, brackets and dots are dropped and an international 61 prefix becomes
    // a leading 0; nothing else is corrected.
    public static string? Normalise(string? input)
    {
        // Null becomes an empty string, which fails the pattern and so yields null.
        var s = System.Text.RegularExpressions.Regex.Replace(input ?? "", @"[\s\-\(\)\.]", "");
        if (s.StartsWith("+61")) s = "0" + s[3..];                  // +61 2 …
        else if (s.StartsWith("61") && s.Length == 11) s = "0" + s[2..]; // 61 2 … sent without the plus
        // Anything left over, such as letters or a plus sign, fails the match and the method
        // returns null.
        return Australian().IsMatch(s) ? s : null;
    }

    // "0412 345 678", "03 9123 4567", "1300 123 456", "13 12 34".
    public static string Display(string digits) => digits.Length switch
    {
        6 => $"{digits[..2]} {digits[2..4]} {digits[4..]}",
        10 when digits.StartsWith("04") => $"{digits[..4]} {digits[4..7]} {digits[7..]}",
        10 when digits.StartsWith('1') => $"{digits[..4]} {digits[4..7]} {digits[7..]}",
        10 => $"{digits[..2]} {digits[2..6]} {digits[6..]}",
        _ => digits,
    };
}

// Seed data for lists the user can pick from.
public static class StarterNames
{
    // The editable list of insurers a sent email's recipient is picked from, preloaded with Australian
    // insurers and compensation schemes.
    public static readonly IReadOnlyList<string> Insurers =
    [
        "AAMI",
        "AIA Australia",
        "Allianz",
        "AMP",
        "Budget Direct",
        "Bupa",
        "CGU",
        "Comcare",
        "Employers Mutual (EML)",
        "GIO",
        "Gallagher Bassett",
        "HCF",
        "HBF",
        "icare NSW",
        "Insurance Commission of WA",
        "Medibank",
        "MLC Life",
        "MAIC Queensland",
        "NRMA Insurance",
        "nib",
        "NTI",
        "QBE",
        "RAC Insurance",
        "RACQ Insurance",
        "RACV Insurance",
        "ReturnToWorkSA",
        "Resolution Life",
        "Suncorp",
        "TAC",
        "TAL",
        "TIO",
        "Westpac Life",
        "WorkCover Queensland",
        "WorkCover WA",
        "WorkSafe ACT",
        "WorkSafe Victoria",
        "Youi",
        "Zurich",
        "Hollard",
        "Chubb",
        "Guild Insurance",
        "Avant",
        "MIGA",
        "MDA National",
    ];
}

/// <summary>
/// SharedHost is optional and defaults to null.
/// </summary>
public sealed record ActivationRequest(string ActivationKey, DeviceRegistration Device, SharedHostProof? SharedHost = null);
public sealed record SharedHostProof(string Provider, string IdToken);
/// <summary>
/// OrganisationId is optional and defaults to null.
/// </summary>
public sealed record SharedActivationRequest(SharedHostProof Proof, DeviceRegistration Device, Guid? OrganisationId = null);
