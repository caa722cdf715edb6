/*
 * Keeps the practice's P-256 signing key encrypted under a six-word passphrase and signs or checks
 * the messages that key stands behind. A typed passphrase is split into lowercase words and
 * matched against an embedded word list. It is then stretched with PBKDF2 into an AES-GCM key,
 * which locks the PKCS#8 private key together with the organisation and version. Once unlocked,
 * the key signs vouches for staff key pairs and endorses its successor. Verifiers need only public
 * keys and require fixed 64-byte signatures. A short comparison code is drawn from the public
 * key's hash.
 */
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace ZensaVik.Crypto;

/// <summary>The practice's one key.</summary>
public sealed record LockedPracticeKey(byte[] PublicKey, byte[] Salt, int Iterations, byte[] Nonce, byte[] Locked);

/// <summary>
/// The practice's one key pair, the signature that stands for the whole practice, and the passphrase
/// that protects it.
/// </summary>
/// <remarks>
/// The key is ECDSA P-256. Its private half is stored only locked under the passphrase.
/// </remarks>
public static class PracticeKeys
{
    /// <summary>How long a practice's vouch, on a staff key, is enough for.</summary>
    public static readonly TimeSpan VouchLifetime = TimeSpan.FromDays(365);

    /// <summary>The PBKDF2 iteration count now.</summary>
    public const int Iterations = 600_000;

    /// <summary>The least a stored entry is allowed, so that lowering it is noticed.</summary>
    public const int MinIterations = 600_000;

    /// <summary>
    /// Lengths that Lock writes and Unlock insists on: the salt and nonce are 16 and 12 bytes, the
    /// GCM tag is 16 bytes, and the derived AES key is 32 bytes.
    /// </summary>
    private const int SaltSize = 16;
    private const int NonceSize = 12;
    private const int TagSize = 16;
    private const int KeySize = 32;

    /// <summary>The code alphabet: digits and letters, without I, L, O and U.</summary>
    public const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

    /// <summary>How many words a passphrase is.</summary>
    public const int PassphraseWords = 6;

    /// <summary>
    /// The word list is read once, on first use, and then shared. The array keeps the file's order
    /// for picking words. The ordinal set answers whether a word belongs to the list.
    /// </summary>
    private static readonly Lazy<(string[] Words, HashSet<string> Set)> Words = new(() =>
    {
        // The resource is looked up by its full manifest name, so renaming the namespace or the
        // file breaks this lookup.
        using var stream = typeof(PracticeKeys).Assembly.GetManifestResourceStream("ZensaVik.Crypto.PassphraseWords.txt")
                           ?? throw new InvalidOperationException("The passphrase word list is missing.");
        using var reader = new StreamReader(stream, Encoding.UTF8);
        // Trim strips a trailing '\r' from CRLF lines and the length check drops blank
        // lines, so each entry is exactly one word.
        var words = reader.ReadToEnd().Split('\n').Select(w => w.Trim()).Where(w => w.Length > 0).ToArray();
        return (words, new HashSet<string>(words, StringComparer.Ordinal));
    });

    /// <summary>The passphrase word list, in its order.</summary>
    internal static IReadOnlyList<string> WordList => Words.Value.Words;

    /// <summary>A new passphrase of words picked at random from the list.</summary>
    public static string NewPassphrase()
    {
        // Each of the six words is drawn uniformly and independently from the array, so the same
        // word can appear more than once.
        var words = Words.Value.Words;
        return string.Join(" ", Enumerable.Range(0, PassphraseWords)
            .Select(_ => words[RandomNumberGenerator.GetInt32(words.Length)]));
    }

    /// <summary>The passphrase a person typed, as the words it is made of, in order.</summary>
    private static string[] Split(string typed) => Regex.Split((typed ?? "").ToLowerInvariant(), "[^a-z]+")
        .Where(w => w.Length > 0).ToArray();

    /// <summary>The typed passphrase in the one form both ends encrypt under, or null if it isn't one.</summary>
    public static string? Normalise(string typed)
    {
        // Because of Split, "  Foo-BAR,baz " gives foo, bar, baz. Anything outside a to z, digits
        // included, only separates words. The result is joined with single spaces, so every way of
        // typing the same words gives one string.
        var words = Split(typed);
        return words.Length == PassphraseWords && words.All(Words.Value.Set.Contains)
            ? string.Join(" ", words) : null;
    }

