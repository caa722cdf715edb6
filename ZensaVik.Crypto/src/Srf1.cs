/*
 * Writes and reads the SRF1 format. EncryptAsync writes the header from Header, then seals each
 * chunk with a nonce from Nonce and the header as associated data, checking the first sealed chunk
 * with SelfCheck before it goes out. DecryptAsync reads the header back through ReadHeader and
 * ParseHeader, opens the chunks in the same order with the same nonces, and rejects trailing data.
 * ChunkCount and CiphertextLength give the sizes that both directions and the upload checks rely
 * on, so a header's length alone fixes the exact file size. Both directions need a 32-byte key and
 * use the streams strictly in sequence.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;

namespace ZensaVik.Crypto;

// SRF1: the encrypted-file format. A sixteen-octet header (magic, version, chunk size, plaintext
// length) is followed by the plaintext in 1 MiB chunks, each sealed with AES-GCM under the header
// as associated data and followed by its tag.
public static class Srf1
{
    public const int HeaderSize = 16;
    public const int TagSize = 16;
    public const int NonceSize = 12;
    public const int KeySize = 32;
    public const int ChunkSizeLog2 = 20;
    /// <summary>
    /// 1 &lt;&lt; 20 is 1,048,576 octets per chunk; header octet 5 stores the exponent 20, not the
    /// size.
    /// </summary>
    public const int ChunkSize = 1 << ChunkSizeLog2;
    private const byte Version = 1;

    private static ReadOnlySpan<byte> Magic => "SRF1"u8;

    /// <summary>
    /// Rounds up, and an empty file still counts as one chunk, sealed as a lone tag: 2,500,000
    /// octets give (2,500,000 + 1,048,575) / 1,048,576 = 3 chunks.
    /// </summary>
    public static long ChunkCount(long plaintextLength) =>
        plaintextLength > 0 ? (plaintextLength + ChunkSize - 1) / ChunkSize : 1;

    /// <summary>
    /// One tag per chunk on top of header and plaintext: 2,500,000 octets give 16 + 2,500,000 + 3 ×
    /// 16 = 2,500,064, and an empty file gives 32.
    /// </summary>
    public static long CiphertextLength(long plaintextLength) =>
        HeaderSize + plaintextLength + TagSize * ChunkCount(plaintextLength);

    public static byte[] Header(long plaintextLength)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(plaintextLength);
        var header = new byte[HeaderSize];
        Magic.CopyTo(header);
        header[4] = Version;
        // Octets 6 and 7 stay zero, and ParseHeader rejects a header where they aren't.
        header[5] = ChunkSizeLog2;
        BinaryPrimitives.WriteUInt64BigEndian(header.AsSpan(8), (ulong)plaintextLength);
        return header;
    }

    public static Srf1Header ParseHeader(ReadOnlySpan<byte> header)
    {
        if (header.Length < HeaderSize)
            throw new Srf1Exception("The file is too short to be encrypted.");
        if (!header[..4].SequenceEqual(Magic) || header[4] != Version)
            throw new Srf1Exception("The file isn't in ZensaVik's encrypted format.");
        if (header[5] != ChunkSizeLog2 || header[6] != 0 || header[7] != 0)
            throw new Srf1Exception("The encrypted file's header isn't valid.");

        var length = BinaryPrimitives.ReadUInt64BigEndian(header[8..]);
        // The cap of 2^62 keeps the cast to long non-negative and leaves room for the header and
        // tags that CiphertextLength adds.
        if (length > (1ul << 62))
            throw new Srf1Exception("The encrypted file's header isn't valid.");
        return new Srf1Header((long)length);
    }

    // The bound is the caller's own limit, never a number taken from the stream being read.
    public static Srf1Header ReadHeader(ReadOnlySpan<byte> header, long maxPlaintextLength)
    {
        var parsed = ParseHeader(header);
        if (parsed.PlaintextLength > maxPlaintextLength)
            throw new Srf1Exception("The file is bigger than allowed.");
        return parsed;
    }

    // The number of the chunk in octets 3 to 10 of the nonce, and one byte saying whether it is the
    // last: truncating the file, reordering or duplicating chunks all fail.
    internal static void Nonce(Span<byte> nonce, long index, bool last)
    {
        nonce.Clear();
        // Octets 0 to 2 stay zero from the Clear; the last chunk of a three-chunk file gets index
        // 2 in octets 3 to 10 and 1 in octet 11.
        BinaryPrimitives.WriteUInt64BigEndian(nonce[3..], (ulong)index);
        nonce[11] = last ? (byte)1 : (byte)0;
    }

    // The length must be exactly what the input holds; the header written here commits to it.
    public static async Task EncryptAsync(Stream input, long length, byte[] key, Stream output,
        CancellationToken ct = default)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(length);
        if (key.Length != KeySize) throw new ArgumentException("The key must be 32 bytes.", nameof(key));

        var header = Header(length);
        var chunks = ChunkCount(length);
        using var aes = new AesGcm(key, TagSize);
        // Buffers hold one chunk, or the whole file if it is smaller, so a short file doesn't
        // allocate a full mebibyte.
        var plain = new byte[(int)Math.Min(ChunkSize, Math.Max(length, 0))];
        var cipher = new byte[plain.Length + TagSize];
        var nonce = new byte[NonceSize];

        await output.WriteAsync(header, ct);
        for (long index = 0; index < chunks; index++)
        {
            // Every chunk but the last is full; for 2,500,000 octets the last is 2,500,000 − 2 ×
            // 1,048,576 = 402,848.
            var size = (int)(index < chunks - 1 ? ChunkSize : length - (chunks - 1) * ChunkSize);
            // If the input ends early ReadExactlyAsync throws, after the header and any earlier
            // chunks have already been written.
            await input.ReadExactlyAsync(plain.AsMemory(0, size), ct);
            Nonce(nonce, index, index == chunks - 1);
            // With the header as associated data, every chunk's tag also covers the declared
            // length.
            aes.Encrypt(nonce, plain.AsSpan(0, size), cipher.AsSpan(0, size), cipher.AsSpan(size, TagSize), header);
            if (index == 0) SelfCheck(aes, nonce, header, plain.AsSpan(0, size), cipher.AsSpan(0, size + TagSize));
            await output.WriteAsync(cipher.AsMemory(0, size + TagSize), ct);
        }
    }

    // Cheap, and it catches the one thing that would hand somebody the plaintext itself: the sealed
    // chunk must open back to the plaintext, and, once it is at least a tag long, must not equal it.
    private static void SelfCheck(AesGcm aes, byte[] nonce, byte[] header, ReadOnlySpan<byte> plain,
        ReadOnlySpan<byte> sealedChunk)
    {
        var size = plain.Length;
        var opened = new byte[size];
        aes.Decrypt(nonce, sealedChunk[..size], sealedChunk[size..], opened, header);
        // For an empty chunk the equality test would always match, and for chunks shorter than a
        // tag a match can happen by chance, so it only runs from a tag's length up.
        if (!opened.AsSpan().SequenceEqual(plain) || size >= TagSize && sealedChunk[..size].SequenceEqual(plain))
            throw new CryptographicException("Encryption check failed; nothing was uploaded.");
    }

    // Each chunk is written as soon as its tag verifies, so the file as a whole is only verified once
    // the end of the stream is reached. Callers must treat whatever landed before a failure as
    // untrusted: write to a temporary file, rename only on success.
    public static async Task<long> DecryptAsync(Stream input, byte[] key, long maxPlaintextLength,
        Stream output, CancellationToken ct = default)
    {
        if (key.Length != KeySize) throw new ArgumentException("The key must be 32 bytes.", nameof(key));

        var header = new byte[HeaderSize];
        await ReadAll(input, header, ct);
        var parsed = ReadHeader(header, maxPlaintextLength);
        var chunks = parsed.ChunkCount;

        using var aes = new AesGcm(key, TagSize);
        // Sizes come from a header already capped by maxPlaintextLength, so a forged length can't
        // make these buffers larger than one chunk plus its tag.
        var cipher = new byte[(int)Math.Min(ChunkSize, parsed.PlaintextLength) + TagSize];
        var plain = new byte[(int)Math.Min(ChunkSize, parsed.PlaintextLength)];
        var nonce = new byte[NonceSize];

        for (long index = 0; index < chunks; index++)
        {
            var size = (int)(index < chunks - 1 ? ChunkSize : parsed.PlaintextLength - (chunks - 1) * ChunkSize);
            await ReadAll(input, cipher.AsMemory(0, size + TagSize), ct);
            Nonce(nonce, index, index == chunks - 1);
            try
            {
                aes.Decrypt(nonce, cipher.AsSpan(0, size), cipher.AsSpan(size, TagSize), plain.AsSpan(0, size), header);
            }
            catch (AuthenticationTagMismatchException)
            {
                // A wrong key, an edited header, a chunk moved or repeated, or a file cut short at
                // a chunk boundary all end here.
                throw new Srf1Exception("The file has been altered or isn't for this key.");
            }
            await output.WriteAsync(plain.AsMemory(0, size), ct);
        }

        // One more read catches data appended after the last chunk, which no tag covers.
        if (await input.ReadAsync(new byte[1], ct) != 0)
            throw new Srf1Exception("The file has extra data after the end.");
        return parsed.PlaintextLength;
    }

    private static async Task ReadAll(Stream input, Memory<byte> buffer, CancellationToken ct)
    {
        try
        {
            await input.ReadExactlyAsync(buffer, ct);
        }
        catch (EndOfStreamException)
        {
            // Turns a short read into the format's own exception, so callers handle one error type
            // for every malformed file.
            throw new Srf1Exception("The file has been cut short.");
        }
    }
}
