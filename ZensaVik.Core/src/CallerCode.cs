/*
 * Turns what staff type into a reference, lays out the rows read back to a caller from a
 * CallerLookup, and decides whether a phone code may be given. Lines, Status and NoCode all run
 * the link's expiry through Utc and compare it with the same nowUtc. A link past its expiry
 * therefore counts as ended everywhere, even while its stored status is still "active". Refused
 * turns the error codes of a failed lookup into wording for staff.
 */
using ZensaVik.Contracts;

namespace ZensaVik.Core;

/// <summary>
/// Finding a link from the reference a caller gives you instead of the link itself.
/// Pure: nothing here opens a window or a connection, so the tests can run all of it
/// without a network or an app.
/// </summary>
public static class CallerCode
{
    public const string Title = "Code by phone";
    public const string TileLine = "Find their link, then give a code";
    public const string Prompt = "Type the reference they read out. It looks like SR-7KQ4-M2.";
    public const string Find = "Find";
    public const string NotAReference = "That isn't a reference. It looks like SR-7KQ4-M2.";
    public const string OtherPc =
        "Whose records it is shows only on the PC that sent it.";

    /// <summary>
    /// Hands the text straight to CallerReferences.Normalise; whatever that returns for text that
    /// isn't a reference comes back unchanged.
    /// </summary>
    public static string Parse(string typed) => CallerReferences.Normalise(typed);

    /// <summary>The rows you read out to the caller: no one outside the practice.</summary>
    public static IReadOnlyList<string> Lines(
        CallerLookup l, DateTime nowUtc, CallerLocal? local = null,
        string subjectLabel = "Patient")
    {
        // These three rows are always present. The sender reads "SentBy on SentFrom" when SentBy
        // has text, and SentFrom alone otherwise. Expiry uses a strict greater-than, so a link
        // that expires exactly at nowUtc reads "Expired".
        var rows = new List<string>
        {
            $"Sent {When(l.CreatedAt)} by {(string.IsNullOrWhiteSpace(l.SentBy) ? l.SentFrom : $"{l.SentBy} on {l.SentFrom}")}",
            (Utc(l.ExpiresAt) > nowUtc ? "Expires " : "Expired ") + When(l.ExpiresAt),
            "Status: " + Status(l, nowUtc),
        };
        if (!string.IsNullOrEmpty(l.ToLast3)) rows.Add($"Mobile ending {l.ToLast3}");
        if (l.CodesGiven > 0) rows.Add($"Codes given: {l.CodesGiven} of {l.CodeLimit}");
        // The local subject and reference are only added for a link sent from this PC. From
        // another PC the OtherPc line replaces them, and a null local adds nothing. A value that
        // Clean turns into null is skipped.
        if (!l.FromThisPc) rows.Add(OtherPc);
        else if (local != null)
        {
            if (RecordSubject.Clean(local.Subject) is { } s)
                rows.Add($"{subjectLabel}: {s}");
            if (RecordSubject.Clean(local.Reference, 40) is { } r)
                rows.Add($"Your reference: {r}");
        }
        return rows;
    }

    /// <summary>
    /// An "active" link past its expiry falls through to "Expired", as does any status not listed.
    /// For example, active, Opens 2 and expiry still ahead gives "Opened".
    /// </summary>
    public static string Status(CallerLookup l, DateTime nowUtc) => l.Status switch
    {
        "active" when Utc(l.ExpiresAt) > nowUtc => l.Opens > 0 ? "Opened" : "Waiting",
        "revoked" => l.EndedBy == "recipient" ? "Saved and deleted by the recipient"
            : l.EndedBy == "wrong-codes" ? "Locked after wrong codes"
            : "Cancelled",
        "exhausted" => "Used up",
        _ => "Expired",
    };

    /// <summary>Why a code can't be given for this link, or <c>null</c> if it can.</summary>
    public static string? NoCode(CallerLookup l, DateTime nowUtc)
    {
        // The ended check comes before the limit, so an expired link gets the "ended" wording even
        // if its codes are also used up. With CodeLimit 3 and CodesGiven 3 the limit message is
        // returned. A CodeLimit of 0 refuses every link.
        if (l.Status != "active" || Utc(l.ExpiresAt) <= nowUtc)
            return "This link has ended, so a code can't open it. Send a new link.";
        if (l.CodesGiven >= l.CodeLimit)
            return $"This link has had its {l.CodeLimit} codes. Send a new link if they still can't open it.";
        return null;
    }

    /// <summary>
    /// Any code not listed shows the exception's own message.
    /// </summary>
    public static string Refused(CloudException ex) => ex.Code switch
    {
        "reference_invalid" => NotAReference,
        "reference_not_found" => "No link with that reference. Check it with the caller.",
        "too_many_lookups" => "Too many lookups from your practice in the last hour. Wait a while and try again.",
        _ => ex.Message,
    };

    private static readonly System.Globalization.CultureInfo AU =
        System.Globalization.CultureInfo.GetCultureInfo("en-AU");

    /// <summary>
    /// Shown in this PC's local time with the en-AU culture: day without a leading zero, two-digit
    /// month, 12-hour clock with AM/PM.
    /// </summary>
    private static string When(DateTime t) => Utc(t).ToLocalTime().ToString("d/MM/yyyy h:mm tt", AU);
    /// <summary>
    /// An Unspecified time is taken to be UTC already, not converted, while a Local time is
    /// converted to UTC.
    /// </summary>
    private static DateTime Utc(DateTime t) => t.Kind != DateTimeKind.Unspecified
        ? t.ToUniversalTime() : DateTime.SpecifyKind(t, DateTimeKind.Utc);
}
