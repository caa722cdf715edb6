/*
 * Records carry a request for a one-time phone code with the sender's optional attestations, and
 * the reply with the code, its expiry and how many have been issued against the limit; a static
 * class keeps the per-link limit, validity period and attestation wording in one place.
 */
using System;

namespace ZensaVik.Contracts;

/// <summary>
/// The three attestations are nullable and default to null, so a request may name only the staff
/// member.
/// </summary>
public sealed record PhoneCodeRequest(string StaffName, bool? CalledBack = null, bool? RecordsChecked = null, bool? EmailMatched = null);

public sealed record PhoneCodeResponse(string Code, DateTime ExpiresAt, int IssuedSoFar, int Limit);

/// <summary>
/// What a recipient-facing surface has to say about the phone code: how many a sender may issue per link
/// and how long each one stays valid. One definition, so a copy edit in one place can't drift away
/// from the other.
/// </summary>
public static class PhoneCodes
{
    public const int PerLink = 5;
    /// <summary>
    /// Minutes and ValidFor state the same period, 180 minutes being 3 hours, so change them
    /// together.
    /// </summary>
    public const int Minutes = 180;
    public const string ValidFor = "3 hours";

    /// <summary>What a recipient is invited to confirm "over the phone".</summary>
    public const string CalledBackWords = "after calling the recipient back on a number from the practice's records";

    /// <summary>The bolder attestation a sender may make instead: that they also checked the records and saw who it was.</summary>
    public const string RecordsCheckedWords = "and confirming who they are from those records";

    /// <summary>
    /// The words for what the sender attests — empty when they did not call back, in which case the phone code
    /// and its caveat shouldn't be mentioned at all. When the sender also confirmed the person from the records,
    /// that is added, followed by whether the email matched when that is known.
    /// </summary>
    public static string ChecksWords(bool calledBack, bool recordsChecked = false, bool? emailMatched = null)
    {
        if (!calledBack) return "";

        var words = CalledBackWords;
        // Without the records check, emailMatched is ignored and only the call-back wording is
        // returned.
        if (!recordsChecked) return words;

        var clause = words + " " + RecordsCheckedWords;
        // For example, ChecksWords(true, true, false) gives both phrases joined by a space, then "
        // (email did not match)".
        return emailMatched is null
            ? clause
            : emailMatched == true ? clause + " (email matched)" : clause + " (email did not match)";
    }
}
