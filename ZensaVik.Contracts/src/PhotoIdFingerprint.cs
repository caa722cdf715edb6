/*
 * Turns a name and birth date into HMAC-SHA256 prints under a key derived for each public ID, then
 * checks verified values against them. Make pads the name prints to a fixed count with random
 * fillers and sorts them, so neither count nor order reveals anything. Valid checks the shape a
 * client sends. Compare re-prints the verified values under the same key and tests membership, so
 * both sides must split names through Parts.
 */
using System.Buffers.Text;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace ZensaVik.Contracts;

public sealed record PhotoIdPrints(IReadOnlyList<string> Name, string Dob);

public static class PhotoIdFingerprint
{
    public const int NameSlots = 8;
    private const string Info = "ZensaVik-photoid-match-v1";

    /// <summary>
    /// HKDF with the public ID as salt gives each ID its own 32-byte key from the link key, so
    /// prints made for one ID never line up with another's.
    /// </summary>
    public static byte[] Key(byte[] linkKey, string publicId)
        => HKDF.DeriveKey(HashAlgorithmName.SHA256, linkKey, 32,
            Encoding.UTF8.GetBytes(publicId), Encoding.UTF8.GetBytes(Info));

    public static byte[]? ReadKey(string? text)
    {
        // 43 unpadded Base64url characters decode to exactly 32 bytes, so other lengths are
        // refused before decoding.
        if (text is null || text.Length != 43) return null;
        try
        {
            var k = Base64Url.DecodeFromChars(text);
            return k.Length == 32 ? k : null;
        }
        catch (FormatException) { return null; }
    }

    /// <summary>
    /// The kind prefix and newline keep a name part and a date with the same text from printing
    /// alike.
    /// </summary>
    private static string Print(byte[] key, string kind, string value)
        => Base64Url.EncodeToString(HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(kind + "\n" + value)));

    private static string DobText(DateOnly d) => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    // null when the name has nothing to print
    public static PhotoIdPrints? Make(byte[] key, string name, DateOnly dob)
    {
        var parts = Parts(name).Distinct().ToList();
        if (parts.Count == 0) return null;
        if (parts.Count > NameSlots)
        {
            // first and last are the parts that matter, and a parser that ran out of room probably saw those
            var kept = new List<string>();
            kept.AddRange(parts.Take(NameSlots / 2));
            kept.AddRange(parts.TakeLast(NameSlots / 2));
            parts = kept;
        }
        var printed = parts.Select(p => Print(key, "name", p)).ToList();
        while (printed.Count < NameSlots) printed.Add(Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(32)));
        // Sorting hides which slots are real and the original order of the parts.
        printed.Sort(StringComparer.Ordinal);
        return new PhotoIdPrints(printed, Print(key, "dob", DobText(dob)));
    }

    // a client cannot promise a shape to the server, so the server checks before it stores or fans out
    public static bool Valid(PhotoIdPrints? p)
        => p is { Name.Count: NameSlots } && p.Name.Append(p.Dob).All(x => ReadKey(x) is not null);

    // null means the side admitted nothing of that kind, so there is nothing to say
    public static (bool? Name, bool? Dob) Compare(byte[] key, PhotoIdPrints prints,
        string? verifiedFirst, string? verifiedLast, DateOnly? verifiedDob)
    {
        var mine = prints.Name.ToHashSet(StringComparer.Ordinal);
        var first = Parts(verifiedFirst);
        var last = Parts(verifiedLast);
        // Every last-name part must be present, but only the first first-name part is checked:
        // first "Mary Ann" and last "Smith" need the prints of "smith" and "mary".
        bool? name = first.Count == 0 && last.Count == 0 ? null
            : last.All(p => mine.Contains(Print(key, "name", p))) && (first.Count == 0 || mine.Contains(Print(key, "name", first[0])));
        bool? dob = verifiedDob is { } d
            ? CryptographicOperations.FixedTimeEquals(
                Encoding.ASCII.GetBytes(Print(key, "dob", DobText(d))), Encoding.ASCII.GetBytes(prints.Dob))
            : null;
        return (name, dob);
    }

    public static List<string> Parts(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return new();
        var sb = new StringBuilder();
        // FormD splits accented letters into a base letter and combining marks, which are dropped,
        // so "José" becomes "jose". Any other non-letter-or-digit character becomes a space and
        // splits the parts.
        foreach (var ch in (name ?? "").Normalize(NormalizationForm.FormD))
        {
            if (CharUnicodeInfo.GetUnicodeCategory(ch) == UnicodeCategory.NonSpacingMark) continue;
            if (ch is '\'' or '`' or '\u2019') continue; // apostrophes: "O'Brien" is one name, not two
            sb.Append(char.IsLetterOrDigit(ch) ? char.ToLowerInvariant(ch) : ' ');
        }
        return sb.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries).ToList();
    }
}
