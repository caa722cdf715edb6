/*
 * Converts a person's name between separate first, middle and surname fields and one typed field.
 * Also holds the records and fixed string values used when photo ID checks are listed, read and
 * decided by an operator.
 */
namespace ZensaVik.Contracts;

public static class PersonName
{
    // The single human-typed name field: "first [middle…] surname", blank parts dropped.
    public static string Join(string first, string middle, string surname) =>
        string.Join(" ", new[] { first, middle, surname }.Select(Tidy).Where(p => p.Length > 0));

    // Back to the fields. "Surname, first middle" is read surname first; a single word is taken as the first name.
    public static (string first, string middle, string last) Split(string name)
    {
        // Tidy turns null into an empty string and collapses any run of whitespace to one space,
        // so Words only has to split on single spaces.
        var s = Tidy(name);
        if (s.Length == 0)
            return ("", "", "");
        var comma = s.IndexOf(',');
        // A comma at index 0 is not read as a separator: ",Anna" falls through to the word split
        // and becomes the first name ",Anna".
        if (comma > 0)
        {
            var surname = Tidy(s[..comma]);
            var rest = Words(s[(comma + 1)..]);
            // "Smith, Anna Mary" gives (Anna, Mary, Smith). "Smith," gives an empty first and
            // middle name with surname Smith.
            return (rest.FirstOrDefault() ?? "", string.Join(" ", rest.Skip(1)), surname);
        }
        var parts = Words(s);
        // With no comma, the first word is the first name, the last word is the surname, and
        // everything between is the middle name. For example, "Anna Mary Jane Smith" gives (Anna,
        // Mary Jane, Smith).
        return parts.Length == 1 ? (parts[0], "", "") : (parts[0], string.Join(" ", parts.Skip(1).Take(parts.Length - 2)), parts[^1]);
    }

    static string[] Words(string s) => s.Split(' ').Select(w => w.Trim()).Where(w => w.Length > 0).ToArray();

    /// <summary>
    /// A null separator array splits on all whitespace, including tabs and newlines.
    /// </summary>
    static string Tidy(string s) => string.Join(" ", (s ?? "").Split((char[])null, StringSplitOptions.RemoveEmptyEntries));
}

// A photo ID check and the page it is about: `Kind` is the route the page is under, `TargetId` the page.
public sealed record PhotoIdWaiting(Guid CheckId, string Kind, Guid TargetId, DateTime VerifiedAt, string Status = null);

// The name, date of birth and document a photograph was read as. The date of birth is kept as day,
// month and year apart.
public sealed record PhotoIdDetails(
    Guid CheckId, string Kind, Guid TargetId, string FirstName, string LastName,
    int? DobDay, int? DobMonth, int? DobYear,
    string DocumentType, string IssuingCountry);

// What an operator decides about a photographed record. StaffName, Matched and Reason are optional.
public sealed record PhotoIdDecision(
    bool Approve, bool NameMatched, bool DobMatched,
    string StaffName = null, string Matched = null, string Reason = null);

// How an operator matched what the viewer read off a photographed record.
public static class PhotoIdMatches
{
    public const string Auto = "auto";
    public const string Entered = "entered";
    public const string Phone = "phone";
    public const string Ticked = "ticked";
    public const string ZensaVik = "zensavik";

    /// <summary>
    /// Returns true for exactly Auto, Entered and Phone; every other string, including null,
    /// returns false.
    /// </summary>
    public static bool Known(string s) => s == Auto || s == Entered || s == Phone;
}

// Why the names did not match. Only these values are known.
public static class PhotoIdReasons
{
    public const string ChangedSurname = "changed-surname";
    public const string OtherFirstName = "other-first-name";
    public const string Spelling = "spelling";
    public const string RecordWrong = "record-wrong";

    /// <summary>
    /// Exact, case-sensitive match against the four reasons above; null returns false.
    /// </summary>
    public static bool Known(string s) =>
        s == ChangedSurname || s == OtherFirstName || s == Spelling || s == RecordWrong;
}

// The status a check was decided with.
public sealed record PhotoIdDecided(string Status);
