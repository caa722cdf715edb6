/*
 * Decides which practice types are offered evidence checks and computes one fingerprint for a set
 * of received files. It also finds the latest recorded arrival of that fingerprint. Fingerprint
 * writes lowercase hex and Arrival compares hashes case-insensitively, so a stored hash in either
 * case still matches.
 */
using System.Security.Cryptography;
using System.Text;
using ZensaVik.Contracts;

namespace ZensaVik.Core;

/// <summary>
/// The evidence-grade checks: which practices are offered them, how a request for
/// originals is worded, the engine's fingerprint, and when a fingerprint last arrived
/// through the app.
/// </summary>
public static class CheckFiles
{
    /// <summary>The engine ZensaVik ships with. Changing it is a judgement call, not a refresh.</summary>
    public const string EngineVersion = "1.2.0";
    public const string EngineFingerprint =
        "2990014690f0915f50a2fd4bf0b73961f9d06889170f9d27c9d7eeddf058d3ba";

    public const string OriginalsTip =
        "Ask for originals. Edited photos and screenshots can't be checked properly.";

    /// <summary>Legal, medical and insurance practices.</summary>
    public static bool Offered(PracticeType type) => type is
        PracticeType.Legal or PracticeType.Health or PracticeType.Insurance;

    /// <summary>Asking for the checkable kind: originals, not a screenshot. Video counts.</summary>
    public static bool AsksForOriginals(PracticeType type, IEnumerable<string> acceptedTypes) =>
        Offered(type) && acceptedTypes.Any(t => t is "jpeg" or "png" or "heic"
            || RequestFileTypeCodes.VideoTypes.Contains(t));

    /// <summary>
    /// Medical, like every other type not listed, maps to "general".
    /// </summary>
    public static string SectorFor(PracticeType type) => type switch
    {
        PracticeType.Legal => "legal",
        PracticeType.Insurance => "insurance",
        _ => "general",
    };

    /// <summary>
    /// The fingerprint of a set of files: the SHA-256 of their SHA-256s, one per line, in
    /// name order. The Viewer computes the same value from the files it opens.
    /// </summary>
    public static string Fingerprint(IEnumerable<(string Name, byte[] Bytes)> files)
    {
        // Only a file named exactly "manifest.json" is left out. Names are sorted ordinally, so
        // "B.jpg" comes before "a.jpg". Each line is the hash, two spaces, then the name. Lines
        // are joined with "\n" and have no trailing newline. Two files with the same name are both
        // kept, in their input order.
        var lines = files
            .Where(f => f.Name != "manifest.json")
            .OrderBy(f => f.Name, StringComparer.Ordinal)
            .Select(f => Convert.ToHexStringLower(SHA256.HashData(f.Bytes)) + "  " + f.Name);
        // An empty set still returns a value: the SHA-256 of zero bytes. Any change to the line
        // format changes every fingerprint and breaks the match with the Viewer.
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join("\n", lines))));
    }

    /// <summary>
    /// The most recent file arrival recorded for this fingerprint, well described, or
    /// <c>null</c> when none was recorded through the app. Deliberately not "is it the
    /// original?": only the lab can say that.
    /// </summary>
    public static (bool Matched, string Said)? Arrival(
        string sha256Hex, IEnumerable<ReceivedRecord> records)
    {
        // LastOrDefault takes the last match in the order records arrive, so "most recent" depends
        // on records being listed oldest first. Only records of Kind "file" count.
        var hit = records.LastOrDefault(x =>
            x.Kind == "file" && string.Equals(x.Sha256, sha256Hex, StringComparison.OrdinalIgnoreCase));
        if (hit is null) return null;
        // The date is in this PC's local time, written with the invariant culture.
        var when = hit.At.ToLocalTime().ToString("d MMM yyyy",
            System.Globalization.CultureInfo.InvariantCulture);
        // Only a Result of exactly "mismatch" gives false. Any other value, null included, is
        // reported as matched.
        return hit.Result == "mismatch"
            ? (false, $"Collected through ZensaVik {when}, but it doesn't match what the sender's browser uploaded. The evidence receipt records this.")
            : (true, $"Arrived unchanged through ZensaVik, collected {when}. It matches what the sender uploaded.");
    }
}
