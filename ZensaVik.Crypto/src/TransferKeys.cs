/*
 * Derives the keys of one transfer and seals its file list. Master mixes the two 32-byte key
 * halves into a master key bound to the transfer id. FileKey and ManifestKey expand that master
 * under distinct labels, and EncryptManifest and DecryptManifest seal and open the JSON of a
 * Manifest under the manifest key. The id also goes into the associated data, so a list copied to
 * another transfer fails to open. ManifestJson gives the bytes to seal, and DecryptManifest reads
 * them back with the same serializer options.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZensaVik.Crypto;

public sealed record ManifestFile(
    [property: JsonPropertyName("index")] int Index,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("type")] string Type,
    [property: JsonPropertyName("size")] long Size,
    [property: JsonPropertyName("sha256")] string Sha256);

public sealed record Manifest([property: JsonPropertyName("files")] IReadOnlyList<ManifestFile> Files);

// The key tree of one transfer: HKDF-SHA256 over the two key halves, salted with the transfer id,
// gives a master key; from the master, a key per file and a key for the file list. The file list is
// sealed with AES-GCM: a 12-byte nonce, the ciphertext, the 16-byte tag appended, the id as
// associated data.
public static class TransferKeys
{
    private const string Salt = "ZensaVik-transfer-v1:";
    private const int KeySize = 32;
    private const int NonceSize = 12;
    private const int TagSize = 16;
    /// <summary>
    /// The limit is 256 KiB of JSON; DecryptManifest's upper size bound is this plus the nonce and
    /// tag.
    /// </summary>
    private const int MaxManifest = 256 * 1024;

    private static readonly JsonSerializerOptions Json = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    public static byte[] Master(byte[] linkKey, byte[] serverKeyShare, string transferPublicId)
    {
        if (linkKey.Length != KeySize || serverKeyShare.Length != KeySize)
            throw new ArgumentException("Both key halves must be 32 bytes.");

        var material = HKDF.Extract(
            HashAlgorithmName.SHA256,
            [..linkKey, ..serverKeyShare],
            Encoding.UTF8.GetBytes(Salt + Ids.Check(transferPublicId)));
        return HKDF.Expand(HashAlgorithmName.SHA256, material, KeySize, Encoding.UTF8.GetBytes("master"));
    }

    public static byte[] FileKey(byte[] master, int index)
    {
        if (index < 0) throw new ArgumentOutOfRangeException(nameof(index));
        // The label is the decimal index, so file 3 uses "file:3"; negative indexes are refused
        // before they can reach a label.
        return HKDF.Expand(HashAlgorithmName.SHA256, master, KeySize, Encoding.UTF8.GetBytes("file:" + index));
    }

    public static byte[] ManifestKey(byte[] master) =>
        HKDF.Expand(HashAlgorithmName.SHA256, master, KeySize, Encoding.UTF8.GetBytes("manifest"));

    public static byte[] ManifestJson(Manifest manifest) =>
        JsonSerializer.SerializeToUtf8Bytes(manifest, Json);

    // Nonce (12) + ciphertext + tag (16).
    public static byte[] EncryptManifest(byte[] master, string transferPublicId, byte[] json,
        byte[]? nonce = null)
    {
        // Without a caller nonce a fresh random one is drawn; a given one is used exactly as
        // passed.
        nonce ??= RandomNumberGenerator.GetBytes(NonceSize);
        if (nonce.Length != NonceSize) throw new ArgumentException("The nonce must be 12 bytes.", nameof(nonce));
        if (json.Length > MaxManifest) throw new ArgumentException("Too many files for one link.", nameof(json));

        using var aes = new AesGcm(ManifestKey(master), TagSize);
        // For 1,000 octets of JSON the result is 12 + 1,000 + 16 = 1,028 octets.
        var encrypted = new byte[NonceSize + json.Length + TagSize];
        nonce.CopyTo(encrypted, 0);
        aes.Encrypt(nonce, json, encrypted.AsSpan(NonceSize, json.Length),
            encrypted.AsSpan(NonceSize + json.Length), Encoding.UTF8.GetBytes(Ids.Check(transferPublicId)));
        return encrypted;
    }

    public static Manifest DecryptManifest(byte[] master, string transferPublicId, byte[] encManifest)
    {
        // Fewer than 28 octets can't hold nonce and tag, and more than MaxManifest of JSON
        // couldn't have come from EncryptManifest.
        if (encManifest.Length < NonceSize + TagSize || encManifest.Length > NonceSize + MaxManifest + TagSize)
            throw new Srf1Exception("The link's file list isn't valid.");

        using var aes = new AesGcm(ManifestKey(master), TagSize);
        var json = new byte[encManifest.Length - NonceSize - TagSize];
        try
        {
            aes.Decrypt(encManifest.AsSpan(0, NonceSize), encManifest.AsSpan(NonceSize, json.Length),
                encManifest.AsSpan(NonceSize + json.Length), json, Encoding.UTF8.GetBytes(Ids.Check(transferPublicId)));
        }
        catch (AuthenticationTagMismatchException)
        {
            throw new Srf1Exception("The link's file list has been altered or isn't for this key.");
        }
        // A JSON literal null deserializes to null and is refused here; other malformed JSON
        // surfaces as the serializer's own exception.
        return JsonSerializer.Deserialize<Manifest>(json, Json)
            ?? throw new Srf1Exception("The link's file list isn't valid.");
    }
}
