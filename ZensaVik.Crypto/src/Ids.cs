/*
 * Makes and checks the two identifier shapes that the crypto code writes into hashed and signed
 * strings: request public ids of 22 base64url characters, and lower-case hyphenated UUIDs. Both
 * checks hand back their input unchanged so they can be used inline, and both throw
 * ArgumentException for anything else.
 */
using System.Buffers.Text;
using System.Security.Cryptography;

namespace ZensaVik.Crypto;

/// <summary>
/// Identifiers, checked at the seam.
///
/// A key's id is a UUID: the key's log's id (1.4) is the organisation's, and an organisation's id is a UUID.
/// Checking it is a defence in depth over the database's own constraint, because it's followed onto the wire and
/// into a request's headers the server trusts.
///
/// A request's public id is 22 base64url characters, and a check's id is whatever the host's challenge says, so
/// those are checked where they're made.
/// </summary>
public static class Ids
{
    /// <summary>A new request id: 22 base64url characters of randomness.</summary>
    public static string NewRequestPublicId() => Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(16));

    /// <summary>Whether a request id is the 22 base64url characters it's always made of.</summary>
    public static string Check(string requestPublicId)
    {
        // A null id fails the length pattern and throws like a wrong one. Sixteen random bytes
        // encode to exactly 22 unpadded characters, which is the length this accepts.
        if (requestPublicId is not { Length: 22 } || !requestPublicId.All(IsBase64Url))
        {
            throw new ArgumentException("A request ID is 22 base64url characters.", nameof(requestPublicId));
        }
        return requestPublicId;
    }

    /// <summary>Whether an id is the lower-case, hyphenated UUID it's always made of.</summary>
    public static string CheckUuid(string id)
    {
        // TryParseExact with "D" also accepts upper-case hex. The round trip through ToString
        // writes lower case, so an upper-case id that parses still fails the comparison.
        if (id is not { Length: 36 } || !Guid.TryParseExact(id, "D", out var g) || g.ToString("D") != id)
        {
            throw new ArgumentException("An ID is a lower-case UUID with hyphens.", nameof(id));
        }
        return id;
    }

    private static bool IsBase64Url(char c) =>
        c is >= 'A' and <= 'Z' or >= 'a' and <= 'z' or >= '0' and <= '9' or '-' or '_';
}
