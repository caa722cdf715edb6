/*
 * Encrypts each chosen file into a temporary working copy with a key derived from a master key and
 * the file's index, uploads that copy to the transfer the service created, and returns the
 * ciphertext length and digest for completion with the plaintext name, extension, length and
 * digest for the manifest. Check and CheckRecipient are static rules run before anything is sent.
 * SendFileAsync handles one file: Tap streams hash and count bytes in the same pass as encryption,
 * and Relay turns the upload's running total into increments on the same progress callback. Free
 * disk space is checked before each working copy is created.
 */
using System.Buffers.Text;
using System.Security.Cryptography;
using ZensaVik.Contracts;
using ZensaVik.Crypto;

namespace ZensaVik.Core;

/// <summary>
/// Sends files as a ZensaVik Secure Link. Each file is encrypted with AES-256 on this PC as it streams up, so a large one is never held in memory.
/// </summary>
public sealed class SecureLinkSend
{
    /// <summary>
    /// Does the upload of each encrypted working copy for every file this instance sends.
    /// </summary>
    private readonly CloudClient cloud;
    /// <summary>
    /// Optional sink for progress lines; when it is null, Say does nothing.
    /// </summary>
    private readonly Action<string>? log;

    public SecureLinkSend(CloudClient cloud, Action<string>? log = null)
    {
        this.cloud = cloud;
        this.log = log;
    }

    /// <summary>Why these options can't be sent, or null. Kept with the send rather than in the form, so the rules can be tested.</summary>
    public static string? Check(IReadOnlyList<(string Path, long Length)> files, LinkOptions o, long maxFileBytes)
    {
        // Checks run in a fixed order and only the first problem is returned: files, then
        // recipient, then expiry, then size.
        if (files.Count == 0)
            return "Add at least one file first.";

        var recipient = CheckRecipient(o);
        if (recipient is not null)
            return recipient;

        // Days must be one of the values in LinkOptions.ExpiryDays; any other value is refused
        // here.
        if (!LinkOptions.ExpiryDays.Contains(o.Days))
            return "Choose when the link expires: 1, 2, 3, 7 or 14 days.";

        return SecureLinks.TooBig(files, maxFileBytes);
    }

    /// <summary>Why the identity check on the options can't be used, or null. For the check before up to a gigabyte goes up.</summary>
    public static string? CheckRecipient(LinkOptions o)
    {
        // Only these five check names are accepted; an unknown or empty name stops here before the
        // mobile or email is looked at.
        if (o.Check is not ("signin" or "sms" or "phone" or "signin_sms" or "photo_id"))
            return "Choose how the recipient proves who they are.";

        // When the chosen check needs a mobile, it must normalise as an Australian mobile.
        if (o.NeedsMobile && Mobile.Normalise(o.Mobile) is null)
            return "Enter the recipient's Australian mobile number for the code, e.g. 0412 345 678.";

        // For sign-in alone the mobile is optional, but one that is entered must still normalise,
        // so a wrong number is refused rather than kept.
        if (o.Check == "signin" && !string.IsNullOrWhiteSpace(o.Mobile) && Mobile.Normalise(o.Mobile) is null)
            return "That mobile number isn't an Australian mobile. Fix it, or leave it empty to read them a code by phone if they can't sign in.";

        // Every check that uses sign-in needs a usable email, whatever else it needs.
        if (IdentityChecks.UsesSignIn(o.Check) && !IsEmail(o.Email))
            return "Sign-in needs the recipient's email address: enter it at the top of this step.";

        return null;
    }

    private static bool IsEmail(string s) =>
        System.Text.RegularExpressions.Regex.IsMatch(s?.Trim() ?? "", @"^[^@\s;,]+@[^@\s;,]+\.[^@\s;,]+$");

