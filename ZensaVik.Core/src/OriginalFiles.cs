/*
 * Works out, off the UI thread, which sent originals may be offered for deletion, then deletes
 * only the ticked ones and reports on each. Plan walks the sent list once and skips blank paths,
 * repeated paths and paths under the app's own folders. It runs Check on each remaining file and
 * builds offers that carry a state, an in-use flag, a name and a short folder. Remove takes those
 * offers and the ticked set, runs Check again on each ticked offer, deletes through the deleter
 * and confirms with a second Stat. It returns one result per offer, and RecordLine and Summary
 * turn those results into text through Detail.
 */
using ZensaVik.Contracts;
namespace ZensaVik.Core;

/// <summary>Deleting the original files once a send has gone through.</summary>
/// <remarks>
/// This deletion does not go to the Recycle Bin and cannot be undone. <see cref="Plan"/> and
/// <see cref="Remove"/> take the file system as an argument so that tests can say what is there
/// without touching a disk.
/// </remarks>
public static class OriginalFiles
{
    /// <summary>The dialog's title.</summary>
    public const string Title = "Delete the original files from this PC?";
    /// <summary>The dialog's explanation under the title.</summary>
    public const string Explain = "They've been sent. Check they're in your practice software first.";
    /// <summary>Said once, in the dialog.</summary>
    public const string Warning = "Deleted for good. They don't go to the Recycle Bin and can't be restored.";

    /// <summary>The button.</summary>
    public const string DeleteText = "Delete for good";
    /// <summary>The setting, as Options shows it.</summary>
    public const string SettingText = "After sending, ask about deleting the original files";
    /// <summary>The line that explains the setting.</summary>
    public const string SettingLine = "Deleted for good, not to the Recycle Bin. Off: they're kept.";

    /// <summary>Why a file is kept rather than deleted, for the dialog and the log. Lower case, so a note can begin with it.</summary>
    public const string Gone = "already gone";
    public const string NotTicked = "not ticked";
    public const string InUse = "open in another program";
    /// <summary>
    /// NotDeleted also covers a deleter that reports failure without a Problem, and a file that is
    /// still there after a reported deletion.
    /// </summary>
    public const string NotDeleted = "couldn't be deleted";

    /// <summary>What to say about a file that is not being offered, in a place that wants a sentence rather than a state.</summary>
    public static string Reason(OriginalState s) => s switch
    {
        OriginalState.Missing => Gone,
        OriginalState.Changed => "changed since it was sent",
        OriginalState.NetworkDrive => "on a network drive (others may need it)",
        OriginalState.Unreadable => "ZensaVik couldn't check it",
        _ => "",
    };

    /// <summary>
    /// Only NetworkDrive reads differently here, dropping the bracketed part, so that a result line
    /// stays short; every other state falls through to Reason.
    /// </summary>
    private static string Short(OriginalState s) => s == OriginalState.NetworkDrive ? "on a network drive" : Reason(s);

    /// <summary>Ask? Only after a send that went through, and only if the setting is on and there is something to ask about.</summary>
    public static bool ShouldAsk(SendOutcome outcome, bool settingOn, IReadOnlyList<OriginalOffer> offers) =>
        outcome == SendOutcome.Sent && settingOn && offers.Any(o => o.Offered);

    /// <summary>What to say about each original, gathered off the UI thread and handed over.</summary>
    public static IReadOnlyList<OriginalOffer> Plan(IReadOnlyList<SentOriginal> sent,
        IReadOnlyList<string> ownFolders, IOriginalFileSystem fs,
        IReadOnlyList<(string Path, string Name)>? known = null)
    {
        // Repeats are found on the normalised path and ignore case, so "C:\Data\a.pdf" and
        // "c:/data/a.pdf" give one offer, the first of them.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var offers = new List<OriginalOffer>();
        foreach (var s in sent)
        {
            if (string.IsNullOrWhiteSpace(s.Path) || !seen.Add(Normal(s.Path))) continue;
            if (ownFolders.Any(f => IsUnder(s.Path, f))) continue; // the app's own folders hold no originals.
            var (state, inUse) = Check(s, fs);
            // The name and folder text are worked out here, so the dialog needs nothing more from
            // the file system to show the list.
            offers.Add(new OriginalOffer(s, Name(s.Path), ShortFolder(s.Path, known), state, inUse));
        }
        return offers;
    }

