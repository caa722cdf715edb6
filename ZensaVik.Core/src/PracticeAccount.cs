/*
 * Merges an online organisation record into the local settings field by field and collects the
 * names of the fields it overwrote, so the caller can either report the change or warn about it.
 * It never saves. Apply sets the account id, which Locked reads to make the editor read-only.
 * Release clears that id and leaves the copied details behind as a manual profile. Text is
 * collapsed to single-spaced, trimmed lines before it is compared, so whitespace alone never
 * counts as a change.
 */
using ZensaVik.Contracts;

namespace ZensaVik.Core;

/// <summary>
/// What a <see cref="OrganisationInfo"/> means for the local <see cref="AppSettings"/>.
/// </summary>
/// <remarks>
/// A practice's account holds its details, so signing in with one replaces what was typed by
/// hand — otherwise the same practice has two sets of details, made up on ten computers and
/// never reconciled.
/// </remarks>
public static class PracticeAccount
{
    public const string ChangeUrl = "https://my.zensavik.example/practice";
    public const string ChangeText = "Change these at my.zensavik.example";
    public const string SignupUrl = "https://my.zensavik.example/signup";

    public static string ReplacedNotice(Terminology terms) =>
        $"Your {terms.OrgWord} details now come from your ZensaVik account.";

    /// <summary>Whether this profile's details come from the practice account — what the editor shows read-only.</summary>
    public static bool Locked(AppSettings s) => s.PracticeFromAccount;

    /// <summary>
    /// Applies the practice's details over the local profile, without saving.
    /// </summary>
    public static PracticeSync Apply(AppSettings s, OrganisationInfo? org)
    {
        // A missing or nameless organisation leaves everything alone, including the account id, so
        // the profile stays unlocked.
        if (org == null || string.IsNullOrWhiteSpace(org.Name))
            return PracticeSync.None;

        // Whether this is imposed rather than adopted — what decides if the person is told about it.
        var overMine = s.IsSetUp && !s.PracticeFromAccount;
        var fields = new List<string>();
        // A directory with nothing on it clears the privacy officer fields. A name, phone or
        // email has to be there; an empty one keeps what's here.
        void field(string field, string current, string value, bool required, Action<string> apply)
        {
            var v = OneLine(value);
            if (required && v.Length == 0) return;     // a name has to be there; it isn't an edit we'd send
            // Both sides are compared trimmed, so current " Main St " against incoming "Main  St"
            // gives "Main St" twice, and nothing is recorded.
            if (v == current.Trim()) return;
            apply(v);
            // A name is added only when a value was actually written, so Fields lists exactly what
            // was overwritten and its order follows the calls below.
            fields.Add(field);
        }
        field("name", s.PracticeName, org.Name, required: true, v => s.PracticeName = v);
        field("phone", s.PracticePhone, org.Phone, required: true, v => s.PracticePhone = v);
        field("email", s.PracticeEmail, org.Email, required: true, v => s.PracticeEmail = v);
        field("privacy officer", s.PrivacyOfficer, org.PrivacyOfficer, required: false, v => s.PrivacyOfficer = v);
        field("privacy officer contact", s.PrivacyOfficerContact, org.PrivacyOfficerContact, required: false, v => s.PrivacyOfficerContact = v);

        // Software feeds the same autofill. An unrecognised product keeps what's here.
        var cs = ClinicalSoftware.Clean(org.ClinicalSoftware);
        // Clean returning null leaves the stored software as it is.
        if (cs != null && cs != s.ClinicalSoftware)
        {
            s.ClinicalSoftware = cs;
            fields.Add("clinical software");
        }

        // The practice type follows the account's edition. A value we don't know keeps what's
        // here — an edition we haven't met is no reason to forget the type.
        if (PracticeWords.ForEdition(org.Edition) is { } t && t != s.PracticeType)
        {
            s.PracticeType = t;
            fields.Add("type");
        }

        // The old id is read before it is overwritten, so first linking or switching organisation
        // counts as a change even when every field already matched.
        var changed = s.PracticeAccountId != org.Id;
        s.PracticeAccountId = org.Id;               // locks the editor whether or not anything differed
        // For example, a hand-entered profile whose phone differs gives Changed true, Replaced
        // true and Fields [phone], while relinking the same id with identical details gives both
        // flags false.
        return new PracticeSync(fields.Count > 0 || changed, overMine && fields.Count > 0, fields);
    }

    /// <summary>
    /// Leaves the practice's account — the details stay where they are as a manual profile.
    /// </summary>
    public static bool Release(AppSettings s)
    {
        // False tells the caller there was no linked account, so nothing was released.
        if (s.PracticeAccountId == null) return false;
        s.PracticeAccountId = null;
        return true;
    }

    /// <summary>Collapsed and trimmed, the same way the typed fields read.</summary>
    private static string OneLine(string? v) =>
        string.Join(' ', (v ?? "").Split((char[])null!, StringSplitOptions.RemoveEmptyEntries));
}
