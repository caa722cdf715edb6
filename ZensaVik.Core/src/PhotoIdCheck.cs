/*
 * Compares the name and birth date from a photo-ID check with what the practice recorded, turns
 * the result into an outcome with staff wording, and writes the receipt sentence for a finished
 * check. Outcome first requires a real verified date and at least one verified name part. It then
 * combines NameMatches and DobMatches, each of which returns null when a side is missing.
 * PhotoIdExpected carries the recorded name and date taken from an activity item.
 * PhotoIdReceiptText builds the receipt from the stored result, matching method and reason codes.
 */
using System.Globalization;
using System.Linq;
using ZensaVik.Contracts;
using ZensaVik.Crypto;

namespace ZensaVik.Core;

/// <summary>Compares the details a photo-ID check verified with the details the practice recorded.</summary>
public static class PhotoIdMatch
{
    /* The reasons sent with a rejection, in the order the popup shows them */
    public static readonly IReadOnlyList<(string Code, string Text)> Reasons =
    [
        ("changed-surname", "Changed surname"),
        ("other-first-name", "Uses another first name"),
        ("spelling", "Spelt differently on the ID"),
        ("record-wrong", "Our record was wrong (update it)"),
    ];

    /// <summary>True when every last-name part on the evidence appears in the booking and the first name on the
    /// evidence does too; null when either side is empty.</summary>
    public static bool? NameMatches(string expected, string verifiedFirst, string verifiedLast)
    {
        // All three names are split by the same Parts helper, so the comparison runs on the parts
        // it produces rather than on raw strings.
        var want = Parts(expected);
        var first = Parts(verifiedFirst);
        var rest = Parts(verifiedLast);
        // With no recorded parts, or no verified parts at all, there is nothing to compare, so the
        // result is unknown rather than false.
        if (want.Count == 0 || (first.Count == 0 && rest.Count == 0)) return null;
        // Every verified surname part must appear somewhere in the recorded name, in any order.
        // Only the first verified first-name part is checked, so extra given names on the ID don't
        // cause a mismatch.
        return rest.All(want.Contains) && (first.Count == 0 || want.Contains(first[0]));
    }

    /// <summary>True when the booking's day, month and year match the evidence — null when either is missing or
    /// unreadable, so typed junk never fails a real person.</summary>
    public static bool? DobMatches(DateOnly? expected, int? day, int? month, int? year)
    {
        // Both sides must be present, and the verified parts must form a real calendar date;
        // otherwise the result is null.
        if (expected == null || Verified(day, month, year) is not { } v) return null;
        return expected.Value == v;
    }

    public static PhotoIdOutcome Outcome(string expectedName, DateOnly? expectedDob, PhotoIdDetails verified)
    {
        // Checked before any comparison. Without a real verified date and at least one name part,
        // the check result itself is unusable.
        if (Verified(verified.DobDay, verified.DobMonth, verified.DobYear) is null
            || (Parts(verified.FirstName).Count == 0 && Parts(verified.LastName).Count == 0))
            return PhotoIdOutcome.NotRead;
        bool? name = NameMatches(expectedName, verified.FirstName, verified.LastName);
        bool? dob = DobMatches(expectedDob, verified.DobDay, verified.DobMonth, verified.DobYear);
        // A wrong date of birth outranks everything else. With a wrong name too it is BothDiffer;
        // otherwise it is WrongPerson, even when the name couldn't be compared.
        if (dob == false) return name == false ? PhotoIdOutcome.BothDiffer : PhotoIdOutcome.WrongPerson;
        // The verified side is known to be readable here, so a null means the practice's record is
        // missing the name or the date.
        if (name == null || dob == null) return PhotoIdOutcome.NeedRecord;
        // Reached only with a matching date, so a name that differs leads to a phone check rather
        // than a rejection.
        return name == true ? PhotoIdOutcome.Match : PhotoIdOutcome.CheckByPhone;
    }

    /// <summary>The day, month and year from Stripe, confirmed real — or null.</summary>
    public static DateOnly? Verified(int? day, int? month, int? year)
        => day is { } d && month is { } m && year is { } y
           && m is >= 1 and <= 12 && y is >= 1900 and <= 9999 && d >= 1 && d <= DateTime.DaysInMonth(y, m)
            ? new DateOnly(y, m, d) : null;

    internal static List<string> Parts(string name) => PhotoIdFingerprint.Parts(name);

    /// <summary>The line a staff member sees and what to do next.</summary>
    public static (string Line, string Detail) Text(PhotoIdOutcome outcome, string label) => outcome switch
    {
        PhotoIdOutcome.Match => ("Name and date of birth match", "Approve to open the link."),
        PhotoIdOutcome.CheckByPhone => ("The name doesn't match",
            $"Call the {label} on the number in your practice software, not the one on the link. " +
            "If it's them, choose why the name differs."),
        PhotoIdOutcome.WrongPerson => ("The date of birth doesn't match",
            "This may be the wrong person. Reject it, check the mobile or email you used, then send a new link."),
        PhotoIdOutcome.BothDiffer => ("Neither matches",
            "This looks like the wrong person. Nothing was released. Reject it, check the mobile or email you used, then send a new link."),
        PhotoIdOutcome.NeedRecord => ("Enter the " + label + "'s details",
            "Type the name and date of birth from your practice software to compare."),
        _ => ("Stripe didn't give the details", "Close this and try again in a few minutes."),
    };

