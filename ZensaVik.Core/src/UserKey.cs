/*
 * Seals stored text with AES-256-GCM under a per-user key, and chooses per value between that and
 * a fallback ISecretStore. UserKeySecrets routes by the "k1:" prefix: sealed values open only
 * after Unlock has installed the key, while values without the prefix always go to the fallback.
 * Writes made before Unlock go to the fallback, so one store can hold both kinds at once. Empty
 * strings are never sealed or opened and map to empty both ways.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace ZensaVik.Core;

/// <summary>
/// Seals text under a 32-byte per-user key with AES-256-GCM. The purpose is used as associated data, so a value
/// moved to a different purpose fails to open. Stored as "k1:" + base64(nonce | ciphertext | tag).
/// </summary>
public static class UserKeyCipher
{
    /// <summary>"k1:" marks a value sealed with a per-user key. It tells these values apart from DPAPI's own
    /// values.</summary>
    public const string Prefix = "k1:";

    private const int NonceSize = 12;
    private const int TagSize = 16;

    /// <summary>Seal <paramref name="plain"/> under the 32-byte <paramref name="key"/>, bound to
    /// <paramref name="purpose"/> as associated data.</summary>
    public static string Seal(byte[] key, string plain, string purpose)
    {
        var data = Encoding.UTF8.GetBytes(plain);
        // A fresh random nonce for each seal means sealing the same text twice gives different
        // strings.
        var nonce = RandomNumberGenerator.GetBytes(NonceSize);
        // The layout is nonce, then ciphertext, then tag, and GCM's ciphertext is the same length
        // as the text. So "abc" gives a 12 + 3 + 16 = 31-byte blob, which becomes a 47-character
        // string after base64 and the prefix.
        var blob = new byte[NonceSize + data.Length + TagSize];
        nonce.CopyTo(blob, 0);
        using (var aes = new AesGcm(key, TagSize))
            aes.Encrypt(nonce, data, blob.AsSpan(NonceSize, data.Length), blob.AsSpan(NonceSize + data.Length),
                Encoding.UTF8.GetBytes(purpose));
        return Prefix + Convert.ToBase64String(blob);
    }

    /// <summary>Open a "k1:" blob under <paramref name="key"/>. Returns null for a non-"k1:" input, a malformed or
    /// short blob, or a failed authentication (wrong key or tampering).</summary>
    public static string? Open(byte[] key, string stored, string purpose)
    {
        if (!stored.StartsWith(Prefix, System.StringComparison.Ordinal)) return null;
        try
        {
            var blob = Convert.FromBase64String(stored[Prefix.Length..]);
            // A blob under 28 bytes can't hold a nonce and a tag; a blob of exactly 28 bytes opens
            // to an empty string.
            if (blob.Length < NonceSize + TagSize) return null;
            var plain = new byte[blob.Length - NonceSize - TagSize];
            using var aes = new AesGcm(key, TagSize);
            // The purpose must match the one used when sealing, or the tag check fails and the
            // catch turns that failure into null.
            aes.Decrypt(blob.AsSpan(0, NonceSize), blob.AsSpan(NonceSize, plain.Length), blob.AsSpan(blob.Length - TagSize),
                plain, Encoding.UTF8.GetBytes(purpose));
            return Encoding.UTF8.GetString(plain);
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException) { return null; }
    }
}

/// <summary>
/// The <see cref="ISecretStore"/> decorator that adds per-user sealing. Once <see cref="Unlock"/> has installed the
/// key, values are written and read as "k1:" blobs under it. Before that, new values go to the fallback store.
/// Values without the "k1:" prefix are always handed to the fallback store.
/// </summary>
public sealed class UserKeySecrets : ISecretStore
{
    private ISecretStore dpapi;               // "dp:" pass-through

    private const string Purpose = "ZensaVik-user-data-v1";

    public UserKeySecrets(ISecretStore dpapi) => this.dpapi = dpapi;

    /// <summary>The per-user key for this run, or null. It is held in memory only.</summary>
    private byte[]? key;
    public bool Unlocked => key is not null;

    /// <summary>Install the 32-byte per-user key for this run.</summary>
    public void Unlock(byte[] userKey)
    {
        // Anything but 32 bytes is refused here, before Seal or Open could use it.
        if (userKey.Length != 32) throw new ArgumentException("A user key is 32 bytes.", nameof(userKey));
        key = (byte[])userKey.Clone();      // our own copy; the caller still wipes its original
    }

    // Sealed under the per-user key when there is one, else handed to the fallback store.
    public string ProtectForUser(string plain)
        => string.IsNullOrEmpty(plain) ? "" : key is { } k ? UserKeyCipher.Seal(k, plain, Purpose) : dpapi.ProtectForUser(plain);

    /// <summary>A "k1:" value opens under the per-user key, and anything else goes to the fallback store. A "k1:"
    /// value reads as empty if it is read before the key arrives or does not open under the key.</summary>
    public string UnprotectForUser(string stored)
    {
        if (string.IsNullOrEmpty(stored)) return "";
        // Because routing goes by prefix, values written before Unlock keep being read through the
        // fallback even after the key arrives.
        if (!stored.StartsWith(UserKeyCipher.Prefix, StringComparison.Ordinal)) return dpapi.UnprotectForUser(stored);
        if (key is null)
        {
            // Not a failure: the key hasn't arrived yet this run, and the value opens once it does.
            Diag.Info("A value saved with this person's ZensaVik data key was read before the key arrived; it opens once the key does.");
            return "";
        }
        var read = UserKeyCipher.Open(key, stored, Purpose);
        if (read is null) Diag.Warn("A value saved with a ZensaVik data key didn't open with this person's key (locked by the practice, or another person's).");
        // Empty is returned instead of an error, so a caller can't tell a missing key or a failed
        // open from a stored empty value.
        return read ?? "";
    }
}