    /// <summary>
    /// Deletes what was ticked and was offered, and says what became of each original.
    /// Nothing it was not asked about can go: not what was not offered, not what was offered but
    /// nobody ticked, not what has changed or gone since, and not one another program has open.
    /// Each of those is checked again now, because the dialog can stay open for a while.
    /// </summary>
    public static IReadOnlyList<OriginalResult> Remove(IReadOnlyList<OriginalOffer> offers,
        ISet<string> ticked, IOriginalFileSystem fs, IOriginalDeleter deleter)
    {
        var results = new List<OriginalResult>();
        foreach (var o in offers)
        {
            string path = o.Sent.Path;
            OriginalResult Kept(string reason) => new(path, o.Name, Deleted: false, reason);

            // An original that was never offered keeps its planned state, and Missing becomes Gone
            // so that Detail counts it apart from the kept ones.
            if (!o.Offered) { results.Add(Kept(o.State == OriginalState.Missing ? Gone : Short(o.State))); continue; }
            // The lookup uses the ticked set's own comparer against the path exactly as it was
            // sent.
            if (!ticked.Contains(path)) { results.Add(Kept(NotTicked)); continue; }

            var (state, inUse) = Check(o.Sent, fs);
            // For example, a file edited while the dialog was open has a new size or write time,
            // so Check now gives Changed and the file is kept as "changed since it was sent".
            if (state != OriginalState.Offered) { results.Add(Kept(state == OriginalState.Missing ? Gone : Short(state))); continue; }
            if (inUse) { results.Add(Kept(InUse)); continue; }

            DeleteOutcome outcome;
            // A failure comes back as a result rather than an exception, so the files after it
            // are still dealt with and the log has something to show for each.
            try { outcome = deleter.Delete(path); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Diag.Warn("Deleting an original failed", ex);
                outcome = new DeleteOutcome(false, NotDeleted);
            }
            // The deleter's word alone is not taken: only a file that Stat no longer finds counts
            // as deleted.
            if (outcome.Deleted && fs.Stat(path).HasValue)
                // a file that answers a second look was not deleted.
                outcome = new DeleteOutcome(false, NotDeleted);
            // A failure that names no Problem is reported as NotDeleted, so every kept file has a
            // reason.
            results.Add(outcome.Deleted ? new OriginalResult(path, o.Name, true, null) : Kept(outcome.Problem ?? NotDeleted));
        }
        return results;
    }

    /// <summary>The line for the send's record.</summary>
    public static string RecordLine(IReadOnlyList<OriginalResult> results) =>
        $"Originals deleted from this PC: {results.Count(r => r.Deleted)} of {results.Count}" + Detail(results);

    /// <summary>The line the dialog shows when it is done.</summary>
    public static string Summary(IReadOnlyList<OriginalResult> results) =>
        $"Deleted {results.Count(r => r.Deleted)} of {results.Count} for good" + Detail(results) + ".";

    // The kept ones are grouped by reason; the ones already gone are counted on their own.
    private static string Detail(IReadOnlyList<OriginalResult> results)
    {
        // A null reason is grouped as NotDeleted. For example, 2 deleted, 1 not ticked, 1 in use
        // and 1 gone give 2 groups, so Detail returns " (2 kept: 1 not ticked, 1 open in another
        // program; 1 already gone)".
        var kept = results.Where(r => !r.Deleted && r.Reason != Gone).GroupBy(r => r.Reason ?? NotDeleted).ToList();
        int gone = results.Count(r => !r.Deleted && r.Reason == Gone);
        var bits = new List<string>();
        // With a single reason the count is not repeated inside the group, as in "3 kept: not
        // ticked".
        if (kept.Count == 1) bits.Add($"{kept[0].Count()} kept: {kept[0].Key}");
        else if (kept.Count > 1) bits.Add($"{kept.Sum(g => g.Count())} kept: " + string.Join(", ", kept.Select(g => $"{g.Count()} {g.Key}")));
        if (gone > 0) bits.Add($"{gone} {Gone}");
        // When every file was deleted there is nothing to add, and the line ends at the count.
        return bits.Count == 0 ? "" : " (" + string.Join("; ", bits) + ")";
    }

    // A file that cannot be checked is reported as Unreadable and is not offered.
    private static (OriginalState State, bool InUse) Check(SentOriginal s, IOriginalFileSystem fs)
    {
        // Any of the four caught exception types, raised by the path test or by any file system
        // call, makes the file Unreadable, so a path that cannot be judged is never offered.
        try
        {
            // The path itself settles UNC, device and odd paths without asking the file system;
            // only a plain drive-letter path reaches fs.Drive.
            var kind = PathKind(s.Path) ?? fs.Drive(s.Path);
            if (kind == DriveKind.Network) return (OriginalState.NetworkDrive, false);
            if (kind == DriveKind.Unknown) return (OriginalState.Unreadable, false);
            // A null from Stat means nothing is there now, so the file counts as Missing.
            if (fs.Stat(s.Path) is not var (size, write)) return (OriginalState.Missing, false);
            // refuse unless it is the file that went out: another file of the same name will not do.
            if (size != s.Size || write != s.WriteUtc) return (OriginalState.Changed, false);
            // a file another program has open is still offered, marked as in use, and Remove refuses it.
            return fs.Lock(s.Path) switch
            {
                FileLock.InUse => (OriginalState.Offered, true),
                FileLock.NoAccess => (OriginalState.Unreadable, false),
                _ => (OriginalState.Offered, false),
            };
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException) { return (OriginalState.Unreadable, false); }
    }

