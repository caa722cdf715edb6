/*
 * Builds the newline-separated text of a key-log entry and of a signed head, and chains entries by
 * hashing each entry's text with SHA-256. Each entry's message embeds the previous entry's hash as
 * base64url, so EntryHash for entry n is the previousHash passed in for entry n+1. Start stands in
 * as the first entry's predecessor. HeadMessage pairs a sequence number with the latest such hash
 * so that it can be signed.
 */
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;

namespace ZensaVik.Crypto;

/// <summary>
/// The key log's message and its chaining, held in the crypto library for the same reason as <c>Srf1</c> and
/// <c>LogMessage</c>: the .NET side of ZensaVik is already glued together by this one library, and a second
/// .NET project on the same host only has to reference a ProjectReference. The Directory is its second
/// in-house caller (1.7), and it no longer writes one of its own.
/// </summary>
public static class KeyLog
{
    /// <summary>
    /// The 256 zero bits. Some chain's head starts here, rather than at a hash no entry has, so the log's
    /// first entry doesn't chain from an entry that doesn't exist.
    /// </summary>
    public static readonly byte[] Start = new byte[32];

    /// <summary>
    /// These are the only kinds IsKind accepts, matched case-sensitively, and null returns false.
    /// They are written verbatim into an entry's message, so changing one changes every hash built
    /// from it.
    /// </summary>
    public const string Listed = "listed";
    public const string Rotated = "rotated";
    public const string Retired = "retired";

    public static bool IsKind(string? kind) => kind is Listed or Rotated or Retired;

    /// <summary>The message an entry is signed over, and is hashed to chain the next one (1.4).</summary>
    public static string EntryMessage(long seq, string kind, Guid organisationId, int version,
                                      string fingerprint, long ts, byte[] previousHash) =>
        "ZensaVik-key-log-v1\n" + seq + "\n" + kind + "\n" + organisationId.ToString("D")
        + "\n" + version + "\n" + fingerprint + "\n" + ts + "\n" + Base64Url.EncodeToString(previousHash);

    /// <summary>The next entry's previous hash, and the head names.</summary>
    public static byte[] EntryHash(long seq, string kind, Guid organisationId, int version,
                                   string fingerprint, long ts, byte[] previousHash) =>
        SHA256.HashData(Encoding.UTF8.GetBytes(
            EntryMessage(seq, kind, organisationId, version, fingerprint, ts, previousHash)));

    /// <summary>The message the root signs for one tree's head (1.4).</summary>
    public static string HeadMessage(long seq, byte[] hash) =>
        "ZensaVik-key-log-head-v1\n" + seq + "\n" + Base64Url.EncodeToString(hash);
}
