/*
 * Locks a P-256 mailbox private key under a passphrase with PBKDF2-SHA256 and AES-GCM, signs and
 * checks vouches and session proofs as 64-byte ECDSA signatures, seals a 32-byte link key to a
 * mailbox public key, and seals a link's details under a key derived from that link key. Delivery
 * runs an ECDH secret through HKDF salted with both public keys, and every AES-GCM call carries
 * additional data naming organisation, link or version as it applies, so a record moved to another
 * context fails its tag check. Shape checks run before any derivation, and local secret buffers
 * are zeroed in finally blocks.
 */
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;

namespace ZensaVik.Crypto;

/// <summary>
/// A practice's mailbox key, held for a correspondent to decrypt (1.8).
///
/// It is P-256 and not X25519 (<c>_ARCHITECTURE</c>'s key schemes): the browser's Web Crypto side is already
/// P-256 ECDH, shared with the request session (1.7 removed the X25519 it once had), and one curve for every
/// operation is one less for this to be clever about.
///
/// Three things hold it.
/// <para>The private key is held under a passphrase, so the application holding the public keys can't open the
/// link its practice's clients handed to it. PBKDF2 and AES-GCM here, the crypto library the Directory's
/// recovery blob already uses.</para>
/// <para>Each mailbox key's fingerprint is signed by its practice's key (this file's <see cref="Vouch"/>), which
/// is what stops the Directory's control of the mailbox-key list being a way to read every practice's links: a
/// browser checks the signature against the practice's public key, held locally, before it encrypts to the
/// mailbox key a Directory served it.</para>
/// <para>The details are sealed under the link's key, from which the link's path fragment is derived, so the
/// Directory sees none of them even once they've been sent (<c>User_Stories</c> § "Send a link").</para>
/// </summary>
public static class MailboxKeys
{
    /// <summary>
    /// Sizes in bytes: a 16-byte PBKDF2 salt, the 12-byte nonce and 16-byte tag used with AES-GCM
    /// here, and a 32-byte AES-256 key, which is also the required link-key length.
    /// </summary>
    private const int SaltSize = 16, NonceSize = 12, TagSize = 16, KeySize = 32;

    /// <summary>The prefixes under which keys are derived, named so one can't be used for another's bytes.</summary>
    private const string DeliveryPrefix = "ZensaVik-link-delivery-v1",
                         DetailsPrefix = "ZensaVik-mailbox-details-v1";

    /// <summary>A modest cap, so a client can't be made to open an arbitrarily large part. Three short fields and
    /// a reason.</summary>
    public const int MaxDetails = 4096;

    /// <summary>The mailbox key's AAD: its organisation and version, so one key's lock can't open another's.</summary>
    private static byte[] Aad(Guid organisationId, int version) =>
        Encoding.UTF8.GetBytes("ZensaVik-mailbox-key-v1|" + organisationId.ToString("D") + "|" + version);

