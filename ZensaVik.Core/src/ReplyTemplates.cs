/*
 * Holds the built-in reply templates and their situation guides, along with the code that turns a
 * template into sendable text and back again. Fill replaces {{name}} placeholders with values from
 * the dictionary that KnownValues builds from settings, the staff member and a reference, and puts
 * the subject on a "Subject:" top line. Unfilled then lists whatever is still in braces. Unfill
 * reverses Fill: it swaps known values back into placeholders and uses Split to peel the subject
 * line off. Load and Save keep a practice's edited and own templates as a JSON list, and Merge
 * lays those over the built-in list by key before display.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace ZensaVik.Core;

/// <summary>A reply template, with {{placeholders}} filled from the settings, the recipient, and the share you're replying about.</summary>
public sealed record ReplyTemplate(string Key, string Name, string Subject, string Body);

/// <summary>A longer situation-by-situation guide (v4.8.8), keyed by template key, for the reply editor.</summary>
public sealed record ReplySituation(string TemplateKey, string Short, string Glyph, string Advice);

/// <summary>
/// The "say no, helpfully" bank (v4.8.1): warm, plain-English replies for refusing to send medical records by unencrypted email,
/// for click-to-copy use. Every one offers a path forward, so the recipient isn't just blocked. These are the defaults kept current by the
/// knowledge refresh; a practice's own wording saved alongside (saved-templates.json, v4.8.4) layers on top keyed by Key. v4.9.2: a
/// practice can also write its own entirely (key prefix "my-"); those just appear, and the ones that match a default edit it, reset to it.
/// </summary>
public static class ReplyTemplates
{
    /// <summary>The key prefix for a practice's own templates (v4.9.2): unique, and never one of the built-in keys (a..g).</summary>
    public const string OwnPrefix = "my-";
    /// <summary>
    /// The match is ordinal, so it is case-sensitive: "my-1" is own but "My-1" is not, and a saved
    /// template with a key like that is neither own nor built-in, so Merge leaves it out.
    /// </summary>
    public static bool IsOwn(ReplyTemplate t) => t.Key.StartsWith(OwnPrefix, StringComparison.Ordinal);

    /// <summary>The defaults with any saved wording layered per-key, plus the practice's own (v4.8.4 / v4.9.2).</summary>
    public static IReadOnlyList<ReplyTemplate> Merge(IReadOnlyList<ReplyTemplate> saved)
    {
        var merged = new List<ReplyTemplate>();
        // Keeps the built-in order and count. A saved entry whose key matches a default replaces
        // that default, and if the saved list holds the same key twice the first one wins. For
        // example, saved = [edited b, my-1] gives a, edited b, c, d, e, f, g, then my-1.
        merged.AddRange(All.Select(t => saved.FirstOrDefault(x => x.Key == t.Key) ?? t));
        // Own templates follow in their saved order. Saved entries with any other non-built-in key
        // are never added, and own templates that share a key all appear.
        merged.AddRange(saved.Where(IsOwn));
        return merged;
    }

    /// <summary>The guide for a template, or null for a practice's own ones (v4.9.2): they have no story of their own.</summary>
    public static ReplySituation? SituationFor(string key) => Situations.FirstOrDefault(x => x.TemplateKey == key);

    /// <summary>Your saved copies of the templates (by key), or nothing if there are none or they can't be read.</summary>
    public static IReadOnlyList<ReplyTemplate> Load(string path)
    {
        // A file holding JSON null deserialises to null, which becomes an empty list. The record's
        // properties are bound through its constructor, reading the same names Save writes. A
        // missing file or folder is the case when nothing has been saved yet, so it returns empty
        // without a warning. Anything else, such as bad JSON or no access, is warned about, but
        // the caller gets an empty list either way, so an unreadable file looks the same as having
        // no saved templates.
        try { return JsonSerializer.Deserialize<List<ReplyTemplate>>(File.ReadAllText(path)) ?? new(); }
        catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException) { return Array.Empty<ReplyTemplate>(); }
        catch (Exception ex) { Diag.Warn("Couldn't read the saved reply templates", ex); return Array.Empty<ReplyTemplate>(); }
    }

    /// <summary>Writes all of them (ZensaVik keeps only the ones you've changed) (v4.8.4).</summary>
    public static void Save(string path, IEnumerable<ReplyTemplate> saved)
    {
        // Writes to a sibling ".tmp" file first and then moves it over the real file with
        // overwrite. If a write is interrupted, the previous saved file stays whole rather than
        // being left truncated, which Load would then treat as unreadable. Nothing here catches
        // errors, so a failed write or move reaches the caller.
        var tmp = path + ".tmp";
        // ToList hands the serializer a concrete List, the same shape Load reads back. The
        // indentation only makes the file readable by eye.
        File.WriteAllText(tmp, JsonSerializer.Serialize(saved.ToList(), new JsonSerializerOptions { WriteIndented = true }));
        File.Move(tmp, path, true);
    }

    /// <summary>
    /// Rewrites a sent or saved reply back into a template: the reverse of <see cref="Fill"/> (v4.8.13). Any value of three or more
    /// characters in <paramref name="values"/> ("Dr Smith" to "{{recipient_name}}", "the practice's secure ref" to "{{reference_number}}")
    /// becomes that placeholder, longest first, and a "Subject:" top line becomes the subject again. Nothing is lost: an unfilled person
    /// fills in by hand as ever, and anything left with {{braces}} shows under "Left to fill".
    /// </summary>
    public static ReplyTemplate Unfill(string key, string name, string text,
        IReadOnlyDictionary<string, string> values)
    {
        // Longest value first, so a longer one ("Dr Smith") turns into its placeholder before a shorter one inside it ("Smith").
        foreach (var (k, v) in values.Where(kv => kv.Value.Length >= 3).OrderByDescending(kv => kv.Value.Length))
            text = text.Replace(v, "{{" + k + "}}");
        // The substitution above runs over the whole text, subject line included, before the
        // split, so a value in the subject also becomes a placeholder there. Values shorter than
        // three characters are skipped and stay as typed. Replace matches exact case only, so a
        // value typed with different capitals is left alone. Values of equal length are tried in
        // the dictionary's own order.
        var (subject, body) = Split(text);
        // Split rejoins lines with CRLF, and this turns them into bare LF for storage; Fill
        // converts back to CRLF when a reply is produced. The name is trimmed but the key is kept
        // exactly as given, so an own template's key must already carry the "my-" prefix for Merge
        // to show it.
        return new ReplyTemplate(key, name.Trim(), subject, body.Replace("\r\n", "\n"));
    }

    /// <summary>
    /// The values a saved template's {{placeholders}} are filled from, built once from your settings, the person, and a reference
    /// (v4.8.12: from the editor too, so the editor's keyboard chips carry the filled-in value). Setting a value here adds it to Fill()
    /// and to the "also known" box; the full list is KeyboardWords.KnownValueKeys. One that's still blank is left out, so its
    /// {{placeholder}} stays to fill by hand and nothing quietly goes out saying "my practice manager on " with nothing after it.
    /// </summary>
    public static Dictionary<string, string> KnownValues(AppSettings s, string? staffName = null, string? reference = null)
    {
        var values = new Dictionary<string, string>();
        // Blank or whitespace-only values are never stored and the rest are trimmed. A missing
        // setting therefore leaves its placeholder visible to Fill instead of inserting empty
        // text.
        void Put(string key, string? value) { if (!string.IsNullOrWhiteSpace(value)) values[key] = value!.Trim(); }
        Put("practice_name", s.PracticeName);
        Put("sender_name", staffName);
        // Join keeps only the non-blank parts, comma-separated. With phone P and email E this
        // gives "P, E"; with only a phone it gives "P"; with neither it gives "", which Put drops.
        Put("practice_contact", Join(s.PracticePhone, s.PracticeEmail));
        Put("privacy_officer_name", s.PrivacyOfficer);
        // v4.9: who to phone for a privacy question: the officer's name and contact if you've set them, else the practice manager
        // (the same person, in a small practice) and the practice phone.
        var officer = Join(s.PrivacyOfficer, s.PrivacyOfficerContact);
        // Picks the privacy contact. If either the officer's name or contact is set, it uses them
        // joined as above, so an officer with no contact gives just the name. Otherwise, with a
        // practice phone P, it uses the phrase "our practice manager on P". With neither, it
        // passes null, so {{practice_privacy_contact}} stays for hand-filling.
        Put("practice_privacy_contact", officer.Length > 0 ? officer
            : s.PracticePhone.Trim().Length > 0 ? "our practice manager on " + s.PracticePhone.Trim() : null);
        // The reference goes through TheirReference.Clean before the blank check, so whatever
        // Clean returns decides whether {{reference_number}} gets filled.
        Put("reference_number", TheirReference.Clean(reference));
        // Only the keys set above are present. Placeholders in the built-in templates such as
        // recipient_name, recipient_organisation and record_scope are never produced here, so with
        // this dictionary they survive Fill for the user to complete.
        return values;
    }

    /// <summary>
    /// Fills a template's placeholders from <paramref name="values"/>: the subject line becomes a "Subject:" top line, blank after
    /// it. Anything left over with {{braces}} was one ZensaVik can't fill (a recipient's name, an insurer); those show under
    /// "Left to fill".
    /// </summary>
    public static string Fill(ReplyTemplate t, IReadOnlyDictionary<string, string> values)
    {
        // Puts the subject on its own line with one blank line after it, which is the shape Split
        // expects when taking it back off. TrimEnd drops trailing blank lines and spaces from the
        // body.
        var body = $"Subject: {t.Subject}\n\n" + t.Body.TrimEnd();
        // Works in a single pass: each {{word}} whose name is in values is swapped for its value.
        // Inserted text is not rescanned, so a value containing braces stays literal. Names must
        // match \w+, so "{{practice name}}" with a space is not a placeholder at all. Unknown
        // names are put back unchanged for Unfilled to list. The subject is part of this string,
        // so its placeholders fill too.
        var filled = Regex.Replace(body, @"\{\{(\w+)\}\}",
            m => values.TryGetValue(m.Groups[1].Value, out var v) ? v : m.Value);
        // Collapses CRLF to LF first, then expands every LF to CRLF, so mixed endings come out
        // uniform without doubling. For example, "x\r\ny\nz" becomes "x\ny\nz" and then
        // "x\r\ny\r\nz".
        return filled.Replace("\r\n", "\n").Replace("\n", "\r\n");
    }

    /// <summary>The {{placeholders}} Fill would leave behind, in order of first appearance: the ones to fill in by hand.</summary>
    public static IReadOnlyList<string> Unfilled(string text) =>
        Regex.Matches(text, @"\{\{(\w+)\}\}").Cast<Match>().Select(m => m.Groups[1].Value).Distinct().ToList();

    /// <summary>
    /// Takes the subject back off the top of a reply, if it's there: a leading "Subject: ..." line, and the blank lines after it. The
    /// reverse of <see cref="Fill"/>'s "Subject:" top line: what's saved back is the template, whose subject is saved separately.
    /// </summary>
    public static (string subject, string body) Split(string text)
    {
        // Normalising to LF first means Fill's CRLF output and any other text split the same way.
        // Empty text gives one empty line, which falls through to the no-subject case and returns
        // ("", "").
        var lines = text.Replace("\r\n", "\n").Split('\n').ToList();
        // The check is case-insensitive, so a hand-typed "subject:" or "SUBJECT:" is also taken as
        // the subject. Only the first line is checked.
        if (lines.Count > 0 && lines[0].StartsWith("Subject:", StringComparison.OrdinalIgnoreCase))
        {
            // Takes everything after the eight-character prefix and trims it, so "Subject:  Hello
            // " gives "Hello".
            var subject = lines[0]["Subject:".Length..].Trim();
            lines.RemoveAt(0);
            while (lines.Count > 0 && lines[0].Trim().Length == 0) lines.RemoveAt(0);   // Fill wrote that blank line back in
            // Rejoins the remaining lines with CRLF; trailing lines are kept as they are.
            return (subject, string.Join("\r\n", lines));
        }
        // With no subject line, the subject is empty and the whole text, with line endings made
        // CRLF, becomes the body.
        return ("", string.Join("\r\n", lines));
    }

    // Joins the non-blank values, trimmed, with a comma.
    private static string Join(string a, string b) =>
        string.Join(", ", new[] { a, b }.Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x.Trim()));

    /// <summary>
    /// The seven built-in templates, keys a to g, in the order Merge keeps them for display. Keys
    /// must stay unique and must not start with "my-": Merge replaces by key, and a default with
    /// that prefix would also be counted as own and added twice. SituationFor pairs Situations to
    /// these by key, not by position, so that list can run in a different order.
    /// </summary>
    public static readonly IReadOnlyList<ReplyTemplate> All =
    [
        // Voice fix (v4.8.4): these should read like something the practice manager typed, not a policy notice.
        // Placeholders fill from your settings, the recipient and the share (v4.8.12): {{practice_contact}} and
        // {{practice_privacy_contact}} are your phone and/or email.
        new("a", "A. Standard reply to a request for records by ordinary email",
            "Secure delivery of requested patient records",
            "Dear {{recipient_name}},\r\n\r\nThank you for your request for patient medical records.\r\n\r\nOur practice takes reasonable steps to protect sensitive patient information in accordance with applicable privacy legislation and our information security procedures. We do not send patient medical records by ordinary, unprotected email.\r\n\r\nWe can send the authorised records as a secure link. The files are encrypted, and before they can be opened you confirm who you are with a one-time code sent to you separately. We can also use an agreed secure transfer method, such as your organisation's upload portal.\r\n\r\nPlease let us know which secure option your organisation can accept.\r\n\r\nKind regards,\r\n{{sender_name}}\r\n{{practice_name}}"),

        new("b", "B. Firmer reply when an insurer insists on no encryption",
            "Patient records - request for secure transmission method",
            "Dear {{recipient_name}},\r\n\r\nWe understand that your organisation has asked for patient medical records by ordinary email, without encryption.\r\n\r\nAs a healthcare provider, our practice must take reasonable steps to safeguard sensitive patient information. These responsibilities are not displaced by a recipient's preferred format.\r\n\r\nOur approach is informed by Australian Privacy Principle 11, applicable state health privacy requirements and guidance from the Office of the Australian Information Commissioner. Public healthcare guidance, including NSW Health's Privacy Manual and Sunshine Coast Hospital and Health Service's published release-of-information guidance, also recognises the importance of secure external transmission.\r\n\r\nWe can send the records as a secure link, opened with a one-time code sent separately. If that is incompatible with your systems, please nominate a secure portal or another suitable protected transfer method.\r\n\r\nPlease refer any request for an exception to {{practice_privacy_contact}} so it can be assessed under our practice policy.\r\n\r\nKind regards,\r\n{{sender_name}}\r\n{{practice_name}}"),

        new("c", "C. Asking for the insurer's secure upload portal",
            "Secure upload option for medical records",
            "Dear {{recipient_name}},\r\n\r\nTo protect the confidentiality of the requested patient information, could you please provide details of your organisation's approved secure document upload portal or other secure transfer facility?\r\n\r\nIf no portal is available, we can send the records as a secure link. The files are encrypted and open with a one-time code sent to you separately.\r\n\r\nKind regards,\r\n{{sender_name}}\r\n{{practice_name}}"),

        new("d", "D. Letting them know a secure link is on its way",
            "Requested medical records - secure link",
            "Dear {{recipient_name}},\r\n\r\nWe are sending the authorised records relating to {{reference_number}} as a secure link, in a separate email.\r\n\r\nThe files are encrypted. When you open the link, you'll be asked to confirm who you are with a one-time code, sent to you by SMS or given by phone. The link stops working when it expires.\r\n\r\nIf you have any difficulty opening the link, please contact {{practice_contact}}. For confidentiality, please do not forward the link.\r\n\r\nKind regards,\r\n{{sender_name}}\r\n{{practice_name}}"),

        new("e", "E. Asking the practice manager or privacy officer to approve an exception (internal)",
            "Approval requested - exception to secure medical record transmission",
            "Hi {{privacy_officer_name}},\r\n\r\n{{recipient_organisation}} has asked us to send patient medical records by ordinary, unprotected email.\r\n\r\nRequested records: {{record_scope}}\r\nRecipient/contact: {{recipient_name}}\r\nReason given for rejecting secure delivery: {{recipient_reason}}\r\nSecure alternatives offered: {{alternatives_offered}}\r\nAuthority to disclose verified: {{authority_status}}\r\n\r\nPlease assess the proposed transmission method against our privacy and information security procedures and advise whether a suitable secure alternative can be agreed. No unprotected records will be sent pending a decision.\r\n\r\nRegards,\r\n{{sender_name}}"),

        new("f", "F. Short, friendly reply",
            "Secure delivery of medical records",
            "Hi {{recipient_name}},\r\n\r\nWe can certainly provide the authorised records. For patient privacy, our practice sends medical files using an approved secure method rather than by ordinary email.\r\n\r\nWe can email you a secure link, which opens with a one-time code sent to you separately, or use your secure upload portal if you have one.\r\n\r\nWhich option works best for you?\r\n\r\nKind regards,\r\n{{sender_name}}"),

        // v4.9.2: the same register as the ones above.
        new("g", "G. Reply to a patient who asks for their records by ordinary email",
            "Your medical records",
            "Dear {{recipient_name}},\r\n\r\nThank you for your request for your medical records.\r\n\r\nFor your privacy, we don't send medical records by normal email, because it can be intercepted or go to the wrong place. Instead, we'll email you a secure link. When you open it, we'll send you a one-time code by SMS to type in, and then you can save your records.\r\n\r\nOr you're welcome to collect a copy in person. Please bring photo ID.\r\n\r\nKind regards,\r\n{{sender_name}}\r\n{{practice_name}}"),
    ];

    /// <summary>Each standard reply's situation: when it's the right one, and what to do (v4.8.8). Shown under the template button.</summary>
    public static readonly IReadOnlyList<ReplySituation> Situations =
    [
        new("g", "Patient wants it by normal email", "\uE77B", "We recommend you refuse, and offer a secure link or collection in person. The link needs only an SMS code sent to their phone. Never send records to third parties by ordinary email."),
        new("a", "Insurer or solicitor wants it by normal email", "\uE821", "Offer a secure link, or ask for their secure upload portal. Organisations need a signed, current patient authority."),
        new("b", "They insist: no encryption", "\uE7BA", "Don't drop protection to suit their system: the practice stays responsible for protecting what it sends (APP 11). Refer any request for an exception to the practice manager or privacy officer."),
        new("c", "Ask for their secure portal", "\uE898", "A secure upload portal is a good alternative to email. If they don't have one, send a secure link."),
        new("d", "Tell them a secure link is coming", "\uE715", "ZensaVik emails the link for you. The code is never in that email: they get it by SMS or phone, or sign in, when they open the link."),
        new("e", "Ask the practice manager for an exception", "\uE716", "Nothing unprotected goes out while the practice manager or privacy officer decides. Record the decision in the patient's file."),
        new("f", "Short, friendly reply", "\uE8BD", "For a requester who just needs to know the options: a secure link, or their secure portal."),
    ];
}
