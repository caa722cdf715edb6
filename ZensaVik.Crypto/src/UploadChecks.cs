/*
 * Decides whether an upload may be stored. A caller reads the three ranges that Ranges gives for
 * the blob's length and passes them to Check. Check parses the header from the first range,
 * compares the blob length with both the header's implied ciphertext length and the reserved
 * length, and looks for a known file signature just past the header. It then requires each range
 * to pass LooksRandom. The first failure returns a short reason code; only a blob that clears
 * every step gets Pass.
 */
using System.IO.Compression;

namespace ZensaVik.Crypto;

// Checks on an upload before it is stored: the SRF1 header must be valid and agree with the blob's
// length and the reserved length, the start of the ciphertext must not carry a known file
// signature, and the sampled bytes must look random (chi-squared and Deflate).
public sealed record UploadCheckResult(bool Passed, string? Reason = null)
{
    /// <summary>
    /// One shared success value, whose Reason stays null.
    /// </summary>
    public static readonly UploadCheckResult Pass = new(true);
    public static UploadCheckResult Fail(string reason) => new(false, reason);
}

public static class UploadChecks
{
    public const int SampleSize = 64 * 1024;
    public const double ChiSquaredLimit = 415;
    public const double MinCompressedRatio = 0.995;
    private const int MinChiSquaredBytes = 10 * 256;
    private const int MinDeflateBytes = 1024;

    // The header with the first sample after it, a sample from the middle of the ciphertext and one
    // from its end. For short blobs the samples may overlap.
    public static (long Offset, int Length)[] Ranges(long blobLength)
    {
        // The first range starts at zero, so Check can parse the header from it and still have up
        // to 65,536 ciphertext octets after it.
        var headLength = (int)Math.Min(blobLength, Srf1.HeaderSize + SampleSize);
        var sampleLength = (int)Math.Min(SampleSize, Math.Max(0, blobLength - Srf1.TagSize));
        // A blob no longer than a tag gets empty middle and tail ranges at its end.
        if (blobLength <= Srf1.TagSize)
            return [(0L, headLength), (blobLength, 0), (blobLength, 0)];

        // Centres the sample in the part after the header: a 1,000,000-octet blob takes 65,536
        // octets from 16 + (1,000,000 − 16 − 65,536) / 2 = 467,240, and its tail from 934,464.
        var middle = Srf1.HeaderSize + (blobLength - Srf1.HeaderSize - sampleLength) / 2;
        return [(0L, headLength), (middle, sampleLength), (blobLength - sampleLength, sampleLength)];
    }

    // The header bytes are checked as the truth of what is about to be stored; the blob's length
    // must match both what the header implies and what was reserved.
    public static UploadCheckResult Check(long blobLength, long expectedLength, long maxPlaintextLength,
        ReadOnlySpan<byte> head, ReadOnlySpan<byte> middle, ReadOnlySpan<byte> tail)
    {
        Srf1Header parsed;
        // A head shorter than a header also fails here, since ParseHeader throws on it.
        try { parsed = Srf1.ParseHeader(head); }
        catch (Srf1Exception) { return UploadCheckResult.Fail("header"); }
        // Size is judged from the header's declared length, so an oversized file fails as too_big
        // before any length comparison.
        if (parsed.PlaintextLength > maxPlaintextLength) return UploadCheckResult.Fail("too_big");
        if (blobLength != parsed.CiphertextLength) return UploadCheckResult.Fail("length");
        if (blobLength != expectedLength) return UploadCheckResult.Fail("length_reserved");

        var ciphertext = head[Srf1.HeaderSize..];
        // Only the ciphertext start in the first range is matched against signatures.
        if (Signature(ciphertext) is { } detected) return UploadCheckResult.Fail("signature:" + detected);
        if (!LooksRandom(ciphertext) || !LooksRandom(middle) || !LooksRandom(tail))
            return UploadCheckResult.Fail("not_random");
        return UploadCheckResult.Pass;
    }

    internal static string? Signature(ReadOnlySpan<byte> start)
    {
        if (StartsWith(start, "%PDF"u8)) return "pdf";
        if (StartsWith(start, [0x50, 0x4B, 0x03, 0x04])) return "zip"; // JAR, OOXML, ODF, APK share it
        if (StartsWith(start, [0x89, 0x50, 0x4E, 0x47])) return "png";
        if (StartsWith(start, [0x49, 0x49, 0x2A, 0x00]) || StartsWith(start, [0x4D, 0x4D, 0x00, 0x2A]))
            return "tiff";
        if (StartsWith(start, [0xD0, 0xCF, 0x11, 0xE0])) return "ole"; // DOC, XLS, PPT
        if (StartsWith(start, "{\\rtf"u8)) return "rtf";
        if (StartsWith(start, "<?xm"u8)) return "xml";
        if (start.Length >= 8 && start[4..8].SequenceEqual("ftyp"u8)) return "ftyp"; // every ISO BMFF major brand
        if (start.Length >= 4 && start[0] == 0xFF && start[1] == 0xD8 && start[2] == 0xFF
            && start[3] is (>= 0xE0 and <= 0xEF) or 0xDB or 0xFE)
            return "jpeg";
        if (start.Length >= 64 && start[0] == 'M' && start[1] == 'Z')
        {
            // The offset of the "PE\0\0" marker is stored at offset 60.
            var exeOffset = BitConverter.ToUInt32(start[60..64]);
            // The stored offset is checked against the sample's end first, so a large value fails
            // the test instead of slicing out of range.
            if (exeOffset <= start.Length - 4
                && start.Slice((int)exeOffset, 4).SequenceEqual("PE\0\0"u8))
                return "exe";
        }
        return null;
    }

    internal static bool LooksRandom(ReadOnlySpan<byte> sample)
    {
        // Each test runs only on samples long enough for it: 2,560 octets for chi-squared, 1,024
        // for Deflate; shorter samples pass.
        if (sample.Length >= MinChiSquaredBytes && ChiSquared(sample) >= ChiSquaredLimit) return false;
        // Fails if Deflate saves even half a percent: a 65,536-octet sample fails once it
        // compresses below 65,208.32 octets.
        if (sample.Length >= MinDeflateBytes && DeflatedLength(sample) < sample.Length * MinCompressedRatio)
            return false;
        return true;
    }

    // Pearson's chi-squared statistic of the byte counts against a uniform distribution.
    internal static double ChiSquared(ReadOnlySpan<byte> sample)
    {
        Span<int> counts = stackalloc int[256];
        foreach (var b in sample) counts[b]++;
        // With 2,560 octets each of the 256 values is expected 10 times; a sample of one repeated
        // value scores 2,550² / 10 + 255 × 10 = 652,800.
        var expected = sample.Length / 256.0;
        var statistic = 0.0;
        foreach (var count in counts) statistic += (count - expected) * (count - expected) / expected;
        return statistic;
    }

    internal static long DeflatedLength(ReadOnlySpan<byte> sample)
    {
        using var compressed = new MemoryStream();
        // The inner using ends before Length is read, so disposing the DeflateStream flushes its
        // final block into the still-open MemoryStream.
        using (var deflate = new DeflateStream(compressed, CompressionLevel.Optimal, leaveOpen: true))
            deflate.Write(sample);
        return compressed.Length;
    }

    private static bool StartsWith(ReadOnlySpan<byte> data, ReadOnlySpan<byte> prefix) =>
        data.Length >= prefix.Length && data[..prefix.Length].SequenceEqual(prefix);
}
