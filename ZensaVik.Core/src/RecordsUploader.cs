/*
 * Uploads one media file straight from the client to a block blob and reports it to the service.
 * UploadAsync asks the service for an upload target, hashes and encrypts the file into a temporary
 * copy, PUTs that copy in blocks, commits the block list, then posts the signed digests, encrypted
 * metadata and wrapped key. One random key per file feeds both the content encryption and the
 * metadata, and it travels to the service only in wrapped form. Every call to the service passes
 * through Ensure, which turns a failed answer into a CloudException.
 */
using System.Buffers.Text;
using System.Globalization;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;

using System.Text.Json;

using ZensaVik.Contracts;
using ZensaVik.Crypto;



namespace ZensaVik.Core;

/// <summary>
/// Uploads a media file as a block blob, straight from the client to storage:
/// ask the service for a write-only target (Start), stream the encrypted bytes
/// there in pieces of the size it names, then tell the service they are there
/// along with a signed report.
/// </summary>
public static class RecordsUploader
{
    // The service's answer to starting an upload.
    public sealed record Start(Guid FileId, string Url, int BlockBytes, string? UploadToken = null, int? UploadTokenMinutes = null);


    /// <summary>
    /// What the requester signs to say an upload is complete - it must match
    /// the service byte for byte, so it lives in one place.
    /// </summary>
    public static string UploadMessage(
        string publicId,
        Guid fileId,
        long ciphertextBytes,
        string ciphertextSha256,
        string plaintextSha256) =>
        $"ZensaVik-upload-v1\n{publicId}\n{fileId:D}\n" +
        $"{ciphertextBytes.ToString(CultureInfo.InvariantCulture)}\n" +
        $"{ciphertextSha256}\n{plaintextSha256}";


