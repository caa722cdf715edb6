/*
 * Stand-ins for what net48 lacks and Mono cannot do: AES-GCM (16-byte tags, throwing
 * AuthenticationTagMismatchException on a bad tag), HKDF-SHA256 (RFC 5869), and the static
 * HMACSHA256.HashData and Rfc2898DeriveBytes.Pbkdf2 of newer .NET. AES-GCM and PBKDF2 run on
 * BouncyCastle.
 */
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;

namespace System.Security.Cryptography;

/// <summary>
/// In .NET the tag size must also lie in 12 to 16 bytes, as here, but this stub throws that check's
/// ArgumentOutOfRangeException before it ever builds a BouncyCastle cipher, so a bad tag size fails
/// at construction rather than on first use.
/// </summary>
public class AuthenticationTagMismatchException : CryptographicException
{
    public AuthenticationTagMismatchException() : base("The computed authentication tag did not match the input authentication tag.") { }
}

/// <summary>AES-GCM with a 16-byte tag.</summary>
public sealed class AesGcm : IDisposable
{
    private readonly byte[] key;
    private readonly int tagSize;

    public AesGcm(ReadOnlySpan<byte> key, int tagSizeInBytes)
    {
        if (key.Length is not (16 or 24 or 32)) throw new CryptographicException("The key must be 16, 24 or 32 bytes.");
        if (tagSizeInBytes is < 12 or > 16) throw new ArgumentOutOfRangeException(nameof(tagSizeInBytes));
        this.key = key.ToArray();
        tagSize = tagSizeInBytes;
    }

    public AesGcm(byte[] key, int tagSizeInBytes) : this(key.AsSpan(), tagSizeInBytes) { }

    private GcmBlockCipher Cipher(bool encrypt, ReadOnlySpan<byte> nonce, ReadOnlySpan<byte> associatedData)
    {
        if (nonce.Length != 12) throw new ArgumentException("The nonce must be 12 bytes.", nameof(nonce));
        var c = new GcmBlockCipher(new AesEngine());
        c.Init(encrypt, new AeadParameters(new KeyParameter(key), tagSize * 8, nonce.ToArray(), associatedData.ToArray()));
        return c;
    }

    public void Encrypt(ReadOnlySpan<byte> nonce, ReadOnlySpan<byte> plaintext, Span<byte> ciphertext, Span<byte> tag,
        ReadOnlySpan<byte> associatedData = default)
    {
        if (ciphertext.Length != plaintext.Length) throw new ArgumentException("The ciphertext must be as long as the plaintext.", nameof(ciphertext));
        if (tag.Length != tagSize) throw new ArgumentException("The tag is the wrong size.", nameof(tag));
        var c = Cipher(true, nonce, associatedData);
        var input = plaintext.ToArray();
        var output = new byte[input.Length + tagSize];
        int n = c.ProcessBytes(input, 0, input.Length, output, 0);
        c.DoFinal(output, n);
        output.AsSpan(0, input.Length).CopyTo(ciphertext);
        output.AsSpan(input.Length).CopyTo(tag);
    }

    public void Decrypt(ReadOnlySpan<byte> nonce, ReadOnlySpan<byte> ciphertext, ReadOnlySpan<byte> tag, Span<byte> plaintext,
        ReadOnlySpan<byte> associatedData = default)
    {
        if (plaintext.Length != ciphertext.Length) throw new ArgumentException("The plaintext must be as long as the ciphertext.", nameof(plaintext));
        if (tag.Length != tagSize) throw new ArgumentException("The tag is the wrong size.", nameof(tag));
        var c = Cipher(false, nonce, associatedData);
        var input = new byte[ciphertext.Length + tag.Length];
        ciphertext.CopyTo(input);
        tag.CopyTo(input.AsSpan(ciphertext.Length));
        var output = new byte[ciphertext.Length];
        try
        {
            int n = c.ProcessBytes(input, 0, input.Length, output, 0);
            c.DoFinal(output, n);
        }
        catch (InvalidCipherTextException)
        {
            plaintext.Clear();
            throw new AuthenticationTagMismatchException();
        }
        output.CopyTo(plaintext);
    }

    public void Dispose() => Array.Clear(key, 0, key.Length);
}

/// <summary>HKDF (RFC 5869) with SHA-256.</summary>
public static class HKDF
{
    private const int HashLength = 32;

    private static void Check(HashAlgorithmName hash)
    {
        // .NET's HKDF also accepts SHA-1, SHA-384 and SHA-512; this stub throws
        // CryptographicException for every hash but SHA-256.
        if (hash != HashAlgorithmName.SHA256) throw new CryptographicException("Only SHA-256 is supported here.");
    }

    public static byte[] Extract(HashAlgorithmName hashAlgorithmName, byte[] ikm, byte[]? salt = null)
    {
        Check(hashAlgorithmName);
        using var h = new HMACSHA256(salt is { Length: > 0 } ? salt : new byte[HashLength]);
        return h.ComputeHash(ikm);
    }

    public static byte[] Expand(HashAlgorithmName hashAlgorithmName, byte[] prk, int outputLength, byte[]? info = null)
    {
        Check(hashAlgorithmName);
        // .NET's Expand also throws when prk is shorter than the hash length (32 bytes here); this
        // stub accepts a prk of any length.
        if (outputLength <= 0 || outputLength > 255 * HashLength) throw new ArgumentOutOfRangeException(nameof(outputLength));
        info ??= [];
        var output = new byte[outputLength];
        using var h = new HMACSHA256(prk);
        byte[] previous = [];
        for (int i = 1, done = 0; done < outputLength; i++)
        {
            previous = h.ComputeHash([.. previous, .. info, (byte)i]);
            int n = Math.Min(HashLength, outputLength - done);
            Buffer.BlockCopy(previous, 0, output, done, n);
            done += n;
        }
        return output;
    }

    public static byte[] DeriveKey(HashAlgorithmName hashAlgorithmName, byte[] ikm, int outputLength, byte[]? salt = null, byte[]? info = null) =>
        Expand(hashAlgorithmName, Extract(hashAlgorithmName, ikm, salt), outputLength, info);
}

/// <summary>The static hashing members that newer .NET adds to these classes.</summary>
public static class NewerCryptoStatics
{
    extension(HMACSHA256)
    {
        public static byte[] HashData(byte[] key, byte[] source)
        {
            using var h = new HMACSHA256(key);
            return h.ComputeHash(source);
        }
    }

    extension(Rfc2898DeriveBytes)
    {
        public static byte[] Pbkdf2(byte[] password, byte[] salt, int iterations, HashAlgorithmName hashAlgorithm, int outputLength)
        {
            // .NET's Pbkdf2 also accepts SHA-1, SHA-384 and SHA-512; this stub throws for every
            // hash but SHA-256.
            if (hashAlgorithm != HashAlgorithmName.SHA256) throw new CryptographicException("Only SHA-256 is supported here.");
            var gen = new Pkcs5S2ParametersGenerator(new Sha256Digest());
            gen.Init(password, salt, iterations);
            return ((KeyParameter)gen.GenerateDerivedMacParameters(outputLength * 8)).GetKey();
        }
    }
}
