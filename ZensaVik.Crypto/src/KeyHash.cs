using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;

namespace ZensaVik.Crypto;

/// <summary>
/// A practice's key, as a request's interior to name it (1.7). The request is encrypted to this hash, so the key
/// lookup takes its victim out of the clear while the request is at rest; the request is the only place that
/// binds a correspondent's key's id and the key's bytes. The message signature covers the request's seal, so it
/// covers this.
///
/// It is the practice's key and not the practice, deliberately: the interior is encrypted under the practice's
/// key, so a practice's name inside it would expose the identifier this hardening would hide. The session
/// already names the practice outside it, as the credential's organisation.
/// </summary>
public static class KeyHash
{
    /// <summary>The suite identifier 1.7 is defined over, named so a hash the suite can't produce can't match.</summary>
    public const string Suite = "P256-HKDF-SHA256-AES256GCM";

    /// <summary>The version, so the shape can be refined without an ambiguous hash.</summary>
    public const int Version = 1;

    /// <summary>The hash held in the interior.</summary>
    public static byte[] Compute(string requestPublicId, string keyId, byte[] encPublicKeySpki) =>
        SHA256.HashData(Encoding.UTF8.GetBytes(Canonical(requestPublicId, keyId, encPublicKeySpki)));

    /// <summary>
    /// The bytes hashed. A canonical form rather than a serialisation, so it doesn't move with one: the
    /// public-key base64url, given as base64url and not in the decoded interior's case (1.7).
    /// </summary>
    internal static string Canonical(string requestPublicId, string keyId, byte[] encPublicKeySpki) =>
        "{\"encPublicKey\":\"" + Base64Url.EncodeToString(encPublicKeySpki)
            + "\",\"keyId\":\"" + Ids.CheckUuid(keyId)
            + "\",\"requestPublicId\":\"" + Ids.Check(requestPublicId)
            + "\",\"suite\":\"" + Suite + "\",\"v\":" + Version + "}";

    /// <summary>Whether the stored answer is the practice's key's hash.</summary>
    public static bool Matches(byte[] keyHash, string requestPublicId, string keyId, byte[] encPublicKeySpki) =>
        keyHash.Length == 32
        && CryptographicOperations.FixedTimeEquals(keyHash, Compute(requestPublicId, keyId, encPublicKeySpki));
}
