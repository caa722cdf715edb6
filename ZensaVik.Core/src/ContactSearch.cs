/*
 * Searches and ranks the recipient directory, looks up an entry by address, decides whether a new
 * organisation may be saved, and gathers organisation names for suggestions. Each method works on
 * the list it is given and never changes it. CanSave relies on ByEmail, so an address already in
 * the list is never saved twice.
 */
using ZensaVik.Contracts;

namespace ZensaVik.Core;

/// <summary>Finding recipients in the directory. Pure, so the search is tested:
/// the whole point is that a few typed letters leave a short, right list.</summary>
public static class ContactSearch
{
    /// <summary>A directory entry matches when every word typed appears somewhere in it.
    /// Empty text matches everything, so the dropdown opens on a full list.</summary>
    public static IReadOnlyList<ContactInfo> Find(
        IEnumerable<ContactInfo> list, string kind, string text)
    {
        // Words are split only on spaces. "work ins" gives two words, and an entry matches only if
        // both appear in its organisation, team or email.
        var words = (text ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // The whole trimmed text is kept apart from the words so the ranking can prefer
        // organisations that begin with exactly what was typed.
        string t = (text ?? "").Trim();
        // A null kind leaves every type in the list.
        IEnumerable<ContactInfo> all = list.Where(c => kind == null || c.Type == kind);

        // Order: verified entries first, then organisations that start with the typed text, then
        // alphabetical by organisation, then by team.
        return all.Where(c => words.All(w =>
                c.Organisation.Contains(w, StringComparison.OrdinalIgnoreCase)
                || (c.Team ?? "").Contains(w, StringComparison.OrdinalIgnoreCase)
                || c.Email.Contains(w, StringComparison.OrdinalIgnoreCase)))
            .OrderByDescending(c => c.Verified)
            .ThenByDescending(c => t.Length > 0 &&
                                   c.Organisation.StartsWith(t, StringComparison.OrdinalIgnoreCase))
            .ThenBy(c => c.Organisation, StringComparer.OrdinalIgnoreCase)
            .ThenBy(c => c.Team)
            .ToList();
    }

    /// <summary>The directory entry with this exact address, if there is one. A team
    /// picked by name records nothing, so the send looks the address up like this.</summary>
    public static ContactInfo ByEmail(IEnumerable<ContactInfo> list, string email)
        => string.IsNullOrWhiteSpace(email) ? null
         : list.FirstOrDefault(c => string.Equals(c.Email, email.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>Adding an organisation: a recipient-only entry (an insurer, doctor,
    /// agency...). Not with a person, and not for an address already listed.</summary>
    public static bool CanSave(RecipientKind kind, string organisation, string email,
        IEnumerable<ContactInfo> list)
        => kind is { Person: false } && RecordSubject.Clean(organisation, 100) is not null
        && SendFlow.IsEmail(email) && ByEmail(list, email) is null;

    /// <summary>The organisation names already used for this kind, for suggestions, so
    /// "Workers insurance" and "Work cover" don't become two businesses. Insurers also
    /// get the starter list.</summary>
    public static IReadOnlyList<string> OrganisationNames(
        IEnumerable<ContactInfo> list, string kind)
    {
        // Only organisations of the same type are offered, so names of other types don't leak into
        // suggestions.
        var used = list.Where(c => c.Type == kind).Select(c => c.Organisation);
        // For insurers, the directory names come before the starter list.
        if (kind == "insurer")
            used = used.Concat(StarterNames.Insurers);
        // Distinct keeps the first spelling it meets, so a name already in the directory wins over
        // the starter list's spelling. An example is "workers insurance" against "Workers
        // Insurance".
        return used.Distinct(StringComparer.OrdinalIgnoreCase)
            .Order(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }
}