    /// <summary>
    /// Lock and Unlock both derive through here, so both apply the same normalisation before
    /// PBKDF2-HMAC-SHA256 produces the 32-byte lock key.
    /// </summary>
    private static byte[] LockKey(string passphrase, byte[] salt, int iterations)
    {
        // A passphrase for which the normaliser returns null is refused here, before any
        // derivation work.
        var normalised = PracticeKeys.Normalise(passphrase) ?? throw new PracticeKeyException("That isn't a practice passphrase.");
        return Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(normalised), salt, iterations, HashAlgorithmName.SHA256, KeySize);
    }

    /// <summary>
    /// Hold a mailbox key's private key under a passphrase, for <paramref name="organisationId"/> at
    /// <paramref name="version"/> (the imports are for tests to reproduce a stored record's bytes).
    /// </summary>
    public static LockedMailboxKey Lock(ECDiffieHellman key, string passphrase, Guid organisationId, int version,
                                        byte[]? salt = null, byte[]? nonce = null, int iterations = 600000)
    {
        // Fresh salt and nonce unless a test supplies them. A supplied nonce must not repeat with
        // the same passphrase, salt and iteration count, since that would reuse an AES-GCM key and
        // nonce pair.
        salt ??= RandomNumberGenerator.GetBytes(SaltSize);
        nonce ??= RandomNumberGenerator.GetBytes(NonceSize);
        // The exported private key is plaintext key material, so it is zeroed in the finally block
        // whether or not encryption succeeds.
        var pkcs8 = key.ExportPkcs8PrivateKey();
        try
        {
            using var gcm = new AesGcm(LockKey(passphrase, salt, iterations), TagSize);
            // Output is the ciphertext followed by the 16-byte tag. GCM ciphertext is exactly as
            // long as its plaintext, so the split point is pkcs8.Length.
            var locked = new byte[pkcs8.Length + TagSize];
            // The AAD ties the lock to organisation and version, so Unlock with either one changed
            // fails as a tag mismatch even with the right passphrase.
            gcm.Encrypt(nonce, pkcs8, locked.AsSpan(0, pkcs8.Length), locked.AsSpan(pkcs8.Length), Aad(organisationId, version));
            // The record keeps its iteration count. A count below 600000 or above 10,000,000 gives
            // a record that ShapeOk, and so Unlock, rejects.
            return new LockedMailboxKey(key.ExportSubjectPublicKeyInfo(), salt, iterations, nonce, locked);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(pkcs8);
        }
    }

    /// <summary>
    /// Open a locked mailbox key. A wrong passphrase is <see cref="PracticeKeyException"/> and not a mismatch.
    /// </summary>
    public static ECDiffieHellman Unlock(LockedMailboxKey locked, string passphrase, Guid organisationId, int version)
    {
        // The shape check runs first, so the iteration count is bounded before PBKDF2 runs and the
        // buffer below is at least 32 bytes.
        if (!ShapeOk(locked))
        {
            throw new PracticeKeyException("The mailbox key isn't valid.");
        }
        var pkcs8 = new byte[locked.Locked.Length - TagSize];
        try
        {
            using (var gcm = new AesGcm(LockKey(passphrase, locked.Salt, locked.Iterations), TagSize))
            {
                try
                {
                    gcm.Decrypt(locked.Nonce, locked.Locked.AsSpan(0, pkcs8.Length), locked.Locked.AsSpan(pkcs8.Length),
                                pkcs8, Aad(organisationId, version));
                }
                catch (AuthenticationTagMismatchException)
                {
                    // A tag mismatch covers a wrong passphrase, but also a wrong organisation or
                    // version and altered bytes; all of them surface as this one message.
                    throw new PracticeKeyException("That passphrase isn't right.");
                }
            }
            // Bytes that decrypt but aren't a PKCS#8 key make the import throw its own
            // CryptographicException rather than PracticeKeyException.
            var key = ECDiffieHellman.Create();
            key.ImportPkcs8PrivateKey(pkcs8, out _);
            // The decrypted private key must reproduce the stored public key byte for byte and be
            // 256-bit. A record whose public half was swapped is refused here even though its lock
            // opened.
            if (!key.ExportSubjectPublicKeyInfo().AsSpan().SequenceEqual(locked.PublicKey) || key.KeySize != 256)
            {
                key.Dispose();
                throw new PracticeKeyException("The mailbox key isn't valid.");
            }
            // A returned key belongs to the caller, who must dispose it.
            return key;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(pkcs8);
        }
    }

    /// <summary>Whether a mailbox key's record is the shape <see cref="Lock"/> produces, so a browser needn't try
    /// it as an array buffer.</summary>
    public static bool ShapeOk(LockedMailboxKey k) =>
        k.Iterations is >= 600000 and <= 10_000_000 && k.Salt.Length == SaltSize && k.Nonce.Length == NonceSize
        && k.Locked.Length is (>= 48) and <= 512 && IsP256(k.PublicKey);

    /// <summary>Whether a public key is a P-256 one, as the server holds and a browser imports it.</summary>
    public static bool IsP256(byte[] spki)
    {
        // A cheap length window before parsing: a compressed P-256 SubjectPublicKeyInfo is 59
        // bytes and an uncompressed one is 91, so anything outside 59 to 200 is refused without an
        // import.
        if (spki.Length is < 59 or > 200)
        {
            return false;
        }
        try
        {
            using var key = ECDiffieHellman.Create();
            key.ImportSubjectPublicKeyInfo(spki, out var consumed);
            // consumed must equal the length, so trailing bytes are refused. The curve OID must
            // also be nistP256, because a key size of 256 on its own would admit other 256-bit
            // curves.
            return consumed == spki.Length && key.KeySize == 256
                && key.ExportParameters(false).Curve.Oid.Value == ECCurve.NamedCurves.nistP256.Oid.Value;
        }
        catch (CryptographicException)
        {
            return false;
        }
    }

    /// <summary>The fingerprint of a mailbox key's public key: the base64url of the SHA-256 of its DER, which is
    /// what a vouch signs.</summary>
    public static string Thumbprint(byte[] spki) => Base64Url.EncodeToString(SHA256.HashData(spki));

    // A mailbox key's vouch: its practice's key's signature over its organisation, its version, the mailbox key's
    // fingerprint and a time (1.8), which a correspondent's browser checks against the practice's key.
    public static string VouchMessage(Guid organisationId, int version, byte[] mailboxPublicKey, long ts) =>
        "ZensaVik-mailbox-vouch-v1\n" + organisationId.ToString("D") + "\n" + version + "\n" +
        Thumbprint(mailboxPublicKey) + "\n" + ts;

    /// <summary>
    /// Signs over SHA-256 in the IEEE P1363 fixed-field format, which for P-256 is always 64 bytes,
    /// the exact length Verify demands. The caller must keep ts, because verification rebuilds the
    /// same message from it.
    /// </summary>
    public static byte[] Vouch(ECDsa practiceKey, Guid organisationId, int version, byte[] mailboxPublicKey, long ts) =>
        practiceKey.SignData(Encoding.UTF8.GetBytes(VouchMessage(organisationId, version, mailboxPublicKey, ts)),
                             HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);

    /// <summary>
    /// The message is rebuilt from the mailbox key's own bytes, so a vouch made for one mailbox key
    /// fails against any other key's thumbprint.
    /// </summary>
    public static bool VerifyVouch(byte[] practicePublicKey, Guid organisationId, int version, byte[] mailboxPublicKey,
                                   long ts, byte[] vouch) =>
        Verify(practicePublicKey, VouchMessage(organisationId, version, mailboxPublicKey, ts), vouch);

    /// <summary>
    /// The message a browser signs to prove it can open a practice's mailbox (1.10): the vouch, under one more
    /// name, with the challenge it was handed and the thumbprint of the browser's own mailbox-session key, so the
    /// signature is of this challenge in this browser and can't be another's.
    /// </summary>
    public static string SessionMessage(Guid organisationId, string challenge, string browserThumbprint) =>
        "ZensaVik-mailbox-session-v1\n" + organisationId.ToString("D") + "\n" + challenge + "\n" + browserThumbprint;

    /// <summary>
    /// Checks a browser's proof under the same fixed-format rules as a vouch. The challenge and
    /// browser thumbprint must be exactly the strings that were signed.
    /// </summary>
    public static bool VerifySession(byte[] publicKey, Guid organisationId, string challenge, string browserThumbprint,
                                     byte[] signature) =>
        Verify(publicKey, SessionMessage(organisationId, challenge, browserThumbprint), signature);

    /// <summary>
    /// Returns false rather than throwing for a wrong-length signature, an unparseable key,
    /// trailing bytes after the key, or a key that isn't 256-bit.
    /// </summary>
    public static bool Verify(byte[] spki, string message, byte[] signature)
    {
        // For a 256-bit curve, P1363 output is r and s at 32 bytes each, so a signature of any
        // other length can't verify.
        if (signature.Length != 64)
        {
            return false;
        }
        try
        {
            using var key = ECDsa.Create();
            key.ImportSubjectPublicKeyInfo(spki, out var consumed);
            return consumed == spki.Length && key.KeySize == 256
                && key.VerifyData(Encoding.UTF8.GetBytes(message), signature, HashAlgorithmName.SHA256,
                                  DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        }
        catch (CryptographicException)
        {
            return false;
        }
    }

    /// <summary>
    /// Seal a link's key to a practice's mailbox key (1.8's decision 6). The shared secret is mixed with both
    /// public keys, and the wrap is bound to the link's id, the practice and its version, so the record can't
    /// be re-pointed at another link.
    /// </summary>
    public static LinkDelivery Seal(byte[] linkKey, string publicId, Guid organisationId, int version, byte[] mailboxPublicKey,
                                    ECDiffieHellman? ephemeral = null, byte[]? nonce = null)
    {
        // The link key must be exactly 32 bytes: it is the value sealed here and also the input
        // DetailsKey derives from.
        if (linkKey.Length != KeySize)
        {
            throw new ArgumentException("The link key is 32 bytes.");
        }
        // A fresh ephemeral P-256 key is created and disposed here unless a test passes one in. In
        // that case the caller keeps ownership and disposes it.
        using var own = ephemeral is null ? ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256) : null;
        var key = ephemeral ?? own!;
        var ephemeralPub = key.ExportSubjectPublicKeyInfo();
        // The agreement's raw secret, which SealKey requires to be 32 bytes. Any failure of the
        // agreement propagates before anything is sealed.
        var z = new EcdhKeyAgreement(key).RawSecret(mailboxPublicKey);
        // A random nonce unless one is supplied. With a fixed ephemeral key and fixed inputs, a
        // supplied nonce reproduces the same record.
        nonce ??= RandomNumberGenerator.GetBytes(NonceSize);
        try
        {
            using var gcm = new AesGcm(SealKey(z, ephemeralPub, mailboxPublicKey, publicId, organisationId), TagSize);
            // 32 bytes of sealed link key then the 16-byte tag, which is the 48 bytes
            // DeliveryShapeOk requires.
            var sealed48 = new byte[KeySize + TagSize];
            // The AAD adds the version, which the seal key's derivation leaves out, so a delivery
            // can't be opened under another version of the same organisation's mailbox key.
            gcm.Encrypt(nonce, linkKey, sealed48.AsSpan(0, KeySize), sealed48.AsSpan(KeySize),
                        DeliveryAad(publicId, organisationId, version));
            return new LinkDelivery(ephemeralPub, nonce, sealed48);
        }
        finally
        {
            // The raw shared secret is zeroed after the seal key is derived, whether or not
            // sealing succeeds.
            CryptographicOperations.ZeroMemory(z);
        }
    }

    /// <summary>
    /// Reverses Seal using the mailbox's own key agreement. Shape, agreement and tag failures all
    /// surface as Srf1Exception.
    /// </summary>
    public static byte[] Open(IKeyAgreement mailbox, string publicId, Guid organisationId, int version, LinkDelivery d)
    {
        // Confirms a P-256 ephemeral key, a 12-byte nonce and a 48-byte seal before any agreement
        // is run.
        if (!DeliveryShapeOk(d))
        {
            throw new Srf1Exception("The delivery isn't valid.");
        }
        byte[] z;
        try
        {
            z = mailbox.RawSecret(d.EphemeralPublicKey);
        }
        catch (CryptographicException)
        {
            throw new Srf1Exception("The delivery isn't valid.");
        }
        var key = new byte[KeySize];
        try
        {
            // The salt hashes the sender's ephemeral key and this mailbox's own SPKI. If those
            // bytes differ from the public key the sender sealed to, even only in encoding, the
            // derived key differs and the tag check fails.
            using var gcm = new AesGcm(SealKey(z, d.EphemeralPublicKey, mailbox.PublicKeySpki, publicId, organisationId), TagSize);
            try
            {
                gcm.Decrypt(d.Nonce, d.Sealed.AsSpan(0, KeySize), d.Sealed.AsSpan(KeySize), key,
                            DeliveryAad(publicId, organisationId, version));
            }
            catch (AuthenticationTagMismatchException)
            {
                // A wrong mailbox key, link id, organisation or version, or altered bytes, all
                // arrive here as the same mismatch.
                throw new Srf1Exception("The delivery isn't for this mailbox or link.");
            }
            // The caller receives the plaintext link key and owns zeroing it.
            return key;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(z);
        }
    }

    public static bool DeliveryShapeOk(LinkDelivery d) =>
        d.Nonce.Length == NonceSize && d.Sealed.Length == 48 && IsP256(d.EphemeralPublicKey);

    /// <summary>The key under which a delivery's key is sealed, bound to both public keys, the link and the practice.</summary>
    public static byte[] SealKey(byte[] z, byte[] ephemeralSpki, byte[] mailboxSpki, string publicId, Guid organisationId)
    {
        // Checked rather than assumed, so both Seal and Open refuse a secret of unexpected size
        // before HKDF runs.
        if (z.Length != KeySize)
        {
            throw new CryptographicException("The key exchange gave the wrong length.");
        }
        // HKDF-SHA256 with a salt that hashes the ephemeral SPKI followed by the mailbox SPKI, in
        // that order. The info names the delivery prefix, link id and organisation, so reversing
        // the keys or changing any of those values yields a different key.
        return HKDF.DeriveKey(HashAlgorithmName.SHA256, z, KeySize,
                              SHA256.HashData(ephemeralSpki.Concat(mailboxSpki).ToArray()),
                              Encoding.UTF8.GetBytes($"{DeliveryPrefix}:{Ids.Check(publicId)}:{organisationId:D}"));
    }

    /// <summary>
    /// Pipe-separated where the HKDF info is colon-separated, and it carries the version that the
    /// info leaves out.
    /// </summary>
    private static byte[] DeliveryAad(string publicId, Guid organisationId, int version) =>
        Encoding.UTF8.GetBytes($"{DeliveryPrefix}|{Ids.Check(publicId)}|{organisationId:D}|{version}");

    // ===== The details =====

    /// <summary>
    /// A link's key's details key: derived from the link's key, so the Directory and the application holding the
    /// mailbox keys see none of it, and never from the mailbox key.
    /// </summary>
    public static byte[] DetailsKey(byte[] linkKey, string publicId, Guid organisationId)
    {
        if (linkKey.Length != KeySize)
        {
            throw new ArgumentException("The link key is 32 bytes.");
        }
        // HKDF taken directly from the link key with an empty salt. The details prefix makes this
        // a different derivation from the delivery seal key. No version is included, so a link's
        // details key is the same across mailbox-key versions.
        return HKDF.DeriveKey(HashAlgorithmName.SHA256, linkKey, KeySize, Array.Empty<byte>(),
                              Encoding.UTF8.GetBytes($"{DetailsPrefix}:{Ids.Check(publicId)}:{organisationId:D}"));
    }

    private static byte[] DetailsAad(string publicId, Guid organisationId) =>
        Encoding.UTF8.GetBytes($"{DetailsPrefix}|{Ids.Check(publicId)}|{organisationId:D}");

    /// <summary>Seal details under a link's key: the nonce, then the sealed bytes with their tag.</summary>
    public static byte[] SealDetails(byte[] linkKey, string publicId, Guid organisationId, byte[] details,
                                     byte[]? nonce = null)
    {
        // The cap applies to plaintext. Sealing adds 28 bytes, so 4096 bytes of details seal to
        // 4124, the most DetailsShapeOk allows.
        if (details.Length > MaxDetails)
        {
            throw new ArgumentException($"The details are at most {MaxDetails} bytes.");
        }
        nonce ??= RandomNumberGenerator.GetBytes(NonceSize);
        var detailsKey = DetailsKey(linkKey, publicId, organisationId);
        try
        {
            using var gcm = new AesGcm(detailsKey, TagSize);
            // The layout is nonce, ciphertext, tag: 100 bytes of details seal to 12 + 100 + 16 =
            // 128 bytes. Empty details seal to 28 bytes, which still open.
            var sealed64 = new byte[NonceSize + details.Length + TagSize];
            nonce.CopyTo(sealed64, 0);
            gcm.Encrypt(nonce, details, sealed64.AsSpan(NonceSize, details.Length),
                        sealed64.AsSpan(NonceSize + details.Length), DetailsAad(publicId, organisationId));
            return sealed64;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(detailsKey);
        }
    }

    public static byte[] OpenDetails(byte[] linkKey, string publicId, Guid organisationId, byte[] sealedDetails)
    {
        // Refuses anything shorter than 28 bytes or longer than 4124 before a key is derived, so
        // the length arithmetic below can't go negative.
        if (!DetailsShapeOk(sealedDetails))
        {
            throw new Srf1Exception("The details aren't valid.");
        }
        var detailsKey = DetailsKey(linkKey, publicId, organisationId);
        try
        {
            using var gcm = new AesGcm(detailsKey, TagSize);
            // Plaintext length is the total minus the 12-byte nonce prefix and the 16-byte tag
            // suffix, so 128 sealed bytes give 100.
            var details = new byte[sealedDetails.Length - NonceSize - TagSize];
            try
            {
                gcm.Decrypt(sealedDetails.AsSpan(0, NonceSize), sealedDetails.AsSpan(NonceSize, details.Length),
                            sealedDetails.AsSpan(NonceSize + details.Length), details, DetailsAad(publicId, organisationId));
            }
            catch (AuthenticationTagMismatchException)
            {
                // A wrong link key, link id or organisation, or altered bytes, all fail the tag in
                // the same way.
                throw new Srf1Exception("The details aren't for this link.");
            }
            return details;
        }
        finally
        {
            // The derived details key is zeroed on every path, including the thrown ones.
            CryptographicOperations.ZeroMemory(detailsKey);
        }
    }

    /// <summary>Whether sealed details are at least a tag's worth and at most <see cref="MaxDetails"/> with one.</summary>
    public static bool DetailsShapeOk(byte[] sealedDetails) =>
        sealedDetails.Length >= NonceSize + TagSize && sealedDetails.Length <= MaxDetails + NonceSize + TagSize;
}

/// <summary>A mailbox key's private key, locked under a passphrase, with its public key.</summary>
public sealed record LockedMailboxKey(byte[] PublicKey, byte[] Salt, int Iterations, byte[] Nonce, byte[] Locked);

/// <summary>A link's key, sealed to a mailbox key under an ephemeral key.</summary>
public sealed record LinkDelivery(byte[] EphemeralPublicKey, byte[] Nonce, byte[] Sealed);

/// <summary>A key's record doesn't have the shape it must.</summary>
public sealed class PracticeKeyException(string message) : Exception(message);
