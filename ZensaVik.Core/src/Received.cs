/*
 * Fetches one shared file and turns it into a checked, saved copy in the received files folder,
 * working through two temporary files. CollectAsync streams the ciphertext to a delete-on-close
 * temp file while hashing it. It then unwraps the request key with the staff key agreement,
 * decrypts the file's details, and decrypts the content into a second .part file. The plaintext's
 * size and hash must match those details and its type must pass RequestFileTypes.Check before the
 * .part file is moved into a dated folder and marked as from the internet. Failures come back as a
 * CollectResult message, and the finally block removes any temp files that remain.
 */
using System.Buffers.Text;
using System.Security.Cryptography;
using ZensaVik.Contracts;
using ZensaVik.Crypto;

namespace ZensaVik.Core;

/// <summary>
/// Downloads a shared file and opens it for the person the firm shared it with.
/// The ciphertext is checked against its hash, so a file that isn't the one the firm uploaded is turned
/// away. It is then decrypted with the destination key and checked against its hash too. Its actual type
/// is checked, it is scanned, it is marked as having come from the internet, and it is put in the
/// received files folder.
/// </summary>
public static class Received
{
    /// <summary>
    /// The address a received file is marked as coming from when no source is given.
    /// </summary>
    public const string DefaultSource = "https://get.zensavik.example/";

    /// <summary>
    /// Files up to this size are read into memory and scanned before they're saved.
    /// </summary>
    public const long ScanInMemoryUpTo = 500L << 20;