    /// <summary>
    /// Sends <paramref name="files"/> as one secure link: the service creates the transfer, each
    /// file is encrypted under a key only the link carries and uploaded, and the sealed file list
    /// completes it. A send that fails or is cancelled after the transfer was created revokes it,
    /// so nothing uploaded stays behind. A chosen mailbox gets the link dropped in it as well.
    /// </summary>
    /// <param name="progress">Bytes done of the total: every file read once to encrypt, then its ciphertext uploaded.</param>
    /// <param name="local">What the sender typed about the recipient, for this PC's activity list and the photo ID match; never sent as text.</param>
    public async Task<SecureLinkResult> SendAsync(IReadOnlyList<string> files, LinkOptions options,
        IProgress<(long Done, long Total)>? progress, CancellationToken ct, LocalOnly? local = null, MailboxSend? mailbox = null)
    {
        var sizes = files.Select(f => new FileInfo(f).Length).ToList();
        var total = sizes.Sum() + sizes.Sum(Srf1.CiphertextLength);
        long done = 0;
        void Report(long bytes) => progress?.Report((done += bytes, total));

        var mobile = Mobile.Normalise(options.Mobile);
        Say("Creating the secure link ...");
        var created = await cloud.CreateTransferAsync(new CreateTransfer(
            sizes.Select((s, i) => new TransferFileSize(i, s)).ToList(), options.Channel, mobile, options.Days,
            options.Receipt, options.Check, string.IsNullOrWhiteSpace(options.Email) ? null : options.Email!.Trim(),
            options.StaffName, options.PhotoId), ct);
        // Half the key stays on this PC and goes only in the link's fragment; the service holds
        // the other half.
        var linkKey = RandomNumberGenerator.GetBytes(32);
        var master = TransferKeys.Master(linkKey, Base64Url.DecodeFromChars(created.ServerKeyShare), created.PublicId);
        try
        {
            var sent = new List<(CompletedFile File, ManifestFile Entry)>();
            for (var i = 0; i < files.Count; i++)
                sent.Add(await SendFileAsync(created, master, files, sizes, i, Report, ct));

            var entries = sent.Select(s => s.Entry).ToList();
            var sentFiles = entries.Select(e => new SentLinkFile(e.Index, e.Name, e.Type, e.Size,
                Convert.ToHexStringLower(Base64Url.DecodeFromChars(e.Sha256)))).ToList();
            var fileSet = FileSet.Hash(sentFiles.Select(f => f.Sha256));
            // With photo ID, the name and date of birth to expect go up only as prints keyed by
            // the link, so the service can match them without reading them.
            var prints = options.PhotoId && local is { IdName: { } idName, IdDob: { } idDob }
                ? PhotoIdFingerprint.Make(PhotoIdFingerprint.Key(linkKey, created.PublicId), idName, idDob) : null;
            var manifest = TransferKeys.EncryptManifest(master, created.PublicId, TransferKeys.ManifestJson(new Manifest(entries)));
            var completed = await cloud.CompleteTransferAsync(created.TransferId,
                new CompleteTransfer(Base64Url.EncodeToString(manifest), sent.Select(s => s.File).ToList(), fileSet, prints), ct);
            var link = completed.Link + "#" + Base64Url.EncodeToString(linkKey);

            string? to = null, mailboxProblem = null;
            if (mailbox is not null)
            {
                try
                {
                    await cloud.DeliverToMailboxAsync(created.TransferId, created.PublicId, linkKey, mailbox, ct);
                    to = mailbox.Target.PracticeName;
                }
                catch (CloudException ex)
                {
                    Diag.Warn("Couldn't drop the link in a ZensaVik mailbox", ex);
                    mailboxProblem = $"It couldn't go to {mailbox.Target.PracticeName}'s ZensaVik mailbox ({ex.Message}), so send the link another way.";
                }
            }

            var last3 = mobile is null ? null : Mobile.LastThree(mobile);
            cloud.KeepActivity(new ActivityItem("send", created.TransferId, CloudClient.Clock().UtcDateTime,
                ActivityItem.RecipientText(local, options.Email, last3), local?.Subject?.Name, local?.Subject?.Reference,
                created.ExpiresAt, "waiting", null, true, local?.CallBack, local?.IdName, local?.IdDobText));
            return new SecureLinkResult(created.TransferId, link, created.PhoneCode, created.ExpiresAt, last3,
                created.IdentityCheck ?? options.Check, options.Channel, files.Count, sizes.Sum(), created.DataUse,
                created.PublicId, sentFiles, fileSet, created.CallerReference, to, mailboxProblem);
        }
        catch
        {
            // Whatever went up is taken down again, even when the send itself was cancelled.
            try { await cloud.RevokeTransferAsync(created.TransferId, CancellationToken.None); }
            catch (Exception ex) when (ex is CloudException or HttpRequestException)
            { Diag.Warn("Couldn't remove a secure link that wasn't finished", ex); }
            throw;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(master);
        }
    }

