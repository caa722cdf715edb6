/*
 * Seals a submitter's package with AES-256-GCM. Key turns a 32-byte package key into the AES key
 * with HKDF-SHA256, salted with a fixed label plus the request's public id. ContentJson produces
 * the bytes that Encrypt seals, and Decrypt opens them and parses them back. The public id also
 * serves as authenticated data, so a package opens only under the request it was sealed for, and
 * the size cap applies in both directions.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZensaVik.Crypto;

/// <summary>One file's name, media type, and base64 bytes.</summary>
public sealed record PackageFile(
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("type")] string Type,
    [property: JsonPropertyName("data")] string Data);

/// <summary>The decrypted package. Data is optional raw JSON, left out when writing if absent.</summary>
public sealed record PackageContent(
    [property: JsonPropertyName("v")] int Version,
    [property: JsonPropertyName("files")] IReadOnlyList<PackageFile> Files,
    [property: JsonPropertyName("data"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] JsonElement? Data = null);

/// <summary>The AES-256-GCM key a request's package is sealed with, and the envelope around it.</summary>
public static class RequestPackage
{
  private const string Salt = "ZensaVik-package-v1:";
  public const int KeySize = 32;
  public const int NonceSize = 12;
  public const int TagSize = 16;
  /// <summary>The largest sealed package accepted, 2 MiB.</summary>
  public const int MaxEncrypted = 2_097_152;

  /// <summary>The key, derived from the package key and the request's public id.</summary>
  public static byte[] Key(byte[] packageKey, string publicId)
  {
    if (packageKey.Length != KeySize) throw new ArgumentException("The package key must be 32 bytes.");
    // The salt ties the key to this request's id, and the info is the constant "package", so one
    // package key gives different keys per request.
    return HKDF.DeriveKey(HashAlgorithmName.SHA256, packageKey, KeySize, Encoding.UTF8.GetBytes(Salt + Ids.Check(publicId)), "package"u8.ToArray());
  }

  /// <summary>The package as JSON, compact and with relaxed escaping.</summary>
  public static byte[] ContentJson(PackageContent content) => JsonSerializer.SerializeToUtf8Bytes(content, Json);

  /// <summary>Sealed content, the nonce (12 bytes), the AES-256-GCM ciphertext, then the 16-byte tag.</summary>
  public static byte[] Encrypt(byte[] packageKey, string publicId, byte[] json, byte[]? nonce = null)
  {
    // The nonce is random unless one is passed for reproducible output; either way it must then be
    // 12 bytes.
    nonce ??= RandomNumberGenerator.GetBytes(NonceSize);
    if (nonce.Length != NonceSize) throw new ArgumentException("The nonce must be 12 bytes.", nameof(nonce));
    // The cap counts the sealed size, so JSON may be at most 2,097,152 − 28 = 2,097,124 bytes.
    if (json.Length + NonceSize + TagSize > MaxEncrypted) throw new ArgumentException("The package is too big to send with the request.", nameof(json));
    using var gcm = new AesGcm(Key(packageKey, publicId), TagSize);
    var encrypted = new byte[NonceSize + json.Length + TagSize];
    nonce.CopyTo(encrypted, 0);
    // The checked public id is authenticated but not stored, so Decrypt must be given the same id.
    gcm.Encrypt(nonce, json, encrypted.AsSpan(NonceSize, json.Length), encrypted.AsSpan(NonceSize + json.Length), Encoding.UTF8.GetBytes(Ids.Check(publicId)));
    return encrypted;
  }

  /// <summary>Opens sealed content. A bad length, a de-sealing miss, or a null package throws Srf1Exception.</summary>
  public static PackageContent Decrypt(byte[] packageKey, string publicId, byte[] encPackage)
  {
    // Decrypt uses the same bounds as Encrypt, so everything Encrypt can produce passes this
    // check.
    if (encPackage.Length < NonceSize + TagSize || encPackage.Length > MaxEncrypted) throw new Srf1Exception("The package isn't valid.");
    using var gcm = new AesGcm(Key(packageKey, publicId), TagSize);
    var json = new byte[encPackage.Length - NonceSize - TagSize];
    try
    {
      gcm.Decrypt(encPackage.AsSpan(0, NonceSize), encPackage.AsSpan(NonceSize, json.Length), encPackage.AsSpan(NonceSize + json.Length), json, Encoding.UTF8.GetBytes(Ids.Check(publicId)));
    }
    catch (AuthenticationTagMismatchException)
    {
      throw new Srf1Exception("The package has been altered or isn't for this key.");
    }
    // A package whose JSON is the literal null deserializes to null and is rejected here.
    return JsonSerializer.Deserialize<PackageContent>(json, Json) ?? throw new Srf1Exception("The package isn't valid.");
  }

  private static readonly JsonSerializerOptions Json = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
}
