/*
 * Models the checks that travel with a record transfer: a request form pinned by size and SHA-256
 * digest, an optional date of birth and same-patient time, and who the record is about.
 * SignedRequestForm.From records the digest when the form is attached. SaveWith rereads the file
 * and refuses to copy it unless that digest still matches. Terminology maps a practice type to the
 * labels and prompts screens show, and any unlisted type gets the health wording. RecordSubject
 * collapses whitespace and truncates the name and reference, while TheirReference checks a
 * reference against a fixed character pattern after its own cleaning.
 */
using System.Security.Cryptography;
using ZensaVik.Contracts;

namespace ZensaVik.Core;

/// <summary>The request form a transfer came with, as it was when that transfer was checked.</summary>
public sealed record SignedRequestForm(string Path, string Name, long Bytes, string Sha256)
{
    public const string Changed = "The request form has changed since you attached it, " +
        "so it wasn't saved with the record.";

    /// <summary>Reads the file so its size and digest are the same bytes the recipient gets.</summary>
    public static SignedRequestForm From(string path)
    {
        var full = System.IO.Path.GetFullPath(path);
        using var read = File.OpenRead(full);
        // The digest and Length come from the same open handle, so size and hash describe one read
        // of the file. Lower-case hex keeps the later comparison in SaveWith an exact string
        // match.
        var digest = Convert.ToHexStringLower(SHA256.HashData(read));
        return new SignedRequestForm(full, System.IO.Path.GetFileName(full), read.Length, digest);
    }

    /// <summary>Where the copy saved next to an exported record goes.</summary>
    public string CopyPath(string recordPath) =>
        System.IO.Path.Combine(System.IO.Path.GetDirectoryName(recordPath) ?? "",
            System.IO.Path.GetFileNameWithoutExtension(recordPath) + " - request form" + System.IO.Path.GetExtension(Name).ToLowerInvariant());

    /// <summary>
    /// Copies the form next to the record. Bytes that have changed since the check are a
    /// different document, so the copy is refused rather than saved as if it were the one
    /// that verified.
    /// </summary>
    public string SaveWith(string recordPath)
    {
        // The whole file is read once, so the bytes hashed are exactly the bytes written. A form
        // edited after it was attached gives a different digest and throws Changed before any copy
        // is made.
        var data = File.ReadAllBytes(Path);
        if (Convert.ToHexStringLower(SHA256.HashData(data)) != Sha256)
            throw new InvalidDataException(Changed);
        var copy = CopyPath(recordPath);
        // An existing file at the copy path is overwritten.
        File.WriteAllBytes(copy, data);
        return copy;
    }
}

/// <summary>The checks for one transfer.</summary>
public sealed record TransferCheck(DateOnly? DateOfBirth, DateTime? SamePatientAt, SignedRequestForm? Form = null);

/// <summary>
/// The words a ZensaVik screen uses for the person a record is about, worked out from the practice type.
/// </summary>
public sealed record Terminology(
    PracticeType Type,
    // "Patient", "Client", "Claimant" and so on - capitalised, for starting a sentence.
    string SubjectLabel,
    // "Patient name" and so on - the label on the field itself.
    string SubjectField,
    // The prompt a check shows when neither a name nor a number is given.
    string Missing,
    // "Case number", "Claim number", "Matter number"... - the second identifier, with no optionality carried.
    string NumberLabel)
{
    /// <summary>The second identifier as a field would say it.</summary>
    public string ReferenceLabel => NumberLabel;
    /// <summary>The second identifier as an optional field would say it.</summary>
    public string ReferenceField => NumberLabel + " (optional)";
    /// <summary>"Practice", "Firm", "Business".</summary>
    public string OrgLabel => Type switch
    {
        PracticeType.Health => "Practice",
        PracticeType.Legal or PracticeType.Accounting => "Firm",
        _ => "Business",
    };
    /// <summary>The same, lower-cased, for sentences that run on.</summary>
    public string OrgWord => OrgLabel.ToLowerInvariant();
    /// <summary>"Patient's name" placed where a person reads it.</summary>
    public string FullNameField => (Type switch
    {
        PracticeType.Other => "Customer",
        _ => SubjectLabel,
    }) + "'s name";

    /// <summary>
    /// Any value not listed falls to the last arm, which always stores PracticeType.Health as Type,
    /// so OrgLabel then gives "Practice" whatever value was passed in.
    /// </summary>
    public static Terminology For(PracticeType type) => type switch
    {
        PracticeType.Legal => new Terminology(type, "Client", "Client name",
            "Enter the client's name or the matter number.", "Matter number"),
        PracticeType.Accounting => new Terminology(type, "Client", "Client name",
            "Enter the client's name or client code.", "Client code"),
        PracticeType.Insurance => new Terminology(type, "Claimant", "Claimant name",
            "Enter the claimant's name or the claim number.", "Claim number"),
        PracticeType.Investigation => new Terminology(type, "Subject", "Subject name",
            "Enter the subject's name or the file number.", "File number"),
        PracticeType.Other => new Terminology(type, "Customer or client", "Customer name",
            "Enter the customer's name, or a case or account number.", "Case or account number"),
        _ => new Terminology(PracticeType.Health, "Patient", "Patient name",
            "Enter the patient's name, or a case or claim number.", "Case or claim number"),
    };

    /// <summary>For an edition code as it comes off an edition, server or license.</summary>
    public static Terminology ForEdition(string? code) => For(PracticeWords.ForEdition(code).GetValueOrDefault());
}