    /// <summary>Encrypts one file into a temporary working copy and uploads it.</summary>
    /// <returns>(uploaded file, its entry for the manifest): the digest and length of the ciphertext that went up, with the digest and length of the plaintext.</returns>
    private async Task<(CompletedFile File, ManifestFile Entry)> SendFileAsync(
        CreateTransferResponse created, byte[] master, IReadOnlyList<string> files, List<long> sizes, int i,
        Action<long> report, CancellationToken ct)
    {
        var path = files[i];
        var name = Path.GetFileName(path);
        var plain = sizes[i];
        // Uploads are matched by Index, not by position in the list, so the order the service
        // returns them in doesn't matter; a file with no matching upload ends the send.
        var upload = created.Uploads.FirstOrDefault(u => u.Index == i)
            ?? throw new CloudException("The ZensaVik service didn't give an upload for every file. Try again.");

        // A fresh random name per file, opened with CreateNew below, so two sends can't share a
        // working copy.
        var temp = Path.Combine(Path.GetTempPath(), $"zensavik-link-{Guid.NewGuid():N}.srf1");
        var cipher = Srf1.CiphertextLength(plain);
        var free = FreeSpace(temp);
        // Needs room for the whole ciphertext plus 64 MiB: a file whose ciphertext is 500 MiB
        // needs 564 MiB free. When free space can't be read, the check is skipped and any write
        // error surfaces instead.
        if (free is { } space && space < cipher + 64L * 1024 * 1024)
        {
            throw new CloudException(
                $"{name} needs {Sizes.MB(cipher)} of free disk space to encrypt, " +
                $"and this PC has {Sizes.MB(space)} free. Free some space and try again.");
        }

        try
        {
            // DeleteOnClose takes the copy away when this stream closes, on any route out, so a send that fails or is cancelled can't leave another gigabyte behind.
            using var working = new FileStream(temp, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, 81920, FileOptions.Asynchronous | FileOptions.DeleteOnClose);
            using var plainHash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            using var cipherHash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);

            Say(name + "  (" + Sizes.MB(plain) + ")");
            Say("  encrypting on this PC (AES-256) ...");

            // Each file gets its own key from the master key and its index; the finally below
            // zeroes it whether encryption succeeds or throws.
            var key = TransferKeys.FileKey(master, i);
            try
            {
                using var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, FileOptions.SequentialScan | FileOptions.Asynchronous);
                // A file that changed size since it was listed would produce a file the digest doesn't match, which then fails on the service instead of here.
                if (input.Length != plain)
                {
                    throw new IOException(name + " changed while it was being sent. Start the send again.");
                }

                // Plaintext goes through one stream that counts it and feeds the plaintext digest, ciphertext goes into the working copy through another that feeds its digest.
                await Srf1.EncryptAsync(new Tap(input, plainHash, report), plain, key, new Tap(working, cipherHash, null), ct);
            }
            finally
            {
                CryptographicOperations.ZeroMemory(key);
            }

            // The length uploaded is the ciphertext's, as it sits in the working copy.
            await working.FlushAsync(ct);
            // Read only after the flush, so ciphertext still buffered in the FileStream is
            // counted.
            var length = working.Length;
            // Rewinds the copy so the upload reads it from its first byte; the FileStream itself
            // can seek, since no Tap wraps it here.
            working.Position = 0;

            Say("  uploading ...");
            var uploaded = 0L;
            await cloud.UploadFileAsync(
                created.TransferId,
                upload,
                working,
                length,
                new Relay(sent =>
                {
                    // The upload reports a running total, while report expects increments: totals
                    // of 100 then 250 report 100 then 150.
                    report(sent - uploaded);
                    uploaded = sent;
                }),
                ct);
            Say("  uploaded.");

