/*
 * Turns a stored title and a typed name into the text shown for a person. Clean strips typed
 * leading titles and collapses spaces, Title maps every title except the nurse's empty one to Dr,
 * and Display and WithLocation build on both.
 */
using System.Text.RegularExpressions;

namespace ZensaVik.Contracts;

/// <summary>
/// How a person is addressed: a title from a small choice, then their name.
/// </summary>
public static partial class DoctorNames
{
    /// <summary>The titles offered: the stored value and the label shown for it.</summary>
    public static readonly IReadOnlyList<(string Title, string Label)> Roles =
    [
        ("Dr", "Doctor"),
        ("", "Nurse"),
    ];

    // The title shown for anyone who isn't a nurse.
    public const string Dr = "Dr";

    // A nurse's title: none, so only the name is shown.
    public const string Nurse = "";

    /// <summary>Titles typed at the start of a name.</summary>
    private static Regex LeadingTitles() => new(@"^\s*(?:(?:dr|doctor|a/prof|assoc(?:iate)?\.?\s*prof(?:essor)?|prof(?:essor)?)\b\.?\s*)+", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>The plain name: a title typed at the start stripped, and runs of spaces collapsed.</summary>
    public static string Clean(string name) =>
        string.Join(" ", LeadingTitles().Replace(name ?? "", "").Split(' ', StringSplitOptions.RemoveEmptyEntries));

    /// <summary>The title shown for a stored one: none for a nurse, otherwise "Dr", also where none was recorded.</summary>
    public static string Title(string? title) => title switch
    {
        Nurse => "",
        _ => Dr,
    };

    /// <summary>How a person identified by a title and a name is shown: "Dr" and the name, or just the name where the title is none.</summary>
    public static string Display(string title, string name)
    {
        // Titles are stripped repeatedly, so "Dr. Prof  Jane Smith" becomes "Jane Smith", and a
        // typed title is never doubled with the one added below.
        var n = Clean(name);
        // A name that was only a title, such as "Dr", cleans to empty and shows nothing rather
        // than a bare title.
        if (n.Length == 0) return "";
        // Null and any title other than the empty nurse one become Dr.
        var t = Title(title);
        // A nurse's title is empty, so the name stands alone with no leading space.
        return t.Length > 0 ? t + " " + n : n;
    }

    /// <summary>A person's shown name followed by their location, where there is one.</summary>
    public static string WithLocation(string title, string name, string location)
    {
        var d = Display(title, name);
        // A null or blank location adds nothing; otherwise it is trimmed and placed after a comma
        // and a space.
        return d + (string.IsNullOrWhiteSpace(location) ? "" : ", " + location.Trim());
    }
}
