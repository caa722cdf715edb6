/*
 * Keeps each user's own record of secure-link sends: SentLinkRecord.From builds a normalised
 * record, Add encrypts it as one JSON line and appends it to the file for its UTC month, and Find
 * reads it back. AddCodeGiven never edits a line. It finds the latest copy and appends a fuller
 * one, so the last matching line in a file is the current record. For removes the old
 * computer-wide store once per run before pointing at a folder beside the user settings file, and
 * Prune drops whole monthly files past KeepYears. SignedReceipt holds a verified receipt's parts
 * and derives its payload hash and signature text.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using ZensaVik.Contracts;

namespace ZensaVik.Core;

/// <summary>
/// One line in the store: what was sent, through what transfer, which codes were given, and the
/// last three digits of any SMS number. See SECURITY.md "Sent links".
/// </summary>
public sealed record SentLinkRecord(
    Guid TransferId,
    string PublicId,
    DateTime SentAt,
    string? Recipient,
    string? StaffName,
    string AppVersion,
    IReadOnlyList<SentLinkFile> Files,
    string FileSetSha256,
    IReadOnlyList<string>? CodesGiven = null,
    string? SmsLast3 = null)
{
    /// <summary>
    /// Blank recipient or staff names become null, and others are trimmed. A missing PublicId or
    /// FileSetSha256 becomes an empty string and missing Files an empty list. SentAt is stored in
    /// UTC and CodesGiven starts null. Of the mobile only its last three digits are kept, and only
    /// when Mobile.Normalise gives a value.
    /// </summary>
    public static SentLinkRecord From(
        SecureLinkResult link, string? recipient, string? staffName, string appVersion, DateTime sentAt,
        string? smsMobile = null) =>
        new(link.TransferId,
            link.PublicId ?? "",
            sentAt.ToUniversalTime(),
            string.IsNullOrWhiteSpace(recipient) ? null : recipient.Trim(),
            string.IsNullOrWhiteSpace(staffName) ? null : staffName.Trim(),
            appVersion,
            link.Files ?? Array.Empty<SentLinkFile>(),
            link.FileSetSha256 ?? "",
            null,
            Mobile.Normalise(smsMobile) is { } mobile ? Mobile.LastThree(mobile) : null);
}

/// <summary>
/// The computer's own record of sent links, one JSON line per send, one file per month.
/// See SECURITY.md "Sent links".
/// </summary>
public sealed class SentLinkStore(string folder, ISecretStore secrets)
{
    /// <summary>How long to keep the records, in years.</summary>
    public const int KeepYears = 7;

    /// <summary>Where the records are. One folder per person who uses the computer.</summary>
    public string Folder { get; } = folder;

    /// <summary>
    /// The folder the old one-copy-for-everyone store was at: next to the practice file.
    /// Kept here for the one-time delete of that store. Computed only - nothing reads or writes
    /// the store there.
    /// </summary>
    public static string ComputerFolder(IAppPaths paths) =>
        Path.Combine(Path.GetDirectoryName(paths.PracticeFile)!, "Sent links");

    /// <summary>
    /// Must be called before the store is used if the old computer-wide records are to be cleared.
    /// The new store's folder is not created here; Add creates it on first write.
    /// </summary>
    public static SentLinkStore For(IAppPaths paths, ISecretStore secrets)
    {
        var oldFolder = ComputerFolder(paths);

        // Once per folder per run, and safe across threads.
        lock (CleanupGate)
        {
            // HashSet.Add returns false for a folder already handled, so later calls in the same
            // process skip the delete. Paths differing only in case count as one. The delete runs
            // inside the lock, so a second thread waits rather than deleting alongside.
            if (CleanedThisRun.Add(oldFolder))
                DeleteComputerStore(oldFolder);
        }
        return new(Path.Combine(Path.GetDirectoryName(paths.UserSettingsFile)!, "Sent links"), secrets);
    }

    /// <summary>
    /// Delete the old store's records. Best effort on every step - a file that can't be deleted
    /// is left for the next run. Returns how many were deleted, for the log only.
    /// </summary>
    public static int DeleteComputerStore(string computerFolder)
    {
        string[] found;
        try
        {
            // A missing folder means nothing is left to clean, so this returns 0 without logging.
            if (!Directory.Exists(computerFolder)) return 0;
            // Only .dat files are removed. Anything else keeps the folder non-empty, so the folder
            // itself stays.
            found = Directory.GetFiles(computerFolder, "*.dat");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Diag.Warn("Couldn't look in the old computer-wide sent links folder; trying again next start", e);
            return 0;
        }

        var deleted = 0;
        var left = 0;
        foreach (var file in found)
        {
            // Each file is tried on its own, so one locked file is counted in left and the rest
            // are still deleted.
            try { File.Delete(file); deleted++; }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { left++; }
        }
        try
        {
            // Only empty - any file still there means the delete hasn't finished, and the folder's
            // gone next run once it has.
            if (!Directory.EnumerateFileSystemEntries(computerFolder).Any()) Directory.Delete(computerFolder);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }

        if (deleted > 0) Diag.Info($"Deleted {deleted} old computer-wide sent links files");
        if (left > 0) Diag.Warn($"Couldn't delete {left} old computer-wide sent links files; trying again next start");
        return deleted;
    }

    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading. The same options are used to
    /// write and to read so lines round-trip.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    // Once-per-folder guard for the old-store cleanup.
    private static readonly object CleanupGate = new();
    private static readonly HashSet<string> CleanedThisRun = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Record a send - it happened, and what went with it. See SECURITY.md.
    /// </summary>
    public void Add(SentLinkRecord record)
    {
        Directory.CreateDirectory(folder);
        // The whole record is serialised, protected for the signed-in user, and given a newline,
        // so one send is exactly one line.
        var line = secrets.ProtectForUser(JsonSerializer.Serialize(record, Json)) + Environment.NewLine;

        // Retry gently - a moment later the file is usually free. After the fifth try the error
        // goes to the caller.
        for (var tries = 1; ; tries++)
        {
            // The file is chosen by the record's own UTC month. Tries 1 to 4 wait 100, 200, 300
            // and 400 ms after an IOException. On try 5 the filter is false, so the exception
            // propagates, as do other exception types at once.
            try { File.AppendAllText(FileFor(record.SentAt.ToUniversalTime()), line, Encoding.ASCII); return; }
            catch (IOException) when (tries < 5) { Thread.Sleep(100 * tries); }
        }
    }

    /// <summary>
    /// Add one handled CodeGiven label to a send's record: a new line is written carrying the
    /// record with the label appended, and the later line wins when the record is read back.
    ///
    /// Returns false when nothing is written because there's no such record, so the caller keeps
    /// the label and waits for another chance.
    /// </summary>
    public bool AddCodeGiven(Guid transferId, DateTime sentAt, string line)
    {
        // Find gives the latest line for the transfer, so the label is added to every code already
        // recorded.
        var found = Find(transferId, sentAt);
        if (found is null) return false; // nothing written - no such record
        // A record holding ["A"] given "B" is written again as ["A", "B"]. The earlier line stays
        // in the file.
        var updated = found with { CodesGiven = found.CodesGiven is { } existing
            ? [.. existing, line]
            : new[] { line } };
        // Add files by the record's stored SentAt, so the new line lands in the same monthly file
        // as the original, after it.
        Add(updated);
        return true;
    }

    /// <summary>The record of a given send, searching the file its time falls in and the two around it.</summary>
    public SentLinkRecord? Find(Guid transferId, DateTime sentAt)
    {
        // An unspecified time is taken as UTC rather than local, so the month it falls in isn't
        // shifted by the local offset.
        if (sentAt.Kind == DateTimeKind.Unspecified) sentAt = DateTime.SpecifyKind(sentAt, DateTimeKind.Utc);
        var around = sentAt.ToUniversalTime();
        // The month of sentAt is searched first, then the one before and the one after. A time
        // near a month's edge still finds a record filed in the neighbouring month.
        foreach (var t in new[] { around, around.AddMonths(-1), around.AddMonths(1) })
        {
            var path = FileFor(t);
            if (!File.Exists(path)) continue;

            string[] lines;
            try { lines = File.ReadAllLines(path, Encoding.ASCII); }
            catch (IOException e) { Diag.Warn("Couldn't read the sent links store", e); continue; }

            SentLinkRecord? found = null;
            foreach (var stored in lines)
            {
                // Trimming drops any leftover carriage return before unprotecting. A line that
                // unprotects to nothing is skipped.
                var json = secrets.UnprotectForUser(stored.Trim());
                if (json.Length == 0) continue;
                // One bad line is skipped, not treated as the file - this record's line is there or
                // it isn't, and skipping a bad one can't find a different one.
                try
                {
                    var record = JsonSerializer.Deserialize<SentLinkRecord>(json, Json);
                    // found is overwritten on every match, so the last line for the transfer wins.
                    // That is how AddCodeGiven's appended copy replaces the original.
                    if (record?.TransferId == transferId) found = record;
                }
                catch (JsonException) { }
            }
            // The first file in search order with a match is returned, and the remaining months
            // aren't read.
            if (found is not null) return found;
        }
        return null;
    }

    /// <summary>Delete monthly files wholly older than <see cref="KeepYears"/>. Returns how many went.</summary>
    public int Prune(DateTime now)
    {
        if (!Directory.Exists(folder)) return 0;
        // The cutoff is KeepYears before now, in UTC, so it lines up with the UTC months files are
        // named by.
        var cutoff = now.ToUniversalTime().AddYears(-KeepYears);
        // Whole files go once their month is old: the month's names sort as text, so this is the
        // file BEFORE the one the cutoff falls in - and that file is kept whole.
        var oldest = cutoff.AddMonths(-1).ToString("yyyy-MM", CultureInfo.InvariantCulture);
        var deleted = 0;
        // The pattern only matches names shaped like the yyyy-MM files that FileFor makes. That
        // shape sorts in time order as plain text.
        foreach (var file in Directory.GetFiles(folder, "????-??.dat"))
        {
            // If the cutoff falls in month M, oldest names month M-1. Files named before M-1 are
            // deleted, and M-1 and later are kept.
            if (string.CompareOrdinal(Path.GetFileNameWithoutExtension(file), oldest) >= 0) continue;
            // A file that can't be deleted is logged and left for a later prune. It isn't counted.
            try { File.Delete(file); deleted++; }
            catch (IOException e) { Diag.Warn("Couldn't delete an old sent links file", e); }
        }
        return deleted;
    }

    // One file per month, deleted whole when it's wholly older than the cutoff.
    private string FileFor(DateTime utc) =>
        Path.Combine(folder, utc.ToString("yyyy-MM", CultureInfo.InvariantCulture) + ".dat");
}

#if false // Kept out of the build: SignedReceipt in Receipts.cs is the copy built.
/// <summary>
/// A receipt that verified against the built-in key - the proof the server sent this send, and
/// exactly what was signed. Two views of the same thing: the payload as the validator read it, and
/// the signed bytes those fields came out of (for the export's verbatim copy of the JWS).
/// </summary>
public sealed record SignedReceipt(
    string Jws,
    string Alg, string Typ, string Kid,
    byte[] SignedBytes,
    byte[] PayloadBytes,
    ReceiptPayload Payload,
    byte[] Signature)
{
    /// <summary>SHA-256 of the payload bytes, lower-case hex (the log's PayloadSha256).</summary>
    public string PayloadSha256 => Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(PayloadBytes));

    /// <summary>The signature exactly as it travels in the JWS's third segment.</summary>
    public string SignatureText => Jws[(Jws.LastIndexOf('.') + 1)..];
}
#endif