            // The ciphertext digest is complete here because the working copy's Tap saw only the
            // bytes written during encryption, not the upload's reads.
            var sha = Base64Url.EncodeToString(cipherHash.GetHashAndReset());
            // The manifest's extension is lower case without its dot: "Scan.PDF" gives "pdf".
            return (
                new(i, length, sha),
                new(i, name, Path.GetExtension(name).TrimStart('.').ToLowerInvariant(), plain, Base64Url.EncodeToString(plainHash.GetHashAndReset())));
        }
        finally
        {
            try
            {
                if (File.Exists(temp))
                {
                    File.Delete(temp);
                }
            }
            catch (Exception warn)
            {
                // The working copy is DeleteOnClose already, so the only thing left for here is the existence check racing it, which is harmless.
                Diag.Warn("Couldn't delete a secure link working copy", warn);
            }
        }
    }

    private void Say(string line) => log?.Invoke(line);

    /// <summary>What's free on the drive <paramref name="path"/> is on, so a full drive is caught before its own write error is.</summary>
    private static long? FreeSpace(string path)
    {
        try
        {
            // The root of the full path, such as C:\ on Windows; when there is no root, null is
            // returned and the caller's space check is skipped.
            var root = Path.GetPathRoot(Path.GetFullPath(path));
            return string.IsNullOrEmpty(root) ? null : new DriveInfo(root).AvailableFreeSpace;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return null; // Unknown is not an error to report, the write is.
        }
    }

    /// <summary>The bytes of one file as they're read, and their digests as they're written, so a file is encrypted and uploaded, with its digests, in one pass.</summary>
    private sealed class Tap(Stream inner, IncrementalHash hash, Action<long>? counted) : Stream
    {
        public override bool CanRead => inner.CanRead;
        public override bool CanWrite => inner.CanWrite;
        /// <summary>
        /// Seeking is refused so every byte passes through once, in order, and the digest matches
        /// what was read or written.
        /// </summary>
        public override bool CanSeek => false;
        public override long Length => inner.Length;

        public override long Position
        {
            get => inner.Position;
            set => throw new NotSupportedException();
        }

        public override void Flush() => inner.Flush();
        public override Task FlushAsync(CancellationToken ct) => inner.FlushAsync(ct);
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();

        /// <summary>
        /// Hashes and counts only the bytes actually read, so a short final read of 10 bytes adds
        /// 10, not the buffer size.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count) =>
            Took(buffer.AsSpan(offset, inner.Read(buffer, offset, count)));

        public async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken ct = default)
        {
            var n = await inner.ReadAsync(buffer, ct);
            return Took(buffer.Span[..n]);
        }

        public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken ct) =>
            ReadAsync(buffer.AsMemory(offset, count), ct).AsTask();

        /// <summary>
        /// The write goes to the inner stream before the bytes are hashed, so a write that throws
        /// leaves them out of the digest.
        /// </summary>
        public override void Write(byte[] buffer, int offset, int count)
        {
            inner.Write(buffer, offset, count);
            Took(buffer.AsSpan(offset, count));
        }

        public async ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken ct = default)
        {
            await inner.WriteAsync(buffer, ct);
            Took(buffer.Span);
        }

        public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken ct) =>
            WriteAsync(buffer.AsMemory(offset, count), ct).AsTask();

        private int Took(ReadOnlySpan<byte> bytes)
        {
            hash.AppendData(bytes.ToArray());
            // The plaintext Tap passes report, so encryption progress is counted as bytes are
            // read; the ciphertext Tap passes null.
            counted?.Invoke(bytes.Length);
            return bytes.Length;
        }
    }

    /// <summary>
    /// Adapts the upload's IProgress&lt;long&gt; to a plain callback, so the delta logic stays in
    /// the lambda above.
    /// </summary>
    private sealed class Relay(Action<long> report) : IProgress<long>
    {
        public void Report(long value) => report(value);
    }
}
