/*
 * Decides from the part before the "@" whether an address is a shared inbox rather than one
 * person's, matching it against a fixed list of common role names.
 */
namespace ZensaVik.Core;

/// <summary>Shared mailboxes. An inbox like claims@ or admin@ is shared by
/// everyone in it, and a shared mailbox can't sign in.</summary>
public static class SharedMailbox
{
    /// <summary>
    /// Compared without regard to case, so "Claims@" and "claims@" are treated alike.
    /// </summary>
    private static readonly HashSet<string> Names = new(StringComparer.OrdinalIgnoreCase)
    {
        "accounts", "admin", "administration", "claims", "contact", "documents", "enquiries",
        "enquiry", "frontdesk", "front.desk", "hello", "help", "info", "legal", "mail",
        "medicalrecords", "medical.records", "office", "privacy", "reception", "records",
        "referrals", "subpoena", "subpoenas", "support", "team", "admin.team", "practice",
        "practicemanager", "clinic", "service", "customerservice", "newclaims", "lodgements",
        "lodgement", "correspondence", "filing", "registry",
    };

    public const string Note = "Shared mailboxes can't sign in. Use a code instead.";

    public static bool Looks(string email)
    {
        // A null address becomes empty and is rejected below.
        var address = (email ?? "").Trim();
        int at = address.IndexOf('@');
        // No "@", or nothing before it, is never a shared mailbox.
        if (at <= 0) return false;
        string local = address[..at];
        // A second try without hyphens and underscores lets "front-desk" and "front_desk" match
        // "frontdesk". Dots are kept, so "medical.records" is listed separately.
        return Names.Contains(local) || Names.Contains(local.Replace("-", "").Replace("_", ""));
    }
}