    /// <summary>
    /// Downloads the shared file, checks it, opens it, and puts it in the received files folder. The
    /// download is deleted unless the file passes every check. <paramref name="source"/> is where the file
    /// came from, written where the desktop remembers "where this came from" for each file.
    /// </summary>
    public static async Task<CollectResult> CollectAsync(InboxFile f, long maxFileBytes, IStaffKeys staff, Guid keyId,
        IReceivedFiles files, string folderLabel, IReadOnlyCollection<string> allowedTypes,
        HttpMessageHandler? handler, DateTime today, CancellationToken ct, string? source = null,
        long scanInMemoryUpTo = ScanInMemoryUpTo)
    {
        // Random names mean two collections running at once never share a temp file, and
        // FileMode.CreateNew below fails rather than reuse an existing one.
        string download = Path.Combine(Path.GetTempPath(), "ZensaVik-" + Guid.NewGuid().ToString("N") + ".srf");
        string part = Path.Combine(Path.GetTempPath(), "ZensaVik-" + Guid.NewGuid().ToString("N") + ".part");
        try
        {
            // Room for the decrypted copy, and for the scan working on it, on top of the download.
            if (FreeSpace(Path.GetTempPath()) is { } free && free < f.CiphertextBytes * 2 + 64L * 1024 * 1024)
                return new CollectResult(null, "There isn't enough free disk space on this PC for this file. Free some space and try again.", true);
            using var http = Http.Create(handler);
            http.Timeout = TimeSpan.FromMinutes(30);
            // ResponseHeadersRead returns once the headers arrive, so the reported length can be
            // checked before any of the body is read.
            using var response = await http.GetAsync(f.Url, HttpCompletionOption.ResponseHeadersRead, ct);
            if (!response.IsSuccessStatusCode)
                return new CollectResult(null, $"The file couldn't be downloaded ({(int)response.StatusCode}). Try again later.", true);
            // A missing Content-Length passes here; the byte count in the loop and the hash check
            // still catch a wrong file.
            if (response.Content.Headers.ContentLength is long reported && reported != f.CiphertextBytes)
                return new CollectResult(null, "The file in the cloud isn't the one that was uploaded, so it wasn't opened.");

            using (var fromCloud = await response.Content.ReadAsStreamAsync(ct))
            using (var sealedFile = new FileStream(download, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, 81920,
                FileOptions.DeleteOnClose))
            {
                // The download is checked while it's on its way to disk, rather than read again afterwards.
                using var ciphertext = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                var buffer = new byte[81920];
                long got = 0;
                int n;
                while ((n = await fromCloud.ReadAsync(buffer, ct)) > 0)
                {
                    got += n;
                    // An overrun means it isn't the file the firm uploaded, so it isn't opened and the download is
                    // thrown away; this also stops a very long download.
                    if (got > f.CiphertextBytes) return new CollectResult(null, "The file in the cloud isn't the one that was uploaded, so it wasn't opened.");
                    ciphertext.AppendData(buffer, 0, n);
                    await sealedFile.WriteAsync(buffer.AsMemory(0, n), ct);
                }

                // A download shorter than expected gets past the loop but fails here, because its
                // hash can't match the recorded one.
                if (Base64Url.EncodeToString(ciphertext.GetHashAndReset()) != f.CiphertextSha256)
                    return new CollectResult(null, "The file in the cloud isn't the one that was uploaded, so it wasn't opened.");

                byte[] requestKey;
                FileMeta meta;
                // Left null until the type check passes; the kind! below relies on every earlier
                // failure having already returned.
                RequestFileTypes.TypeCheck? kind = null;
                string fileId = f.FileId.ToString("D");
                try
                {
                    // Base64Url.DecodeFromChars throws FormatException on malformed input, which
                    // is why that exception is caught alongside Srf1Exception.
                    requestKey = RequestKeys.Unwrap(staff.KeyAgreement(), keyId.ToString("D"), f.RequestPublicId, fileId,
                        new FileKeyWrap(Base64Url.DecodeFromChars(f.Wrap.EphemeralPublicKey), Base64Url.DecodeFromChars(f.Wrap.Nonce), Base64Url.DecodeFromChars(f.Wrap.WrappedKey)));
                    meta = RequestKeys.DecryptMeta(requestKey, f.RequestPublicId, fileId, Base64Url.DecodeFromChars(f.EncMeta));
                }
                catch (Exception e) when (e is Srf1Exception or FormatException)
                {
                    return new CollectResult(null, "This file was locked for a different key, so it can't be opened here.");
                }

                // Writing left the position at the end of the ciphertext, so decryption must start
                // again from the beginning.
                sealedFile.Position = 0;
                long contentBytes;
                string contentHash;
                using (var contentFile = new FileStream(part, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, 81920,
                    FileOptions.Asynchronous))
                {
                    try
                    {
                        // Decryption is given its own content key derived from the request key,
                        // request id and file id, and maxFileBytes is passed as a limit.
                        await Srf1.DecryptAsync(sealedFile, RequestKeys.ContentKey(requestKey, f.RequestPublicId, fileId),
                            maxFileBytes, contentFile, ct);
                    }
                    catch (Srf1Exception e)
                    {
                        return new CollectResult(null, "The file was damaged or altered, so it wasn't saved. (" + e.Message + ")");
                    }

                    contentBytes = contentFile.Length;
                    // The decryption write left the position at the end; without rewinding, the
                    // hash would cover no bytes.
                    contentFile.Position = 0;
                    byte[] hash = await SHA256.HashDataAsync(contentFile, ct);

                    contentHash = Base64Url.EncodeToString(hash);
                    // Both values come from the decrypted details, so a correctly decrypted file
                    // that differs from what was described is still refused.
                    if (contentBytes != meta.Size || contentHash != meta.Sha256)
                        return new CollectResult(null, "The file doesn't match its details, so it wasn't saved.");

                    // Rewound again because hashing read to the end.
                    contentFile.Position = 0;
                    // The type is judged from the content stream together with the stated name,
                    // against the allowed types.
                    var check = RequestFileTypes.Check(contentFile, meta.Name, allowedTypes);
                    if (check.Problem is { } problem)
                        return new CollectResult(null, problem);
                    kind = check;

                    // Small enough files are read into memory and scanned before they're saved.
                    if (contentBytes <= scanInMemoryUpTo)
                    {
                        // Only reached when contentBytes is at most scanInMemoryUpTo, so the cast
                        // to an array length stays within that bound; larger files aren't scanned
                        // here.
                        var bytes = new byte[contentBytes];
                        contentFile.Position = 0;
                        await contentFile.ReadExactlyAsync(bytes, ct);
                        // A file the antivirus stops is deleted along with the ciphertext download.
                        if (files.Scan(bytes, meta.Name) is { } threat)
                            return new CollectResult(null, $"The antivirus on this PC stopped this file ({threat}), so it wasn't saved.");
                    }
                }

                // With no uploader hash the result is "no-reference"; otherwise the decrypted hash
                // is compared, giving "match" or "mismatch".
                string uploaderCheck = f.UploaderSha256 == null ? "no-reference" : contentHash == f.UploaderSha256 ? "match" : "mismatch";

                // The folder's named for the day and who it's from; files from the same sender on the same
                // day go into this one folder.
                string dayFolder = Path.Combine(files.Folder, $"{today:yyyy-MM-dd} {SafeName.Folder(folderLabel)}");
                // CreateDirectory does nothing if the folder already exists, so later files from
                // the same sender and day reuse it.
                Directory.CreateDirectory(dayFolder);
                // SafeName.Unique picks a path that isn't already taken in the folder, and the
                // extension comes from the checked type rather than from the stated name.
                string path = SafeName.Unique(dayFolder, SafeName.File(meta.Name, RequestFileTypes.Extension(kind!.Type)));
                // After the move the .part path no longer exists, so the delete in the finally
                // block has nothing left to remove.
                File.Move(part, path);
                // Marked as internet-supplied with the address it came from; if the antivirus stops it
                // then, the file is deleted again.
                string? sourceVerdict;
                // A non-null return is treated as the antivirus verdict that stopped the file.
                try { sourceVerdict = files.SaveFromInternet(path, source ?? DefaultSource); }
                catch (IOException e)
                {
                    // Failing to mark the file only logs a warning; the file stays saved and is
                    // returned as collected.
                    Diag.Warn("Couldn't mark a received file as from the internet", e);
                    sourceVerdict = null;
                }
                if (sourceVerdict is not null)
                {
                    try { File.Delete(path); }
                    catch (Exception e) when (e is IOException or UnauthorizedAccessException) { Diag.Warn("Couldn't delete a received file the antivirus stopped", e); }
                    return new CollectResult(null, $"The antivirus on this PC stopped this file ({sourceVerdict}), so it wasn't saved.");
                }
                // On success the result carries the saved path, the plaintext hash, the uploader
                // comparison, the stated name, the checked type and the size.
                return new CollectResult(path, null, false, contentHash, uploaderCheck, meta.Name, kind.Type, contentBytes);
            }
        }
        // One case per reason, not one word for the lot.
        catch (HttpRequestException) { return new CollectResult(null, "ZensaVik couldn't reach the file. Check the internet connection and try again.", true); }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            // The request ran out of the 30-minute limit rather than being stopped: download speeds are uncertain and the connection might come back, so that's worth another try.
            return new CollectResult(null, "The download took too long. Try again.", true);
        }
        finally
        {
            // The ciphertext file was opened with DeleteOnClose, so it is normally gone already,
            // and File.Delete doesn't throw for a missing file.
            try { File.Delete(download); } catch (IOException) { }
            // This removes a .part file left behind by any failure before the move into the
            // received folder.
            try { File.Delete(part); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// Returns null when the drive can't be queried, and the caller then skips its space check
    /// instead of failing. For a 100 MiB ciphertext that check wants 200 MiB plus 64 MiB, so 264
    /// MiB free.
    /// </summary>
    private static long? FreeSpace(string folder)
    {
        // GetPathRoot of the full path gives the drive root that DriveInfo needs; it can be null
        // for odd paths, and the ArgumentException that follows is caught.
        try { return new DriveInfo(Path.GetPathRoot(Path.GetFullPath(folder))!).AvailableFreeSpace; }
        catch (Exception e) when (e is ArgumentException or IOException or UnauthorizedAccessException) { return null; }
    }
}