    /// <summary>Why a typed passphrase isn't one, in words fit to be shown, or null if it is one.</summary>
    public static string? Problem(string typed)
    {
        // An unknown word is reported before a wrong count. An empty input has no unknown word, so
        // it gets "The passphrase is 6 words. That's 0."
        var words = Split(typed);
        var odd = words.FirstOrDefault(w => !Words.Value.Set.Contains(w));
        return odd is not null ? $"\"{odd}\" isn't one of the passphrase words. Check the spelling."
             : words.Length != PassphraseWords ? $"The passphrase is {PassphraseWords} words. That's {words.Length}."
             : null;
    }

    /// <summary>
    /// The organisation and key version are bound in as associated data. A locked key copied under
    /// another organisation or version then fails the tag check even with the right passphrase.
    /// </summary>
    private static byte[] Aad(Guid organisationId, int version) =>
        Encoding.UTF8.GetBytes($"ZensaVik-practice-key-v1|{organisationId:D}|{version}");

    /// <summary>
    /// Key stretching runs on the normalised form, so differences in case or spacing in what was
    /// typed never change the derived key. Input that isn't a passphrase is refused before any
    /// PBKDF2 work is done.
    /// </summary>
    private static byte[] LockKey(string passphrase, byte[] salt, int iterations)
    {
        var normal = Normalise(passphrase) ?? throw new PracticeKeyException("That isn't a practice passphrase.");
        return Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(normal), salt, iterations, HashAlgorithmName.SHA256, KeySize);
    }

    /// <summary>A new practice key, locked under <paramref name="passphrase"/>.</summary>
    public static (ECDsa Key, LockedPracticeKey Locked) Create(string passphrase, Guid organisationId, int version)
    {
        // If locking throws, the new key is disposed here. The caller receives the ECDsa only on
        // success and must dispose it.
        var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        try { return (key, Lock(key, passphrase, organisationId, version)); }
        catch { key.Dispose(); throw; }
    }

    /// <summary>Locks a practice key under <paramref name="passphrase"/>.</summary>
    public static LockedPracticeKey Lock(ECDsa key, string passphrase, Guid organisationId, int version,
        byte[]? salt = null, byte[]? nonce = null, int iterations = Iterations)
    {
        // Salt and nonce are random unless the caller supplies them, in which case they are used
        // unchanged.
        salt ??= RandomNumberGenerator.GetBytes(SaltSize);
        nonce ??= RandomNumberGenerator.GetBytes(NonceSize);
        // The PKCS#8 export is the plaintext private key, so the finally block zeroes it whether
        // or not encryption succeeds.
        var secret = key.ExportPkcs8PrivateKey();
        try
        {
            using var aes = new AesGcm(LockKey(passphrase, salt, iterations), TagSize);
            // The stored layout is ciphertext followed by the 16-byte tag. Ciphertext is the same
            // length as plaintext, so a PKCS#8 blob of n bytes is stored as n + 16 bytes.
            var locked = new byte[secret.Length + TagSize];
            aes.Encrypt(nonce, secret, locked.AsSpan(0, secret.Length), locked.AsSpan(secret.Length),
                Aad(organisationId, version));
            // The public key is stored in the clear next to the locked half so Unlock can check
            // that the key it opens is this one.
            return new LockedPracticeKey(key.ExportSubjectPublicKeyInfo(), salt, iterations, nonce, locked);
        }
        finally { CryptographicOperations.ZeroMemory(secret); }
    }

    /// <summary>Opens the practice key with the passphrase, and insists it is the one whose public key is stored.</summary>
    public static ECDsa Unlock(LockedPracticeKey locked, string passphrase, Guid organisationId, int version)
    {
        // The stored entry's shape is checked before any slicing or key derivation. An iteration
        // count below the minimum is refused here rather than derived with, and the locked blob
        // must be at least 48 bytes.
        if (locked.Iterations < MinIterations || locked.Salt.Length != SaltSize
            || locked.Nonce.Length != NonceSize || locked.Locked.Length < KeySize + TagSize)
            throw new PracticeKeyException("The practice key isn't valid.");

        // The plaintext length is the blob length minus the tag, mirroring the layout Lock writes.
        var secret = new byte[locked.Locked.Length - TagSize];
        try
        {
            using (var aes = new AesGcm(LockKey(passphrase, locked.Salt, locked.Iterations), TagSize))
                try
                {
                    // A wrong passphrase, a different organisation or version, or altered bytes
                    // all fail the tag here, and all give the same passphrase message.
                    aes.Decrypt(locked.Nonce,
                        locked.Locked.AsSpan(0, secret.Length), locked.Locked.AsSpan(secret.Length),
                        secret, Aad(organisationId, version));
                }
                catch (AuthenticationTagMismatchException) { throw new PracticeKeyException("That passphrase isn't right."); }

            var key = ECDsa.Create();
            key.ImportPkcs8PrivateKey(secret, out _);
            // The opened key's public half must match the stored one byte for byte and be a
            // 256-bit key. Otherwise the key is disposed and not returned.
            if (!key.ExportSubjectPublicKeyInfo().AsSpan().SequenceEqual(locked.PublicKey) || key.KeySize != 256)
            { key.Dispose(); throw new PracticeKeyException("The practice key isn't valid."); }
            // On success the caller owns the returned key and must dispose it. The finally block
            // still zeroes the decrypted PKCS#8 bytes.
            return key;
        }
        finally { CryptographicOperations.ZeroMemory(secret); }
    }

    /// <summary>
    /// A hash of the pair of keys a staff key is made of, which is what the practice's vouch covers:
    /// the encryption key, then the signing key.
    /// </summary>
    public static string KeysHash(byte[] encPublicKey, byte[] sigPublicKey) =>
        Base64Url.EncodeToString(SHA256.HashData([.. encPublicKey, .. sigPublicKey]));

    /// <summary>What a practice key signs over a staff key: which practice, which staff key, and its two keys.</summary>
    public static string VouchMessage(Guid organisationId, int version, Guid staffKeyId, string keysHash, long ts) =>
        $"ZensaVik-practice-vouch-v1\n{organisationId:D}\n{version}\n{staffKeyId:D}\n{keysHash}\n{ts}";

    /// <summary>The practice's vouch that a staff key was one of its own people's.</summary>
    public static byte[] Vouch(ECDsa practiceKey, Guid organisationId, int version, Guid staffKeyId,
        byte[] encPublicKey, byte[] sigPublicKey, long ts) =>
        practiceKey.SignData(Encoding.UTF8.GetBytes(VouchMessage(organisationId, version, staffKeyId,
            KeysHash(encPublicKey, sigPublicKey), ts)), HashAlgorithmName.SHA256,
            DSASignatureFormat.IeeeP1363FixedFieldConcatenation);

    /// <summary>
    /// Whether a practice's vouch is genuine, under its public key.
    /// An unreadable key or anything that doesn't verify is a no, never a throw.
    /// </summary>
    public static bool VerifyVouch(byte[] practicePublicKey, Guid organisationId, int version, Guid staffKeyId,
        byte[] encPublicKey, byte[] sigPublicKey, long ts, byte[] vouch)
    {
        // An IEEE P1363 signature for P-256 is r and s at 32 bytes each, so any other length is
        // refused before the key is parsed.
        if (vouch.Length != 64) return false;
        try
        {
            using var key = ECDsa.Create();
            key.ImportSubjectPublicKeyInfo(practicePublicKey, out var read);
            // The whole input must be one SubjectPublicKeyInfo, so trailing bytes fail the check,
            // and only 256-bit keys are accepted.
            if (read != practicePublicKey.Length || key.KeySize != 256) return false;
            return key.VerifyData(Encoding.UTF8.GetBytes(VouchMessage(organisationId, version, staffKeyId,
                    KeysHash(encPublicKey, sigPublicKey), ts)),
                vouch, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        }
        catch (CryptographicException) { return false; }
    }

    /// <summary>Whether a vouch's date is one a client should still rely on, given when it is held.</summary>
    /// <remarks>
    /// Five minutes of clock disagreement is allowed for, since neither side's clock can be trusted to
    /// be the other's, and it is far less than the time a vouch is good for.
    /// </remarks>
    public static bool VouchCurrent(long ts, DateTimeOffset now) =>
        ts <= now.AddMinutes(5).ToUnixTimeSeconds()
        && now - DateTimeOffset.FromUnixTimeSeconds(ts) < VouchLifetime;

    /// <summary>What the old key signs over an endorsement of the new one.</summary>
    public static string RotateMessage(Guid organisationId, int oldVersion, int newVersion, byte[] newPublicKey) =>
        $"ZensaVik-practice-rotate-v1\n{organisationId:D}\n{oldVersion}\n{newVersion}\n{Fingerprint(newPublicKey)}";

    /// <summary>The old key's endorsement of a new one.</summary>
    public static byte[] Endorse(ECDsa oldKey, Guid organisationId, int oldVersion, int newVersion, byte[] newPublicKey) =>
        oldKey.SignData(Encoding.UTF8.GetBytes(RotateMessage(organisationId, oldVersion, newVersion, newPublicKey)),
            HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);

    /// <summary>Whether an endorsement is the previous key's word for a rotation.</summary>
    public static bool VerifyEndorsement(byte[] oldPublicKey, Guid organisationId, int oldVersion, int newVersion,
        byte[] newPublicKey, byte[] endorsement) =>
        Verify(oldPublicKey, RotateMessage(organisationId, oldVersion, newVersion, newPublicKey), endorsement);

    /// <summary>What a staff key signs over its request: which request, which package's hash, which key, and when.</summary>
    /// <remarks>
    /// <paramref name="logSeq"/> and <paramref name="logHash"/> name the place in the log this request came
    /// after. Only when both are given is the message the v2 form; otherwise it is the v1 form.
    /// </remarks>
    public static string RequestMessage(string requestPublicId, byte[] encPackage, byte[] keyHash, long ts,
        long? logSeq = null, byte[]? logHash = null) =>
        logSeq is not { } seq || logHash is null
            ? $"ZensaVik-request-v1\n{Ids.Check(requestPublicId)}\n{Base64Url.EncodeToString(SHA256.HashData(encPackage))}\n{Base64Url.EncodeToString(keyHash)}\n{ts}"
            : $"ZensaVik-request-v2\n{Ids.Check(requestPublicId)}\n{Base64Url.EncodeToString(SHA256.HashData(encPackage))}\n{Base64Url.EncodeToString(keyHash)}\n{ts}\n{seq}\n{Base64Url.EncodeToString(logHash)}";

    /// <summary>The raw r‖s signature a staff key puts on a request, checked where the private half never is.</summary>
    public static bool VerifyRequest(byte[] staffSigPublicKey, string requestPublicId, byte[] encPackage,
        byte[] keyHash, long ts, byte[] signature, long? logSeq = null, byte[]? logHash = null) =>
        Verify(staffSigPublicKey, RequestMessage(requestPublicId, encPackage, keyHash, ts, logSeq, logHash),
            signature);

    /// <summary>
    /// Shared by the endorsement and request checks, with the same rules as the vouch check. The
    /// signature must be 64 bytes, and the key must parse fully and be 256 bits. Parse and verify
    /// failures come back as false.
    /// </summary>
    private static bool Verify(byte[] spki, string message, byte[] signature)
    {
        if (signature.Length != 64) return false;
        try
        {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(spki, out var read);
            // The conditions are evaluated in order, so VerifyData never runs on a key that was
            // only partly read or is the wrong size.
            return read == spki.Length && ecdsa.KeySize == 256 && ecdsa.VerifyData(Encoding.UTF8.GetBytes(message), signature,
                HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        }
        catch (CryptographicException) { return false; }
    }

    /// <summary>The unpadded base64url SHA-256 of the practice's DER public key.</summary>
    public static string Fingerprint(byte[] practicePublicKey) =>
        Base64Url.EncodeToString(SHA256.HashData(practicePublicKey));

    /// <summary>Ten characters of the practice key's hash, in two groups of five, for people to compare.</summary>
    public static string PracticeCode(byte[] practicePublicKey)
    {
        // Only the first 8 of the 32 hash bytes are used. They are packed big-endian into one
        // 64-bit value.
        var hash = SHA256.HashData(practicePublicKey);
        ulong value = 0;
        for (var i = 0; i < 8; i++) value = (value << 8) | hash[i];

        var chars = new char[10];
        // Ten 5-bit groups are taken from the top of the value down. For example, i = 0 takes bits
        // 63 to 59 and i = 9 takes bits 18 to 14, so 50 bits are used. Each group indexes the
        // 32-character alphabet, where 0 gives '0' and 31 gives 'Z'.
        for (var i = 0; i < 10; i++)
            chars[i] = Alphabet[(int)((value >> (59 - i * 5)) & 0x1F)];
        // The ten characters are split into two groups of five, giving a form like ABCDE-FGHJK.
        return new string(chars, 0, 5) + "-" + new string(chars, 5, 5);
    }
}
