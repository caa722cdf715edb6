/*
 * Holds the shared limits and default text for the caller checklist, and the records the release
 * page reads back. CleanInstruction turns a sender's free-text instruction into one line of at
 * most InstructionMaxLength characters. It returns null when nothing is left, so callers show
 * DefaultInstruction instead. CallerLookup carries a transfer's receipt details and checklist
 * counters, and ProvenanceCheckResponse reports what an export's credential check found.
 */
namespace ZensaVik.Contracts;

/// <summary>
/// The caller checklist rules: the bounds the public release page and confirm page share,
/// so the checks the sender entered and the checks the requester meets cannot drift apart.
/// </summary>
public static class CallerChecks
{
    /// <summary>How many email checks a link gets.</summary>
    public const int EmailChecksPerLink = 5;

    /// <summary>How long the sender's spoken instruction may be, in characters.</summary>
    public const int InstructionMaxLength = 200;

    /// <summary>
    /// What the release page tells the requester to confirm when the sender left no instruction
    /// of their own.
    /// </summary>
    public const string DefaultInstruction =
        "Confirm who they are from their record in your practice software (for example name, date of birth and address), as your privacy policy requires.";

    /// <summary>
    /// Returns the instruction the sender entered, cleaned for safe display and typed speech:
    /// every control character (including newlines) becomes a space, whitespace runs collapse,
    /// and the remainder is capped at <see cref="InstructionMaxLength"/>. Null when nothing
    /// usable remains, in which case callers fall back to <see cref="DefaultInstruction"/>.
    /// </summary>
    public static string CleanInstruction(string s)
    {
        // A null input is treated as empty. Every control character becomes a space, so
        // "Ask\r\nDOB " becomes "Ask  DOB" once the ends are trimmed.
        var spaced = new string((s ?? "").Select(c => char.IsControl(c) ? ' ' : c).ToArray()).Trim();
        // One Replace pass is not enough: it pairs spaces without overlap, so three spaces become
        // two. The loop runs until no double space is left.
        while (spaced.Contains("  "))
        {
            spaced = spaced.Replace("  ", " ");
        }

        // Input that was null, blank or only control characters ends up empty here.
        if (spaced.Length == 0)
        {
            return null;
        }

        // When the text is cut at 200 characters, TrimEnd removes a space left at the cut. The
        // result can then be shorter than the limit.
        return spaced.Length <= InstructionMaxLength
            ? spaced
            : spaced.Substring(0, InstructionMaxLength).TrimEnd();
    }

    /// <summary>
    /// This is static readonly rather than const because a TimeSpan cannot be a C# constant; the
    /// value is thirty minutes.
    /// </summary>
    public static readonly TimeSpan EmailCheckCounts = TimeSpan.FromMinutes(30);
}

/// <summary>
/// A caller's read-back of a transfer — the receipt, made re-readable, and the
/// checklist the release page answers before anyone is released.
/// </summary>
///
/// <param name="SentFrom">Masked sender address.</param>
/// <param name="SentBy">Sender name as shown to the caller.</param>
/// <param name="ToLast3">Last three of the recipient's mobile.</param>
/// <param name="IdentityCheck">What the sender named to confirm who the recipient is, verbatim; null when none.</param>
/// <param name="HasEmail">Whether an email address is on the transfer.</param>
/// <param name="Opens">The opens of the release page.</param>
/// <param name="CodesGiven">That sender's codes asked for so far this period.</param>
/// <param name="CodeLimit">That sender's allowance of codes per period.</param>
/// <param name="FromThisPc">Whether the current request came from this transfer's own computer.</param>
/// <param name="EndedBy">Why the request ended; null while nothing has ended.</param>
public sealed record CallerLookup(
    Guid TransferId,
    string Reference,
    string Status,
    DateTime CreatedAt,
    DateTime ExpiresAt,
    string SentFrom,
    string SentBy,
    string ToLast3,
    string IdentityCheck,
    bool HasEmail,
    int Opens,
    int CodesGiven,
    int CodeLimit,
    bool FromThisPc,
    string EndedBy = null);

/// <summary>
/// Whether an export carries an AI content credential.
/// </summary>
public sealed record ProvenanceCheckResponse(
    bool Watermark,
    bool Credentials,
    string Model,
    DateTimeOffset? GeneratedAt);
