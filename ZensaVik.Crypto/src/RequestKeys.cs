/*
 * Derives separate keys from one 32-byte file key with HKDF-SHA256, using info strings that name
 * the purpose, the request's public id and the file's id. Content and details keys therefore never
 * coincide. File details are sealed with AES-256-GCM under the details key, with the nonce stored
 * in front and the file id as authenticated data. Each file key is also wrapped once per staff
 * key. An ephemeral P-256 key agrees a secret with the staff key, and WrapKey turns that secret
 * and both public keys into an AES key. Unwrap repeats the same steps from the staff side, so both
 * sides must pass identical ids.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZensaVik.Crypto;

/// <summary>What a file is called, what it is, and the SHA-256 of its bytes, sealed with the request's file key.</summary>
public sealed record FileMeta(
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("type")] string Type,
    [property: JsonPropertyName("size")] long Size,
    [property: JsonPropertyName("sha256")] string Sha256);

/// <summary>A file key wrapped for one staff key: the sender's ephemeral P-256 public key, a nonce, and the AES-256-GCM ciphertext and tag of the file key, 48 bytes.</summary>
public sealed record FileKeyWrap(byte[] EphemeralPublicKey, byte[] Nonce, byte[] WrappedKey);

/// <summary>The ECDH/HKDF/AES-256-GCM that derive a file's content key, seal its details, and wrap its file key for staff keys. See ../../docs/PROTOCOL.md.</summary>
public static class RequestKeys
{
  /// <summary>
  /// Every HKDF info string starts with this, followed by a purpose label, so keys derived here are
  /// kept apart by version and purpose.
  /// </summary>
  private const string Prefix = "ZensaVik-req-v1:";
  private const int KeySize = 32;
  private const int NonceSize = 12;
  private const int TagSize = 16;

  /// <summary>The key an SRF-1 file under this request and UUID is sealed with.</summary>
  public static byte[] ContentKey(byte[] fileKey, string requestPublicId, string fileId) =>
      HKDF.DeriveKey(HashAlgorithmName.SHA256, CheckKey(fileKey), KeySize, [], Info("content:", requestPublicId, Ids.CheckUuid(fileId)));

  /// <summary>The key a file's sealed details use.</summary>
  public static byte[] MetaKey(byte[] fileKey, string requestPublicId, string fileId) =>
      HKDF.DeriveKey(HashAlgorithmName.SHA256, CheckKey(fileKey), KeySize, [], Info("meta:", requestPublicId, Ids.CheckUuid(fileId)));

  /// <summary>Sealed file details: the nonce (12 bytes), the AES-256-GCM ciphertext, then the 16-byte tag.</summary>
  public static byte[] EncryptMeta(byte[] fileKey, string requestPublicId, string fileId, byte[] metaJson, byte[] nonce)
  {
    if (nonce.Length != NonceSize) throw new ArgumentException("The nonce must be 12 bytes.", nameof(nonce));
    using var gcm = new AesGcm(MetaKey(fileKey, requestPublicId, fileId), TagSize);
    // Layout example: a 100-byte JSON gives 12 + 100 + 16 = 128 bytes, with the ciphertext at
    // offsets 12 to 111 and the tag at 112 to 127.
    var encrypted = new byte[NonceSize + metaJson.Length + TagSize];
    nonce.CopyTo(encrypted, 0);
    // The file id's UTF-8 bytes are authenticated but not stored, so DecryptMeta must be given the
    // same id or the tag check fails.
    gcm.Encrypt(nonce, metaJson, encrypted.AsSpan(NonceSize, metaJson.Length), encrypted.AsSpan(NonceSize + metaJson.Length), Encoding.UTF8.GetBytes(fileId));
    return encrypted;
  }

  /// <summary>Opens sealed file details. A de-sealing miss and bad JSON both throw Srf1Exception.</summary>
  public static FileMeta DecryptMeta(byte[] fileKey, string requestPublicId, string fileId, byte[] encMeta)
  {
    // Fewer than 28 bytes can't hold a nonce and a tag. More than 4096 is refused before any key
    // is derived. Exactly 28 bytes opens to empty JSON and then fails parsing.
    if (encMeta.Length < NonceSize + TagSize || encMeta.Length > 4096) throw new Srf1Exception("The file's details aren't valid.");
    using var gcm = new AesGcm(MetaKey(fileKey, requestPublicId, fileId), TagSize);
    var ciphertext = new byte[encMeta.Length - NonceSize - TagSize];
    try
    {
      // The slices mirror EncryptMeta's layout: the nonce first, then the ciphertext, then the
      // trailing 16-byte tag.
      gcm.Decrypt(encMeta.AsSpan(0, NonceSize), encMeta.AsSpan(NonceSize, ciphertext.Length), encMeta.AsSpan(NonceSize + ciphertext.Length), ciphertext, Encoding.UTF8.GetBytes(fileId));
    }
    catch (AuthenticationTagMismatchException)
    {
      throw new Srf1Exception("The file's details have been altered or aren't for this key.");
    }
    try
    {
      // The pattern requires non-null name, type and sha256, since missing JSON properties come
      // back as null. A JSON null fails the pattern too. Size isn't checked, so a missing size
      // reads as 0.
      if (JsonSerializer.Deserialize<FileMeta>(ciphertext) is { Name: { }, Type: { }, Sha256: { } } meta) return meta;
    }
    catch (JsonException) { }
    // Reached both on a JsonException and when the pattern doesn't match, with the same message as
    // the length check.
    throw new Srf1Exception("The file's details aren't valid.");
  }

  /// <summary>Wrap a file key for one staff key. Omit <paramref name="ephemeral"/> and <paramref name="nonce"/> except in tests, where fixed values keep the vectors reproducible.</summary>
  public static FileKeyWrap Wrap(byte[] fileKey, string requestPublicId, string fileId, string keyId,
      byte[] encPublicKeySpki, ECDiffieHellman? ephemeral = null, byte[]? nonce = null)
  {
    CheckKey(fileKey);
    // A key is created only when none is passed, and using disposes only that one, so a
    // caller-supplied ephemeral key stays the caller's to dispose.
    using var owned = ephemeral == null ? ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256) : null;
    var e = ephemeral ?? owned!;
    // This SubjectPublicKeyInfo travels in the wrap and is hashed into WrapKey's salt, so the
    // receiver derives from the exact bytes sent.
    var ephemeralSpki = e.ExportSubjectPublicKeyInfo();
    var z = new EcdhKeyAgreement(e).RawSecret(encPublicKeySpki);
    var ct = WrapKey(z, ephemeralSpki, encPublicKeySpki, requestPublicId, fileId, keyId);
    // Each wrap gets a fresh random 12-byte nonce unless a fixed one is supplied.
    nonce ??= RandomNumberGenerator.GetBytes(NonceSize);
    using var gcm = new AesGcm(ct, TagSize);
    // 32 bytes of encrypted file key followed by the 16-byte tag, 48 bytes in all; Unwrap checks
    // for exactly this length.
    var wrapped = new byte[KeySize + TagSize];
    gcm.Encrypt(nonce, fileKey, wrapped.AsSpan(0, KeySize), wrapped.AsSpan(KeySize), Aad(fileId, keyId));
    return new FileKeyWrap(ephemeralSpki, nonce, wrapped);
  }

  /// <summary>Opens a wrap for the staff key <paramref name="me"/>, named by <paramref name="keyId"/> in the authenticated data. A forged sender key, a corrupt point, and a wrap for another staff key all throw Srf1Exception.</summary>
  public static byte[] Unwrap(IKeyAgreement me, string keyId, string requestPublicId, string fileId, FileKeyWrap wrap)
  {
    // Shape checks run before any key agreement, so malformed wraps are rejected cheaply and all
    // with the same error type.
    if (wrap.Nonce.Length != NonceSize || wrap.WrappedKey.Length != KeySize + TagSize || wrap.EphemeralPublicKey.Length > 200)
      throw new Srf1Exception("The file's key isn't valid.");
    byte[] z;
    // Any CryptographicException from the agreement becomes Srf1Exception, so callers handle one
    // error type.
    try { z = me.RawSecret(wrap.EphemeralPublicKey); }
    catch (CryptographicException) { throw new Srf1Exception("The file's key isn't valid."); }
    // The staff key's SPKI goes second, matching Wrap's order of ephemeral first and staff second;
    // swapping them would change the salt and the key.
    var ct = WrapKey(z, wrap.EphemeralPublicKey, me.PublicKeySpki, requestPublicId, fileId, keyId);
    using var gcm = new AesGcm(ct, TagSize);
    var fileKey = new byte[KeySize];
    // A different request id, file id or key id changes the derived key or the authenticated data,
    // and both end here as a tag mismatch.
    try { gcm.Decrypt(wrap.Nonce, wrap.WrappedKey.AsSpan(0, KeySize), wrap.WrappedKey.AsSpan(KeySize), fileKey, Aad(fileId, keyId)); }
    catch (AuthenticationTagMismatchException) { throw new Srf1Exception("The file's key isn't for this staff key."); }
    return fileKey;
  }

  /// <summary>The wrap key, from the shared secret and both keys; both keys are hashed into the salt, so the authenticated data needn't carry them.</summary>
  internal static byte[] WrapKey(byte[] z, byte[] ephemeralSpki, byte[] encPublicKeySpki, string requestPublicId, string fileId, string keyId)
  {
    // The agreement must yield 32 bytes, the P-256 shared secret size, before it is used as HKDF
    // input.
    if (z.Length != KeySize) throw new CryptographicException("The key exchange gave the wrong length.");
    // Salt is SHA-256 over the ephemeral SPKI immediately followed by the staff SPKI, giving 32
    // bytes.
    var salt = SHA256.HashData([.. ephemeralSpki, .. encPublicKeySpki]);
    // Example info: the prefix, then "wrap:", the checked request id, ":", the file id, ":" and
    // the key id.
    return HKDF.DeriveKey(HashAlgorithmName.SHA256, z, KeySize, salt,
        Info("wrap:", requestPublicId, Ids.CheckUuid(fileId) + ":" + Ids.CheckUuid(keyId)));
  }

  /// <summary>
  /// Joins prefix, label, the request id after Ids.Check, a colon, then the rest, and returns the
  /// UTF-8 bytes.
  /// </summary>
  private static byte[] Info(string label, string requestPublicId, string rest) =>
      Encoding.UTF8.GetBytes(Prefix + label + Ids.Check(requestPublicId) + ":" + rest);

  /// <summary>Binds a wrap to its slot, so one can't be withdrawn from another.</summary>
  private static byte[] Aad(string fileId, string keyId) => Encoding.UTF8.GetBytes(fileId + ":" + keyId);

  /// <summary>
  /// Returns the same array when it is 32 bytes long, so callers can check and use the key in one
  /// expression.
  /// </summary>
  private static byte[] CheckKey(byte[] fileKey) =>
      fileKey.Length == KeySize ? fileKey : throw new ArgumentException("The file key must be 32 bytes.", nameof(fileKey));
}
