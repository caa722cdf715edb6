/*
 * Seals a 32-byte key hash and a 32-byte package key to one staff member's P-256 encryption key
 * and opens them again. Seal runs ECDH between a one-time key and the recipient's public key. HKDF
 * then turns the raw shared secret into an AES-GCM key bound to both public keys, the request and
 * the recipient key ID. The requester key ID is also bound in as associated data. Open repeats the
 * derivation through an IKeyAgreement, so a delivery made for any other key, request or requester
 * fails the tag.
 */
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;

namespace ZensaVik.Crypto;

/// <param name="EphemeralPublicKey">The one-time key the requester's half of the exchange was made with, as SPKI.</param>
/// <param name="Nonce">The nonce the secret was sealed under.</param>
/// <param name="Sealed">The 64-byte secret, then its 16-byte tag.</param>
public sealed record Delivery(byte[] EphemeralPublicKey, byte[] Nonce, byte[] Sealed);

/// <summary>Seals a request's key hash and package key to one staff key, and opens them again.</summary>
/// <remarks>
/// Both ends need the same key at the same derivation: what derives it is wrong if it differs by a
/// single label, a space, or which input is first.
/// </remarks>
public static class DeliveryKeys
{
    /// <summary>
    /// This label appears in both the HKDF info and the associated data, so Seal and Open must use
    /// the same text.
    /// </summary>
    private const string Prefix = "ZensaVik-delivery-v1";
    private const int KeySize = 32;
    private const int NonceSize = 12;
    private const int TagSize = 16;
    /// <summary>
    /// The sealed secret is the key hash followed by the package key, 32 + 32 = 64 bytes.
    /// </summary>
    private const int SecretSize = KeySize * 2;

    /// <summary>Seals a key hash and package key to a recipient's encryption key.</summary>
    /// <remarks>
    /// <paramref name="ephemeral"/> and <paramref name="nonce"/> are made here when they are not given.
    /// </remarks>
    public static Delivery Seal(byte[] keyHash, byte[] packageKey, string requestPublicId, string recipientKeyId,
        byte[] recipientEncPublicKey, string requesterKeyId,
        ECDiffieHellman? ephemeral = null, byte[]? nonce = null)
    {
        if (keyHash.Length != KeySize || packageKey.Length != KeySize)
            throw new ArgumentException("The key hash and package key are 32 bytes each.");
        // A one-time key is created only when none is passed, and it is disposed when Seal
        // returns. A key the caller passes in stays the caller's to dispose.
        using var owned = ephemeral is null ? ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256) : null;
        var key = ephemeral ?? owned!;
        var ephemeralSpki = key.ExportSubjectPublicKeyInfo();
        // The raw ECDH secret is the shared point's x-coordinate, 32 bytes on P-256. SealKey
        // checks that length.
        var z = new EcdhKeyAgreement(key).RawSecret(recipientEncPublicKey);
        nonce ??= RandomNumberGenerator.GetBytes(NonceSize);