    /// <summary>What a path says about itself, independent of any file system.</summary>
    /// <remarks>
    /// <see langword="null"/> means the path alone does not settle it: the drive at the start of a
    /// plain <c>C:\…</c> has to be asked about.
    /// </remarks>
    public static DriveKind? PathKind(string path)
    {
        // Forward slashes are treated as backslashes, so "C:/Data/a.pdf" is judged like
        // "C:\Data\a.pdf".
        string p = path.Replace('/', '\\');
        // UNC has to be said first: "\\?\UNC\server\share" begins with "\\?\", and would otherwise
        // be stripped to "UNC\server\share", which is no path there is.
        if (p.StartsWith(@"\\?\UNC\", StringComparison.OrdinalIgnoreCase)) return DriveKind.Network;
        // The long-path prefix is stripped so that "\\?\C:\Data\a.pdf" is then judged as
        // "C:\Data\a.pdf". By the same test, "\\server\share\a.pdf" is Network, "D:\a.pdf" gives
        // null, and "C:a.pdf" or "C:\x\..\y" is Unknown.
        if (p.StartsWith(@"\\?\", StringComparison.Ordinal)) p = p[4..];
        else if (p.StartsWith(@"\\.\", StringComparison.Ordinal)) return DriveKind.Unknown; // a device, not a file at all.
        else if (p.StartsWith(@"\\", StringComparison.Ordinal)) return DriveKind.Network;
        // Only a plain "C:\…" is left to the drive (or, where the system's own paths start at "/",
        // a rooted one); one that climbs with "\..\" is not.
        return (p.Length >= 3 && char.IsAsciiLetter(p[0]) && p[1] == ':' && p[2] == '\\' || Path.DirectorySeparatorChar == '/' && path.StartsWith("/", StringComparison.Ordinal)) && !p.Contains(@"\..\", StringComparison.Ordinal) ? null : DriveKind.Unknown;
    }

    /// <summary>
    /// Where a path is kept, by a nickname for the few places under it that have one and the
    /// folder's name for the rest.
    /// </summary>
    /// <remarks>
    /// The longest known folder the path is under gives the nickname. Otherwise a long path is
    /// shortened to its first part and its last two.
    /// </remarks>
    public static string ShortFolder(string path, IReadOnlyList<(string Path, string Name)>? known = null)
    {
        // The text worked on is what Win.Folder gives for the path, or the path itself when that
        // is null.
        string p = Win.Folder(path.Replace('/', '\\')) ?? path;
        // The longest path is tried first so that a nested known folder wins. With known folders
        // "C:\Data" and "C:\Data\Scans", the path "C:\Data\Scans\Ward" takes the name given to
        // "C:\Data\Scans".
        foreach (var (folderPath, name) in (known ?? []).OrderByDescending(k => k.Path.Length))
        {
            if (Win.Same(p, folderPath)) return name;
            // The slice skips the folder and its separator. With "C:\Data" named Home,
            // "C:\Data\Scans\Ward" becomes "Home\Scans\Ward".
            if (IsUnder(p, folderPath)) return name + @"\" + Normal(p)[(Normal(folderPath).Length + 1)..];
        }
        // Empty pieces are dropped, so doubled or trailing backslashes do not count as parts.
        var parts = p.TrimEnd('\\').Split('\\', StringSplitOptions.RemoveEmptyEntries);
        // For a share, "\\srv\share\a\b\c" has 5 parts and becomes "\\srv\…\b\c", while 3 parts or
        // fewer are shown whole.
        if (p.StartsWith(@"\\", StringComparison.Ordinal))
            return parts.Length > 3 ? @"\\" + parts[0] + @"\…\" + string.Join(@"\", parts.AsSpan()[^2..].ToArray()) : @"\\" + string.Join(@"\", parts);
        // A bare drive such as "C:\" leaves the single part "C:", and the backslash is put back.
        if (parts.Length == 1) return parts[0] + @"\";
        // "C:\a\b\c\d" has 5 parts and becomes "C:\…\c\d"; "C:\a\b" is shown as it is.
        return parts.Length > 3 ? parts[0] + @"\…\" + string.Join(@"\", parts.AsSpan()[^2..].ToArray()) : string.Join(@"\", parts);
    }

    public static string Name(string path)
    {
        string p = path.Replace('/', '\\');
        // Only the last backslash-separated piece is kept, so a path that ends in a backslash
        // gives an empty name and one with no separator is returned whole.
        int i = p.LastIndexOf('\\');
        return i < 0 ? p : p[(i + 1)..];
    }

    /// <summary>Is the path inside the folder? A file chosen from ZensaVik's own receiving folder is not an original to be deleted.</summary>
    public static bool IsUnder(string path, string folder)
    {
        // An empty folder, or one that normalises to empty such as "\", matches nothing.
        string dir = Normal(folder);
        // The added separator stops "C:\Data2\a.pdf" from counting as under "C:\Data", and the
        // folder itself is not under itself.
        return dir.Length > 0 && Normal(path).StartsWith(dir + @"\", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Trailing separators are trimmed, so "C:\" becomes "C:" and comparisons can always add
    /// exactly one backslash.
    /// </summary>
    private static string Normal(string p) => p.Replace('/', '\\').TrimEnd('\\');
}