    // A block's id: base64 of a six-digit number, all the same width,
    // following the order the blocks uploaded in.
    private static string BlockId(int n) =>
        Convert.ToBase64String(Encoding.ASCII.GetBytes($"block-{n:D6}"));

    
    /// <summary>
    /// Uploads one media file directly to its block blob and returns its
    /// plaintext's SHA-256, lower-case hex. When the service hands back a
    /// fresh upload token, it is passed to <paramref name="renewed"/>.
    /// </summary>
    public static async Task<string> UploadAsync(
        HttpClient get,
        string publicId,
        Func<string> token,
        Action<string> renewed,
        Guid keyId,
        byte[] encPublicKey,
        string path,
        string name,
        string type,
        Func<byte[] /* message */, byte[] /* signature */> sign,
        IProgress<double>? progress,
        CancellationToken ct)
    {
        var size = new FileInfo(path).Length;
        // The ciphertext length is announced up front and must later equal the temporary file's
        // length, so it is derived from the size read here.
        var cipherBytes = Srf1.CiphertextLength(size);
        var started = await get.PostAsJsonAsync(
            "r/v1/u/" + publicId + "/files",
            new { uploadToken = token(), ciphertextBytes = cipherBytes }, ct);
        await Ensure(started, ct);
        // The upload target and block size come from this answer, so nothing can be sent before it
        // is read.
        var start = (await started.Content.ReadFromJsonAsync<Start>(RecordsOutStore.Json, ct))!;

        // the service may hand back a fresh upload token
        if (start.UploadToken is { Length: > 0 } t)
            renewed(t);

        // The D form of the id feeds key derivation, metadata and URLs, so it must stay identical
        // across all of them.
        var fileId = start.FileId.ToString("D");
        // one random key encrypts both the file and its metadata
        var reqKey = RandomNumberGenerator.GetBytes(32);

        // the ciphertext goes to a temporary file first, so it can be hashed
        // and sent in pieces
        var temp = Path.Combine(Path.GetTempPath(), "ZensaVik-" + Guid.NewGuid().ToString("N") + ".srf");
        try
        {
            // the plaintext's digest first; the same stream is then rewound
            // for encryption
            string plainSha;
            using (var src = File.OpenRead(path))
            {
                var plainDigest = await SHA256.HashDataAsync(src, ct);
                plainSha = Base64Url.EncodeToString(plainDigest);
                // Rewinding reuses the open stream, so the digest and the encryption read the same
                // handle.
                src.Position = 0;
                // CreateNew fails rather than overwrite an existing file, and FileShare.None keeps
                // other processes out while the ciphertext is written.
                using (var cipher = new FileStream(temp, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, 81920))
                    await Srf1.EncryptAsync(src, size,
                        RequestKeys.ContentKey(reqKey, publicId, fileId), cipher, ct);
            }

            var blockIds = new List<string>();
            string cipherSha;
            using (var file = File.OpenRead(temp))
            {
                // A mismatch means the plaintext changed after its size was read, so the announced
                // length would no longer hold.
                if (file.Length != cipherBytes)
                    throw new CloudException("The file changed while it was being encrypted. Try again.");

                // the signed report names the ciphertext's digest
                cipherSha = Base64Url.EncodeToString(
                    await SHA256.HashDataAsync(file, ct));
                // The digest read the whole file, so it is rewound before the block loop reads it
                // again.
                file.Position = 0;

                var written = 0L;
                var buffer = new byte[start.BlockBytes];
                int n;
                // With throwOnEndOfStream false, every read fills the buffer unless the file ends.
                // For 10,485,760 ciphertext bytes and 4,194,304-byte blocks, the reads return
                // 4,194,304, 4,194,304, 2,097,152, then 0, which gives three blocks and progress
                // of 0.4, 0.8 and 1.0.
                while ((n = await file.ReadAtLeastAsync(buffer, buffer.Length, false, ct)) > 0)
                {
                    // The id is taken from the count before adding, so ids run 0, 1, 2 in upload
                    // order.
                    var id = BlockId(blockIds.Count);
                    // The target URL already carries a query, so the block parameters are appended
                    // with an ampersand.
                    using var piece = new HttpRequestMessage(HttpMethod.Put,
                        start.Url + "&comp=block&blockid=" + Uri.EscapeDataString(id))
                    {
                        Content = new ByteArrayContent(buffer, 0, n)
                    };
                    piece.Headers.Add("x-ms-version", "2023-11-03");
                    await Ensure(await get.SendAsync(piece, ct), ct);

                    // An id is recorded only after its PUT succeeded, so the committed list never
                    // names a block that failed.
                    blockIds.Add(id);
                    written += n;
                    progress?.Report((double)written / cipherBytes);
                }
                buffer = null!;
            }

            // Blocks are committed in the order they were uploaded, and that order becomes the
            // blob's content order.
            var list = "<?xml version=\"1.0\" encoding=\"utf-8\"?><BlockList>" +
                string.Concat(blockIds.Select(b => "<Latest>" + b + "</Latest>")) +
                "</BlockList>";

            // Until this commit succeeds, the uploaded blocks do not form the blob.
            using (var done = new HttpRequestMessage(HttpMethod.Put, start.Url + "&comp=blocklist"))
            {
                done.Headers.Add("x-ms-version", "2023-11-03");
                done.Headers.Add("x-ms-blob-content-type", "application/octet-stream");

                done.Content = new StringContent(list, Encoding.UTF8, "application/xml");
                await Ensure(await get.SendAsync(done, ct), ct);
            }

            var metaJson = JsonSerializer.SerializeToUtf8Bytes(
                new FileMeta(name.Length > 200 ? name[..200] : name, type, size, plainSha));
            var metaBlob = RequestKeys.EncryptMeta(reqKey, publicId, fileId, metaJson,
                RandomNumberGenerator.GetBytes(12));
            var wrap = RequestKeys.Wrap(reqKey, publicId, fileId, keyId.ToString("D"), encPublicKey);
            // The signed message must match the service's own text byte for byte, and it uses the
            // same lengths and digests that are sent below.
            var sig = Base64Url.EncodeToString(sign(
                Encoding.UTF8.GetBytes(UploadMessage(publicId, start.FileId, cipherBytes, cipherSha, plainSha))));

            var done2 = await get.PostAsJsonAsync(
                $"r/v1/u/{publicId}/files/{fileId}/complete",
                new
                {
                    uploadToken = token(),
                    ciphertextSha256 = cipherSha,
                    encMeta = Base64Url.EncodeToString(metaBlob),
                    wrap = new FileKeyWrapDto(
                        Base64Url.EncodeToString(wrap.EphemeralPublicKey),
                        Base64Url.EncodeToString(wrap.Nonce),
                        Base64Url.EncodeToString(wrap.WrappedKey)),
                    plaintextSha256 = plainSha,
                    ciphertextBytes = cipherBytes,
                    signature = sig
                },
                RecordsOutStore.Json, ct);
            await Ensure(done2, ct);
            // The digest is kept as base64url for the service and decoded here only to return it
            // as lower-case hex.
            return Convert.ToHexStringLower(Base64Url.DecodeFromChars(plainSha));
        }
        finally
        {
            // Cleanup errors are swallowed so they cannot mask the upload's result or the
            // exception already in flight.
            try { File.Delete(temp); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// Submits a cloud request the media flow has already completed its
    /// uploads for.
    /// </summary>
    public static async Task SubmitAsync(HttpClient get, string publicId, string token, CancellationToken ct)
    {
        // Submitting only posts the token, so it assumes every file was already completed through
        // UploadAsync.
        var r = await get.PostAsJsonAsync($"r/v1/u/{publicId}/submit", new { uploadToken = token }, ct);
        await Ensure(r, ct);
    }

    /// <summary>
    /// Reads the service's answer: throws its error message when it failed, a
    /// generic one when its body couldn't be read.
    /// </summary>
    private static async Task Ensure(HttpResponseMessage resp, CancellationToken ct)
    {
        if (resp.IsSuccessStatusCode) return;

        ApiError? error = null;
        // A body that is not readable JSON is ignored, and the generic message with the status
        // code is used instead.
        try { error = await resp.Content.ReadFromJsonAsync<ApiError>(RecordsOutStore.Json, ct); }
        catch (Exception ex) when (ex is JsonException or NotSupportedException) { }

        throw new CloudException(error?.Error ?? $"The upload didn't go through ({(int)resp.StatusCode}). Try again.",
            (int)resp.StatusCode, error?.Code, null);
    }
}
