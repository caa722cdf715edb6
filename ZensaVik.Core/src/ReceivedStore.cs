/*
 * Stores records as encrypted lines in month files named after the month of each record's At time.
 * Add serialises a record to JSON, has ISecretStore protect it and appends it as one line. Read
 * reverses that for one file. ForRequest, FilesAround and Requests gather records from a window of
 * months or from a cutoff month onward. Prune deletes month files by comparing their names with a
 * cutoff string, and lookups find a record only if it sits in one of the months they search.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace ZensaVik.Core;

/// <summary>
/// The received records (spec §7.2). They are kept in the "Received records" folder beside the user settings, with one file per calendar month (yyyy-MM.dat). Each line is one record, encrypted for the user. Records are held for seven years (spec §8.7), and pruning removes whole month files that are older than that.
/// </summary>
public sealed class ReceivedStore
{
    /// <summary>Records are held for seven years (spec §8.7).</summary>
    public const int KeepYears = 7;

    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading, so Add and Read must share
    /// these options for lines to round-trip.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private string folder;
    private ISecretStore secrets;

    public ReceivedStore(string folder, ISecretStore secrets)
    {
        this.folder = folder;
        this.secrets = secrets;
    }

    public string Folder => folder;

    public static ReceivedStore For(IAppPaths paths, ISecretStore secrets)
        => new(Path.Combine(Path.GetDirectoryName(paths.UserSettingsFile)!, "Received records"), secrets);

    /// <summary>
    /// Invariant "yyyy-MM" gives a four-digit year and a two-digit month, so ordinal comparison of
    /// file names follows time order, which Requests and Prune depend on.
    /// </summary>
    private string FileFor(DateTime utc) => Path.Combine(folder, utc.ToString("yyyy-MM", CultureInfo.InvariantCulture) + ".dat");

    /// <summary>Appends the encrypted record to its month's file. An IO failure, such as a momentary lock, is retried a few times with a growing pause. After that, the write fails.</summary>
    public void Add(ReceivedRecord record)
    {
        Directory.CreateDirectory(folder);
        var line = secrets.ProtectForUser(JsonSerializer.Serialize(record, Json)) + Environment.NewLine;
        // Attempts 1 to 4 that throw IOException sleep 100, 200, 300 and 400 ms; on attempt 5 the
        // filter is false and the exception propagates.
        for (var tried = 1; ; tried++)
        {
            try { File.AppendAllText(FileFor(record.At), line, Encoding.ASCII); return; }
            catch (IOException) when (tried < 5) { Thread.Sleep(100 * tried); }
        }
    }

    /// <summary>Reads one month's file line by line. If the file can't be read, that goes to the log and nothing is returned. A line that can't be read is skipped.</summary>
    private IEnumerable<ReceivedRecord> Read(string path)
    {
        string[] lines;
        // Read is an iterator, so the file is opened only when the caller enumerates, and an
        // IOException ends the sequence after the warning.
        try { lines = File.ReadAllLines(path, Encoding.ASCII); }
        catch (IOException ex) { Diag.Warn("Couldn't read the received records", ex); yield break; }
        foreach (var line in lines)
        {
            // A line that trims or unprotects to empty text is skipped.
            var json = secrets.UnprotectForUser(line.Trim());
            if (json.Length == 0) continue;
            ReceivedRecord? record = null;
            // Malformed JSON leaves record null, so the line is dropped without a warning.
            try { record = JsonSerializer.Deserialize<ReceivedRecord>(json, Json); } catch (JsonException) { }
            if (record is not null) yield return record;
        }
    }

    /// <summary>What was recorded on one request: the first request record, then the latest record of each file. The files read are the month the request was created in, the month before it and the two months after it. A creation time of unspecified kind is taken as UTC.</summary>
    public IReadOnlyList<ReceivedRecord> ForRequest(Guid requestId, DateTime createdAt)
    {
        // Unspecified times are relabelled UTC so ToUniversalTime leaves them unchanged, while
        // Local times are shifted and can move into the neighbouring month.
        var month = DateTime.SpecifyKind(createdAt, createdAt.Kind == DateTimeKind.Unspecified ? DateTimeKind.Utc : createdAt.Kind).ToUniversalTime();
        var records = new List<ReceivedRecord>();
        foreach (var when in new[] { month.AddMonths(-1), month, month.AddMonths(1), month.AddMonths(2) })
        {
            var path = FileFor(when);
            if (File.Exists(path)) records.AddRange(Read(path).Where(r => r.RequestId == requestId));
        }
        // Months are read oldest first, so Take(1) keeps the earliest request record, and Last
        // keeps the most recently appended record per file, so a file logged "mismatch — not
        // saved" and then "valid" shows "valid".
        return [.. records.Where(r => r.Kind == ReceivedRecord.RequestKind).Take(1),
                .. records.Where(r => r.Kind == ReceivedRecord.FileKind).GroupBy(r => r.FileId).Select(g => g.Last())];
    }

    /// <summary>Every file record from the month of <paramref name="when"/>, the month before it and the month after it.</summary>
    public IReadOnlyList<ReceivedRecord> FilesAround(DateTime when)
    {
        var at = when.ToUniversalTime();
        var records = new List<ReceivedRecord>();
        foreach (var when2 in new[] { at.AddMonths(-1), at, at.AddMonths(1) })
        {
            var path = FileFor(when2);
            if (File.Exists(path)) records.AddRange(Read(path).Where(r => r.Kind == ReceivedRecord.FileKind));
        }
        return records;
    }

    /// <summary>Every request recorded since <paramref name="sinceUtc"/>, newest first. Each entry gives the request's id, its earliest record time, what document it was for and how many distinct files were received on it.</summary>
    public IReadOnlyList<(Guid RequestId, DateTime CreatedAt, string? DocumentType, int Files)> Requests(DateTime sinceUtc)
    {
        if (!Directory.Exists(folder)) return [];
        // The month filter is coarse, taking the whole month of sinceUtc, and the Where clause
        // below then trims to the exact time.
        var cut = sinceUtc.ToUniversalTime().ToString("yyyy-MM", CultureInfo.InvariantCulture);
        return [.. Directory.GetFiles(folder, "????-??.dat").Where(f => string.CompareOrdinal(Path.GetFileNameWithoutExtension(f), cut) >= 0)
            .SelectMany(Read)
            .GroupBy(r => r.RequestId)
            .Where(g => g.Any(r => r.Kind == ReceivedRecord.RequestKind))
            .Select(g => (RequestId: g.Key, CreatedAt: g.Min(r => r.At), DocumentType: g.FirstOrDefault(r => r.Kind == ReceivedRecord.RequestKind)?.DocumentType,
                Files: g.Where(r => r.Kind == ReceivedRecord.FileKind).Select(r => r.FileId).Distinct().Count()))
            .Where(x => x.CreatedAt >= sinceUtc.ToUniversalTime())
            .OrderByDescending(x => x.CreatedAt)];
    }

    /// <summary>Removes month files that are more than seven years and a month old. If a file can't be deleted, that goes to the log and the file is skipped.</summary>
    public int Prune(DateTime now)
    {
        if (!Directory.Exists(folder)) return 0;
        // If now is in month 6 of year Y, cut is month 5 of year Y−7, so month 4 of that year is
        // deleted and month 5 is kept.
        var cut = now.ToUniversalTime().AddYears(-KeepYears).AddMonths(-1).ToString("yyyy-MM", CultureInfo.InvariantCulture);
        var removed = 0;
        foreach (var path in Directory.GetFiles(folder, "????-??.dat"))
            if (string.CompareOrdinal(Path.GetFileNameWithoutExtension(path), cut) < 0)
            {
                // removed counts only files actually deleted.
                try { File.Delete(path); removed++; }
                catch (IOException ex) { Diag.Warn("Couldn't delete old received records", ex); }
            }
        return removed;
    }
}
