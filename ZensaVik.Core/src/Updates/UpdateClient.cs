/*
 * Talks to the update host: reads the manifest from the source's address and downloads a
 * package. A manifest that can't be fetched or doesn't pass UpdateManifest.Parse gives null, so
 * being offline is never an error. A download goes to a ".part" file beside its final name, is
 * held to the manifest's size and SHA-256 while it streams, and only a file that matches both is
 * renamed into place; anything else is deleted and thrown as UpdateDownloadException. A write to
 * the disk that fails is left as the IOException it is.
 */
using System.Net;
using System.Security.Cryptography;

namespace ZensaVik.Core.Updates;

/// <summary>The HTTP side of updating, confined to what <see cref="UpdateSource"/> allows.</summary>
public sealed class UpdateClient(UpdateSource source)
{
    /// <summary>How long a package download may take in all.</summary>
    private static readonly TimeSpan DownloadTimeout = TimeSpan.FromMinutes(30);

    public UpdateSource Source => source;

    /// <summary>The published manifest, or null when it couldn't be fetched or was refused.</summary>
    public async Task<UpdateManifest?> FetchManifestAsync(CancellationToken ct)
    {
        string json;
        try
        {
            using var http = Http.Create(null);
            using var response = await http.GetAsync(source.ManifestUrl, ct);
            if (!response.IsSuccessStatusCode)
            {
                Diag.Warn($"Update manifest: the server answered {(int)response.StatusCode}.");
                return null;
            }
            // The length is checked before the text is read whole; Parse checks it again.
            if (response.Content.Headers.ContentLength > UpdateManifest.MaxBytes)
            {
                Diag.Warn("Update manifest: refused: too large.");
                return null;
            }
            json = await response.Content.ReadAsStringAsync();
        }
        catch (Exception e) when (e is HttpRequestException or IOException
            || (e is TaskCanceledException && !ct.IsCancellationRequested))
        {
            Diag.Warn("Update manifest: couldn't be fetched", e);
            return null;
        }
        var manifest = UpdateManifest.Parse(json, source, out var problem);
        if (manifest is null) Diag.Warn($"Update manifest: refused: {problem}.");
        return manifest;
    }

    /// <summary>
    /// Downloads the manifest's package into <paramref name="folder"/> as its
    /// <see cref="UpdateManifest.FileName"/> and returns the path. Throws
    /// <see cref="UpdateDownloadException"/> when the file can't be fetched or isn't the one the
    /// manifest describes.
    /// </summary>
    public async Task<string> DownloadAsync(UpdateManifest manifest, string folder, CancellationToken ct)
    {
        Directory.CreateDirectory(folder);
        string path = Path.Combine(folder, manifest.FileName);
        string part = path + ".part";
        try
        {
            using var http = Http.Create(null);
            http.Timeout = DownloadTimeout;
            HttpResponseMessage response;
            try { response = await http.GetAsync(manifest.Url, HttpCompletionOption.ResponseHeadersRead, ct); }
            catch (Exception e) when (e is HttpRequestException || (e is TaskCanceledException && !ct.IsCancellationRequested))
            { throw new UpdateDownloadException("the download didn't start: " + e.Message, e); }
            using (response)
            {
                if (!response.IsSuccessStatusCode)
                    throw new UpdateDownloadException($"the download failed: the server answered {(int)response.StatusCode}");
                if (response.Content.Headers.ContentLength is { } announced && announced != manifest.Size)
                    throw new UpdateDownloadException($"its size is {announced} bytes, not {manifest.Size}");
                using var hash = SHA256.Create();
                long total = 0;
                using (var body = await response.Content.ReadAsStreamAsync())
                using (var file = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None, 65536))
                {
                    var buffer = new byte[65536];
                    while (true)
                    {
                        int n;
                        try { n = await body.ReadAsync(buffer, 0, buffer.Length, ct); }
                        catch (Exception e) when (e is IOException or WebException || (e is TaskCanceledException && !ct.IsCancellationRequested))
                        { throw new UpdateDownloadException("the download didn't finish: " + e.Message, e); }
                        if (n == 0) break;
                        total += n;
                        // More than announced is refused as it arrives, so a runaway body can't fill the disk.
                        if (total > manifest.Size)
                            throw new UpdateDownloadException($"it's larger than the {manifest.Size} bytes the manifest gives");
                        hash.TransformBlock(buffer, 0, n, null, 0);
                        await file.WriteAsync(buffer, 0, n, ct);
                    }
                }
                hash.TransformFinalBlock([], 0, 0);
                if (total != manifest.Size)
                    throw new UpdateDownloadException($"its size is {total} bytes, not {manifest.Size}");
                if (!string.Equals(Convert.ToHexStringLower(hash.Hash!), manifest.Sha256, StringComparison.OrdinalIgnoreCase))
                    throw new UpdateDownloadException("its SHA-256 doesn't match the manifest");
            }
            TryDelete(path);
            File.Move(part, path);
            return path;
        }
        catch
        {
            TryDelete(part);
            throw;
        }
    }

    /// <summary>Deletes a file if it can; a file that is gone, locked or refused is left.</summary>
    public static void TryDelete(string path)
    {
        try { File.Delete(path); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        { Diag.Warn("Couldn't delete an update file", e); }
    }
}