    /// <summary>
    /// An unknown code yields the default tuple, whose Text is null, so the result is an empty
    /// string.
    /// </summary>
    public static string ReasonText(string code)
        => Reasons.FirstOrDefault(r => r.Code == code).Text ?? "";
}

/// <summary>The name and date of birth a photo-ID check is compared with, and how to show them.</summary>
public sealed record PhotoIdExpected(string Name, DateOnly? Dob, string Display)
{
    /// <summary>A contact and an adult expect their own details; a child and a business expect theirs.</summary>
    public static string NameFor(RecipientKind kind, RecordSubject? subject, string recipientName)
        => kind is null || kind.Person ? subject?.Name ?? RecordSubject.Clean(recipientName) : RecordSubject.Clean(recipientName);

    /// <summary>What staff recorded, for the check bar, or nothing when they recorded nothing.</summary>
    public static PhotoIdExpected From(ActivityItem? item)
        => item is null ? None
            : new PhotoIdExpected(item.IdName, Iso(item.IdDob), item.SubjectText);

    /// <summary>
    /// Accepts only the exact yyyy-MM-dd layout in invariant culture. Null or any other layout
    /// gives null.
    /// </summary>
    public static DateOnly? Iso(string? s)
        => DateOnly.TryParseExact(s, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : null;

    public static readonly PhotoIdExpected None = new(null, null, null);

    /// <summary>Whether staff recorded both the name and the date of birth, so nothing needs typing.</summary>
    public bool Known => !string.IsNullOrWhiteSpace(Name) && Dob is not null;
}

/// <summary>The human line for a photo-ID receipt. <paramref name="clock"/> is the site stamp reader, so a
/// receipt reads in the time it was sent, not this PC's.</summary>
public static class PhotoIdReceiptText
{
    public static string Describe(ReceiptEvent e, Func<string, string> clock, string target = "link")
    {
        // A self-match means ZensaVik matched the details with no staff member recorded. It gets
        // its own wording.
        bool self = e.Matched == "zensavik" && string.IsNullOrEmpty(e.Staff);
        string who = string.IsNullOrEmpty(e.Staff) ? "staff" : e.Staff!;
        string kind = e.Document switch
        {
            "driving_license" => "a driver licence",
            "passport" => "a passport",
            "id_card" => "an ID card",
            _ => "a photo ID",
        };
        // Only a two-letter issuer code becomes a country phrase. Any other value leaves the
        // phrase out.
        string issuer = e.Issuer is { Length: 2 } c ? $" issued in {EvidenceReceipt.Country(c)}" : "";
        // The verification stamp goes through clock so the time reads as at the sending site.
        string at = e.Verified == null ? "" : " at " + clock(e.Verified);
        string reference = string.IsNullOrEmpty(e.StripeRef) ? "" : $" Stripe reference {e.StripeRef}.";
        if (self)
        {
            // Any result other than exactly "approved" counts as a failure. The reason code
            // chooses which detail is named.
            if (e.Result != "approved")
                return $"Photo ID failed: Stripe Identity verified {kind}{issuer}{at}, but " +
                       $"{Mismatch(e.Reason)} didn't match the details the practice entered. The {target} stayed shut." + reference;
            return $"Photo ID matched: Stripe Identity verified {kind}{issuer} and a live selfie{at}, and ZensaVik " +
                   "matched the name and date of birth with the details the practice entered." + reference;
        }
        // The matching method adds a clause after the approval. An unknown method adds nothing.
        string? how = e.Matched switch
        {
            "auto" => "ZensaVik matched the name and date of birth with the practice's record on its PC",
            "entered" => "the name and date of birth matched details staff entered from the practice software",
            "phone" => $"the date of birth matched; the name differed ({Reason(e.Reason)}), and staff confirmed by calling the number in the practice software",
            "ticked" => "staff confirmed the name and date of birth matched their record",
            _ => null,
        };
        // Staff-handled results that aren't "approved" all read as rejected, whatever the matching
        // method was.
        if (e.Result != "approved")
            return $"Photo ID rejected by {who}: Stripe Identity verified {kind}{issuer}{at}, but staff didn't confirm " +
                   $"it was the right person. The {target} stayed shut." + reference;
        return $"Photo ID approved by {who}: Stripe Identity verified {kind}{issuer} and a live selfie{at}" +
               $"{(how == null ? "" : "; " + how)}.{reference}";
    }

    /// <summary>
    /// A null or unknown code falls back to the date-of-birth wording.
    /// </summary>
    static string Mismatch(string? code) => code switch { "both" => "the name and date of birth", "name" => "the name", _ => "the date of birth" };
    /// <summary>
    /// Lower-case wording for the same codes as Reasons, for use mid-sentence. Unknown codes read
    /// "reason not given".
    /// </summary>
    static string Reason(string? code) => code switch
    { "changed-surname" => "changed surname", "other-first-name" => "uses another first name",
      "spelling" => "spelt differently on the ID", "record-wrong" => "the practice's record was wrong",
      _ => "reason not given" };
}
