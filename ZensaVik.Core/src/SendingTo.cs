/*
 * Works out the "Sending to" step: which recipient kinds a practice type offers, what problem (if
 * any) the typed name and detail have, and the phrases that name a kind with the right article.
 * Kinds and Find produce a RecipientKind that the other methods read. Problem, NumberLabel,
 * NumberProblem and Path accept a null kind, but WithArticle and SuggestedNote expect one.
 */
using ZensaVik.Contracts;

namespace ZensaVik.Core;

/// <summary>The "Sending to" heading and the kind of recipient that goes under it.
/// Pure: no UI and no network, so it's unit-tested.</summary>
public static class SendingTo
{
    public const string Heading = "Sending to";

    /// <summary>
    /// The practice type goes through its words' key first, so practice types that share a key
    /// share one list of kinds.
    /// </summary>
    public static IReadOnlyList<RecipientKind> Kinds(PracticeType type)
        => RecipientKinds.For(PracticeWords.For(type).Key);

    /// <summary>
    /// Null when no kind has this code, which Problem then reports as "Choose who you're sending
    /// to."
    /// </summary>
    public static RecipientKind Find(PracticeType type, string code)
        => Kinds(type).FirstOrDefault(k => k.Code == code);

    /// <summary>What to call the typed detail ("Their reference" or "Their claim
    /// number"), or null when there is none.</summary>
    public static string NumberLabel(RecipientKind kind) => kind?.NumberLabel;

    /// <summary>The problem with the typed detail, or null if it's fine.</summary>
    public static string NumberProblem(RecipientKind kind, string number)
        => kind is { Person: false } && !TheirReference.IsValid(number)
            ? $"Check the {kind.NumberLabel.ToLowerInvariant()}. Use up to 40 letters, numbers, spaces and / - . _ # only."
            : null;

    /// <summary>The first thing wrong with the recipient, or null when there's someone.
    /// A person needs a name; an organisation needs a name or the detail.</summary>
    public static string Problem(RecipientKind kind, string name, string number, PracticeWords words)
    {
        if (kind is null)
            return "Choose who you're sending to.";

        // A value counts only if RecordSubject.Clean leaves something: a name up to 100
        // characters, a detail up to 40, and a detail only for organisations.
        bool hasName = RecordSubject.Clean(name, 100) is not null;
        bool hasDetail = !kind.Person && RecordSubject.Clean(number, 40) is not null;

        // A person needs a name, but an organisation passes with either, so an insurer known only
        // by its claim number reaches the format check below.
        if (!hasName && !hasDetail)
            return kind.Person ? $"Enter the {words.Person}'s name."
                               : $"Enter the {words.Person}'s name or the {kind.NumberLabel.ToLowerInvariant()}.";

        return NumberProblem(kind, number);
    }

    /// <summary>"a case manager", "a lawyer", "another agency", ... with an article.</summary>
    public static string WithArticle(RecipientKind kind)
    {
        string label = kind.Label.ToLowerInvariant();
        // Labels starting with "another" already read as a phrase, and "police or agency" gets its
        // article inside, as "police or an agency".
        if (label.StartsWith("another ") || label.StartsWith("police"))
            return label.Replace("police or agency", "police or an agency");
        // Otherwise the first letter picks the article: "Insurer" gives "an insurer" and "Doctor"
        // gives "a doctor".
        return ("aeiou".Contains(label[0]) ? "an " : "a ") + label;
    }

    /// <summary>"Lodge a request with a doctor", "Send it to someone else".</summary>
    public static string Path(string action, string preposition, RecipientKind kind)
        => kind is null ? action
         : kind.Code == "other" ? action + " " + preposition + " someone else"
         : $"{action} {preposition} {WithArticle(kind)}";

    /// <summary>The line under the heading when the kind was suggested.</summary>
    public static string SuggestedNote(RecipientKind kind)
        => $"Suggested for {WithArticle(kind)}. Change it if it's not right.";
}
