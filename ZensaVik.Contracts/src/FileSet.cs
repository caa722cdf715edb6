/*
 * FileSet computes one order-independent SHA-256 over a set of file hashes. Each input must pass
 * IsHex, the accepted hashes are sorted ordinally, and each is followed by a newline. The
 * resulting ASCII text is then hashed and returned as lower-case hex.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace ZensaVik.Contracts;

/// <summary>
/// The canonical hash of a delivered file set.
/// </summary>
public static class FileSet
{
    /// <summary>
    /// SHA-256 over the files' content hashes, sorted ordinally, one per line.
    /// </summary>
    /// <param name="fileSha256Hex">
    /// Each file's content hash in the receipt event's canonical lower-case hex form.
    /// </param>
    public static string Hash(IEnumerable<string> fileSha256Hex)
    {
        // A malformed hash is an error, not something to hash.
        var lines = fileSha256Hex
            .Select(h => IsHex(h)
                ? h
                : throw new ArgumentException("A file hash isn't 64 lowercase hex characters.", nameof(fileSha256Hex)))
            .Order(StringComparer.Ordinal);
        // Validation is deferred until string.Concat enumerates the sequence here, so a bad hash
        // throws at this point. Duplicates are kept, and an empty set hashes the empty string.
        return Convert.ToHexStringLower(
            SHA256.HashData(Encoding.ASCII.GetBytes(string.Concat(lines.Select(l => l + "\n")))));
    }

    /// <summary>Whether <paramref name="s"/> is the wire's hash form: exactly 64 lower-case hex.</summary>
    public static bool IsHex(string s) => s != null && s.Length == 64 && s.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');
}
