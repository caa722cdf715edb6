/*
 * Covers two file-handling tests on the Windows platform classes. The first seals a small PDF the
 * way an inbox upload arrives: the content is encrypted with a key derived from a random file key
 * and the request and file ids, the metadata is encrypted under the same file key, and the file
 * key is wrapped to the staff encryption public key. Received.CollectAsync then takes that entry
 * through a handler that returns the ciphertext. It must save exactly the plaintext, alone in its
 * folder. The second test plans removal of two originals, changes one of them, and expects only
 * the untouched one to be deleted.
 */
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ZensaVik.Contracts;
using ZensaVik.Core;
using ZensaVik.Crypto;
using ZensaVik.Platform.Windows;

namespace ZensaVik.Tests.Platform;

public class FilesTests
{
    /// <summary>Answers every request with the one sealed file.</summary>
    sealed class OneFile(byte[] body) : HttpMessageHandler
    {
        /// <summary>
        /// The reply ignores the request URL, so the download address in the inbox entry only needs
        /// to be well formed.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
            Task.FromResult(new HttpResponseMessage(System.Net.HttpStatusCode.OK) { Content = new ByteArrayContent(body) });
    }

    [Fact]
    public async Task A_collected_file_is_saved_in_the_received_folder_with_nothing_beside_it()
    {
        var staff = WindowsPlatform.StaffKeys;
        // Reuses this user's staff key if one exists. The wrap below needs its EncPublicKey.
        var staffKey = staff.Current() ?? staff.Create();
        var content = Encoding.ASCII.GetBytes("%PDF-1.4\n% a referral letter\n%%EOF\n");
        var fileKey = RandomNumberGenerator.GetBytes(32);
        var requestId = Ids.NewRequestPublicId();
        var fileId = Guid.NewGuid();
        var keyId = Guid.NewGuid();
        using var sealedFile = new MemoryStream();
        // The request id and the file id in "D" form are passed the same way to every RequestKeys
        // call here, because collection derives the keys again from those same values.
        await Srf1.EncryptAsync(new MemoryStream(content), content.Length, RequestKeys.ContentKey(fileKey, requestId, fileId.ToString("D")), sealedFile);
        var ciphertext = sealedFile.ToArray();
        // The metadata carries the SHA-256 of the plaintext. The inbox entry below carries the
        // hash of the ciphertext instead.
        var meta = JsonSerializer.SerializeToUtf8Bytes(new FileMeta("referral.pdf", "pdf", content.Length, Base64Url.EncodeToString(SHA256.HashData(content))));
        var wrap = RequestKeys.Wrap(fileKey, requestId, fileId.ToString("D"), keyId.ToString("D"), staffKey.EncPublicKey);
        var inbox = new InboxFile(Guid.NewGuid(), requestId, fileId, "referral", DateTime.UtcNow, ciphertext.Length,
            Base64Url.EncodeToString(SHA256.HashData(ciphertext)),
            Base64Url.EncodeToString(RequestKeys.EncryptMeta(fileKey, requestId, fileId.ToString("D"), meta, RandomNumberGenerator.GetBytes(12))),
            new FileKeyWrapDto(Base64Url.EncodeToString(wrap.EphemeralPublicKey), Base64Url.EncodeToString(wrap.Nonce), Base64Url.EncodeToString(wrap.WrappedKey)),
            "http://127.0.0.1/v1/inbox/files/" + fileId);

        // 1 << 20 is 1,048,576. The ["pdf"] list matches the type written into the metadata.
        var result = await Received.CollectAsync(inbox, 1 << 20, staff, keyId, WindowsPlatform.ReceivedFiles, "Platform test",
            ["pdf"], new OneFile(ciphertext), DateTime.Today, CancellationToken.None);

        Assert.Null(result.Problem);
        try
        {
            Assert.StartsWith(WindowsPlatform.ReceivedFiles.Folder, result.SavedPath);
            Assert.Equal(content, File.ReadAllBytes(result.SavedPath!));
            // The folder holding the saved file must contain nothing else, so no temporary or side
            // files are left behind.
            Assert.Equal([result.SavedPath], Directory.GetFiles(Path.GetDirectoryName(result.SavedPath)!));
        }
        finally { Directory.Delete(Path.GetDirectoryName(result.SavedPath)!, true); }
    }

    [Fact]
    public void A_ticked_original_is_deleted_and_one_changed_since_it_was_sent_is_kept()
    {
        var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "zv-originals-" + Guid.NewGuid().ToString("N"))).FullName;
        var sent = Path.Combine(folder, "scan.pdf");
        var changed = Path.Combine(folder, "notes.pdf");
        File.WriteAllText(sent, "scan");
        File.WriteAllText(changed, "notes");
        var files = new WindowsOriginalFiles();
        // Records each file's size and write time as they were when sent. The value is null! if
        // Stat gives nothing.
        SentOriginal AsSent(string path) => files.Stat(path) is var (size, written) ? new(path, size, written) : null!;

        var offers = OriginalFiles.Plan([AsSent(sent), AsSent(changed)], [], files);
        Assert.All(offers, o => Assert.True(o.Offered));
        // Appending after the plan changes the size from what was recorded, so the file no longer
        // matches its offer.
        File.AppendAllText(changed, " and more");
        // Both paths are ticked. The results follow the order of the offers, so index 0 is the
        // unchanged scan.
        var results = OriginalFiles.Remove(offers, new HashSet<string> { sent, changed }, files, new WindowsOriginalDeleter());

        Assert.True(results[0].Deleted);
        Assert.False(File.Exists(sent));
        Assert.False(results[1].Deleted);
        Assert.True(File.Exists(changed));
        Directory.Delete(folder, true);
    }
}