        // The order matters: Open splits the plaintext at byte 32, giving the key hash first and
        // the package key second.
        var secret = keyHash.Concat(packageKey).ToArray();
        try
        {
            using var aes = new AesGcm(SealKey(z, ephemeralSpki, recipientEncPublicKey,
                requestPublicId, recipientKeyId), TagSize);
            // The output is 64 bytes of ciphertext followed by the 16-byte tag, 80 bytes in all,
            // which is the length Open requires.
            var sealed_ = new byte[SecretSize + TagSize];
            aes.Encrypt(nonce, secret, sealed_.AsSpan(0, SecretSize), sealed_.AsSpan(SecretSize),
                Aad(requestPublicId, recipientKeyId, requesterKeyId));
            return new Delivery(ephemeralSpki, nonce, sealed_);
        }
        finally
        {
            // Both the plaintext secret and the raw agreement are wiped even if derivation or
            // encryption throws.
            CryptographicOperations.ZeroMemory(secret);
            CryptographicOperations.ZeroMemory(z);
        }
    }

    /// <summary>Opens a delivery, and learns nothing at all when it isn't for this key, this request or this requester.</summary>
    public static (byte[] KeyHash, byte[] PackageKey) Open(
        IKeyAgreement me, string myKeyId, string requestPublicId, string requesterKeyId, Delivery d)
    {
        // Sizes are checked before any key parsing, and an ephemeral key over 200 bytes is refused
        // without being imported.
        if (d.Nonce.Length != NonceSize || d.Sealed.Length != SecretSize + TagSize
            || d.EphemeralPublicKey.Length > 200)
            throw new Srf1Exception("The delivery isn't valid.");
        byte[] z;
        // Failing to import or agree with the sender's key is reported as an invalid delivery
        // rather than as a cryptographic exception.
        try { z = me.RawSecret(d.EphemeralPublicKey); }
        catch (CryptographicException) { throw new Srf1Exception("The delivery isn't valid."); }

        var secret = new byte[SecretSize];
        try
        {
            // The recipient's own public key must export byte for byte as the sender's copy did,
            // or the HKDF salt differs and decryption fails.
            using var aes = new AesGcm(SealKey(z, d.EphemeralPublicKey, me.PublicKeySpki,
                requestPublicId, myKeyId), TagSize);
            try
            {
                aes.Decrypt(d.Nonce, d.Sealed.AsSpan(0, SecretSize), d.Sealed.AsSpan(SecretSize), secret,
                    Aad(requestPublicId, myKeyId, requesterKeyId));
            }
            catch (AuthenticationTagMismatchException)
            { throw new Srf1Exception("The delivery isn't for this staff key, request or requester."); }
            // ToArray makes new arrays, so the returned keys survive the finally
            // block zeroing the buffer.
            return (secret.AsSpan()[..KeySize].ToArray(), secret.AsSpan()[KeySize..].ToArray());
        }
        finally
        {
            CryptographicOperations.ZeroMemory(secret);
            CryptographicOperations.ZeroMemory(z);
        }
    }

    /// <summary>
    /// The salt is SHA-256 over the ephemeral SPKI followed by the recipient SPKI. The info names
    /// the request and recipient key, so swapping either input gives another key.
    /// </summary>
    private static byte[] SealKey(byte[] z, byte[] ephemeralSpki, byte[] recipientSpki,
        string requestPublicId, string recipientKeyId)
    {
        if (z.Length != KeySize) throw new CryptographicException("The key exchange gave the wrong length.");
        return HKDF.DeriveKey(HashAlgorithmName.SHA256, z, KeySize,
            SHA256.HashData([.. ephemeralSpki, .. recipientSpki]),
            Encoding.UTF8.GetBytes($"{Prefix}:{Ids.Check(requestPublicId)}:{Ids.CheckUuid(recipientKeyId)}"));
    }

    /// <summary>
    /// The requester key ID is bound only here, not in the derived key, and the tag check still
    /// rejects any change to it.
    /// </summary>
    private static byte[] Aad(string requestPublicId, string recipientKeyId, string requesterKeyId) =>
        Encoding.UTF8.GetBytes($"{Prefix}|{requestPublicId}|{recipientKeyId}|{Ids.CheckUuid(requesterKeyId)}");
}

/// <inheritdoc cref="IKeyAgreement"/>
public sealed class EcdhKeyAgreement(ECDiffieHellman key) : IKeyAgreement
{
    /// <summary>
    /// The public key is exported fresh on each read.
    /// </summary>
    public byte[] PublicKeySpki => key.ExportSubjectPublicKeyInfo();

    /// <summary>
    /// The peer's SPKI is parsed into a temporary key, which is disposed after the raw agreement is
    /// taken.
    /// </summary>
    public byte[] RawSecret(byte[] peerPublicKeySpki)
    {
        using var peer = ECDiffieHellman.Create();
        peer.ImportSubjectPublicKeyInfo(peerPublicKeySpki, out _);
        return key.DeriveRawSecretAgreement(peer.PublicKey);
    }
}