/// <summary>
/// The checks that both ends run on who a record is about.
/// </summary>
public sealed record RecordSubject(string? Name, string? Reference)
{
    public const int MaxName = 100;
    public const int MaxReference = 40;

    /// <summary>Collapses runs of whitespace and caps the length; null when nothing is left.</summary>
    public static string? Clean(string? text, int max = MaxName)
    {
        // Splitting with a null separator splits on any whitespace and drops empty pieces. For
        // example, "  Jo \t Smith " becomes "Jo Smith".
        var collapsed = string.Join(' ', (text ?? "").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        if (collapsed.Length == 0) return null;
        // TrimEnd runs after the cut, so a 120-character name whose 100th character is a space
        // comes back as 99 characters.
        return collapsed.Length <= max ? collapsed : collapsed[..max].TrimEnd();
    }

    public static RecordSubject? From(string? name, string? reference)
    {
        var n = Clean(name, MaxName);
        var r = Clean(reference, MaxReference);
        // The result is null only when both parts are empty after cleaning, and Problem relies on
        // that to choose the missing-details prompt.
        return n is null && r is null ? null : new RecordSubject(n, r);
    }

    /// <summary>What to say rather than record that neither was given; in the practice's own word.</summary>
    public static string? Problem(string? name, string? reference, Terminology terms) =>
        From(name, reference) is null ? terms.Missing : null;

    /// <summary>The name and reference as one field, for comparing two records about the same person.</summary>
    public static string Key(string? name, string? reference) =>
        (Clean(name, MaxName) ?? "") + "\n" + (Clean(reference, MaxReference) ?? "");

    /// <summary>
    /// The name is preferred and the reference is the fallback. An empty string results only when
    /// both are null, which From never builds but the constructor allows.
    /// </summary>
    public string Display => Name ?? Reference ?? "";
}

/// <summary>
/// The format a reference is allowed to be written in before it is put in a request.
/// </summary>
public static partial class TheirReference
{
    /// <summary>
    /// This length also appears in Rule and in the regex, as one leading character plus up to 39
    /// more, so all three must change together.
    /// </summary>
    public const int MaxLength = 40;

    public const string Rule =
        "Use up to 40 letters, numbers, spaces and / - . _ # only.";

    public static string? Clean(string? text) => LinkEmailText.CleanReference(text);

    /// <summary>
    /// A reference that is null or empty after cleaning passes, so an absent reference is valid;
    /// otherwise the cleaned value must match Allowed.
    /// </summary>
    public static bool IsValid(string? text) =>
        Clean(text) is not { } value || Allowed().IsMatch(value);

    /// <summary>
    /// The first character must be a letter or digit, followed by up to 39 letters, digits, spaces
    /// or / - . _ #. For example, "#123" fails because it starts with #, while "AB-12/3" passes.
    /// </summary>
    private static System.Text.RegularExpressions.Regex Allowed() => new(@"^[A-Za-z0-9][A-Za-z0-9 /\-._#]{0,39}$");
}
