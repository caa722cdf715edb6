/*
 * Finds files on this PC that can be deleted, deletes the ones chosen, and words the result for
 * the user and the log. Find gathers three kinds of item: files kept for finished transfers, files
 * in Received that no open transfer refers to, and sent originals that OriginalFiles.Plan offers.
 * CleanUp takes the chosen items, sends each to the deleter for its kind, and returns one outcome
 * per item. Summary and LogLine read those outcomes. Due and Notice decide from the last clean-up
 * time whether to remind the user, and Age and Size format values for display.
 */
namespace ZensaVik.Core;

using ZensaVik.Contracts;

/// <summary>
/// An item in the Clean up files window — something on this PC the user can choose to delete.
/// </summary>
public enum HygieneKind
{
    /// <summary>A finished records transfer and the files this PC kept for it.</summary>
    Transfer,
    /// <summary>A file in the Received folder that no transfer accounts for.</summary>
    Received,
    /// <summary>A sent original the system we sent from still holds.</summary>
    Original,
}

#if false // Kept out of the build: the fuller HygieneItem, HygieneOutcome and HygieneScan are in HygieneRecords.cs.
/// <param name="Kind">What the item is.</param>
/// <param name="Name">What it is called, as shown.</param>
/// <param name="Where">Where it sits, as shown.</param>
/// <param name="AtUtc">When it finished — when the transfer started, when the copy was written, when the original was sent.</param>
/// <param name="Size">What removing it frees, in bytes.</param>
/// <param name="Paths">Every file deleting this removes.</param>
/// <param name="TransferId">The transfer this is, for a kind that is one; null otherwise.</param>
/// <param name="Original">The file this removes, for <see cref="HygieneKind.Original"/>; null otherwise.</param>
public sealed record HygieneItem(HygieneKind Kind, string Name, string Where, DateTime AtUtc, long Size,
    IReadOnlyList<string> Paths, Guid? TransferId, SentOriginal? Original);

/// <param name="Removed">Whether the item is gone.</param>
/// <param name="Deleted">How many files were removed.</param>
/// <param name="Reason">Why the item stayed; null when the item went cleanly.</param>
public sealed record HygieneOutcome(HygieneItem Item, bool Removed, int Deleted, string? Reason);

/// <param name="Items">Everything, soonest first.</param>
/// <param name="Played">Sent originals that were not offered for deletion.</param>
public sealed record HygieneScan(IReadOnlyList<HygieneItem> Items, IReadOnlyList<SentOriginal> Played);
#endif

/// <summary>Deletes files the practice has no further use for.</summary>
public static class DataHygiene
{
    public const string Title = "Clean up files to reduce your exposure in a breach";
    public const string Explain =
        "Check each one is in your practice software first. " +
        "Clean up deletes it for good, not to the Recycle Bin.";
    public const string Warning =
        "They're deleted for good. They don't go to the Recycle Bin and can't be restored.";
    public const string MenuText = "Clean up files...";

    /// <summary>The reason given for an item that stayed.</summary>
    public const string CouldNot = "couldn't be deleted";

    /// <summary>How long after the last clean-up another one is due.</summary>
    public static readonly TimeSpan Every = TimeSpan.FromDays(30);

    /// <param name="transfers">The transfers this PC knows of, finished or not.</param>
    /// <param name="finished">Which of those the server counts as over. Null when that couldn't be read, and then no transfer is offered.</param>
    /// <param name="kept">Originals the system we sent from held, passed in rather than read here.</param>
    /// <param name="known">The staff known to the practice, passed on to the original files.</param>
    public static HygieneScan Find(
        HygieneFolders folders,
        IReadOnlyList<RecordsTransferLocal> transfers,
        ISet<Guid>? finished,
        IReadOnlyList<KeptOriginal> kept,
        IOriginalFileSystem fs,
        IReadOnlyList<string> ownFolders,
        IReadOnlyList<(string SenderGuid, string SenderLogin)>? known = null)
    {
        var items = new List<HygieneItem>();
        // Holds the full path of every file referenced by any transfer not yet cleaned, finished
        // or not, so that the Received scan skips those files; matching ignores case, as Windows
        // paths do.
        var kept_ = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // A transfer that has already been cleaned is skipped here, so its files no longer keep
        // matching Received files out of the list.
        foreach (var t in transfers.Where(t => t.CleanedAt == null))
        {
            var paths = TransferPaths(t).ToList();
            // The paths are recorded before the finished check, so a transfer still in progress
            // keeps its files off the Received list.
            foreach (var p in paths) kept_.Add(Full(p));

            // When finished is null the expression is null rather than true, so no transfer is
            // offered while the server's statuses are unknown.
            if (finished?.Contains(t.TransferId) != true) continue;

            // Only files that exist now, sit under the hygiene roots and are not reached through a
            // link are kept, with duplicates removed; these are the files deleted and the files
            // whose sizes are summed.
            var inside = paths.Where(p => Inside(p, folders.Roots)).Distinct(StringComparer.OrdinalIgnoreCase)
                              .Where(File.Exists).ToList();

            // Names each of Records and Received that holds at least one of those files, giving
            // for example "Records and Received", or an empty string when neither does.
            var where = string.Join(" and ",
                new[] { (folders.Records, "Records"), (folders.Received, "Received") }
                    .Where(f => inside.Any(p => Inside(p, new[] { f.Item1 }))).Select(f => f.Item2));
            items.Add(new HygieneItem(HygieneKind.Transfer,
                t.PatientName.Length > 0 ? t.PatientName : "Records transfer", where,
                Utc(t.CreatedAt), inside.Sum(Bytes), inside, t.TransferId, null));
        }

        // Files in Received that no transfer accounts for.
        foreach (var f in FilesUnder(folders.Received))
        {
            // Both sides are compared as full paths, so a transfer that stored a relative or
            // differently formed path still claims its file.
            if (kept_.Contains(Full(f))) continue;

            var info = new FileInfo(f);
            var rel = Path.GetRelativePath(folders.Received, info.DirectoryName!);
            // A file directly in Received shows "Received"; a file in subfolder x/y shows
            // "Received\x\y", with backslashes whatever the platform's separator.
            var where = rel == "." ? "Received"
                : "Received\\" + rel.Replace(Path.DirectorySeparatorChar, '\\');
            items.Add(new HygieneItem(HygieneKind.Received, info.Name, where, info.LastWriteTimeUtc,
                info.Length, new[] { info.FullName }, null, null));
        }

        // The originals the system we sent from holds.
        var sent = new List<SentOriginal>();
        // Maps each original's path to the SentAt of the last entry for that path in kept's order;
        // the lookup below uses the path as Plan returns it.
        var age = kept.GroupBy(k => k.File.Path, StringComparer.OrdinalIgnoreCase)
                      .ToDictionary(g => g.Key, g => g.Last().SentAt, StringComparer.OrdinalIgnoreCase);
        foreach (var f in OriginalFiles.Plan(kept.Select(k => k.File).ToList(), ownFolders, fs, known))
        {
            // Changed or Missing originals go to the Stale list rather than Items; in any other state
            // an original is listed only when Plan marks it Offered.
            if (f.State is OriginalState.Changed or OriginalState.Missing)
                sent.Add(f.Sent);
            else if (f.Offered)
                items.Add(new HygieneItem(HygieneKind.Original, f.Name, f.Folder,
                    Utc(age[f.Sent.Path]), f.Sent.Size, new[] { f.Sent.Path }, null, f.Sent));
        }

        // Oldest first by AtUtc, with ties broken by name ignoring case, so the order stays stable
        // between scans.
        return new HygieneScan(
            items.OrderBy(i => i.AtUtc).ThenBy(i => i.Name, StringComparer.OrdinalIgnoreCase).ToList(),
            sent);
    }

    /// <summary>Deletes what was chosen and says what happened to each item.</summary>
    /// <param name="cleanTransfer">Cleans up a transfer; returns null when that couldn't be done.</param>
    public static IReadOnlyList<HygieneOutcome> CleanUp(
        IReadOnlyList<HygieneItem> chosen,
        HygieneFolders folders,
        Func<Guid, RecordsHygiene.Result?> cleanTransfer,
        IOriginalFileSystem fs,
        IOriginalDeleter deleter)
    {
        var outcomes = new List<HygieneOutcome>();
        // Items are handled one after another, in the order chosen, and each gets exactly one
        // outcome.
        foreach (var item in chosen)
        {
            switch (item.Kind)
            {
                case HygieneKind.Received:
                {
                    // Deletion is limited to the hygiene roots; the item counts as removed only
                    // when no file is left, but Deleted still reports a partial count.
                    var r = RecordsHygiene.Delete(item.Paths, folders.Roots);
                    outcomes.Add(r.Left.Count == 0
                        ? new HygieneOutcome(item, true, r.Deleted, null)
                        : new HygieneOutcome(item, false, r.Deleted, CouldNot));
                    break;
                }
                case HygieneKind.Transfer:
                {
                    // Find always sets TransferId on Transfer items; a null result from the
                    // callback gives zero files and the stock reason.
                    var r = cleanTransfer(item.TransferId!.Value);
                    outcomes.Add(r is null
                        ? new HygieneOutcome(item, false, 0, CouldNot)
                        : new HygieneOutcome(item, r.Left.Count == 0, r.Deleted,
                            r.Left.Count == 0 ? null : CouldNot));
                    break;
                }
                default:
                {
                    // The one file that was looked at, found afresh and deleted through OriginalFiles.
                    var offers = OriginalFiles.Plan([item.Original!], Array.Empty<string>(), fs);
                    var expected = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { item.Original!.Path };
                    var r = OriginalFiles.Remove(offers, expected, fs, deleter).Single();
                    // The reason reported is the one OriginalFiles gives, and a deleted original
                    // always counts as one file.
                    outcomes.Add(new HygieneOutcome(item, r.Deleted, r.Deleted ? 1 : 0, r.Deleted ? null : r.Reason));
                    break;
                }
            }
        }
        return outcomes;
    }

    /// <summary>What the window tells the user afterwards, naming why anything stayed.</summary>
    public static string Summary(IReadOnlyList<HygieneOutcome> outcomes)
    {
        // Counts files from every outcome, so files removed from items that only partly went are
        // included.
        var gone = outcomes.Sum(o => o.Deleted);
        var transfers = outcomes.Count(o => o.Removed && o.Item.Kind == HygieneKind.Transfer);
        var left = outcomes.Count(o => !o.Removed);

        var parts = new List<string>();
        if (gone > 0 || transfers > 0)
            parts.Add("Deleted " + Count(gone, "file") +
                (transfers > 0 ? $" and {transfers} patient{(transfers == 1 ? "'s" : "s'")} details" : "") + ".");
        if (left > 0)
            parts.Add(Count(left, "item") + " stayed: " +
                string.Join(", ", outcomes.Where(o => !o.Removed).Select(o => o.Reason ?? CouldNot).Distinct()) + ".");
        // Covers both an empty list and a list in which every item stayed with nothing deleted.
        return parts.Count > 0 ? string.Join(" ", parts) : "Nothing was removed.";
    }

    /// <summary>One line for the log: how many of the chosen items went, how many files that was, and how many of each kind.</summary>
    public static string LogLine(IReadOnlyList<HygieneOutcome> outcomes) =>
        $"Clean up files: {outcomes.Count(o => o.Removed)} of {outcomes.Count} removed " +
        $"({outcomes.Sum(o => o.Deleted)} files deleted, " +
        string.Join(", ", outcomes.GroupBy(o => o.Item.Kind).Select(g => $"{g.Count()} {g.Key}")) + ").";

    /// <summary>Whether a clean-up is due; a last time more than a day ahead counts as due, so a clock set forward can't defer this for good.</summary>
    public static bool Due(DateTime? lastUtc, DateTime nowUtc) =>
        lastUtc is null || nowUtc - lastUtc.Value >= Every || lastUtc.Value > nowUtc.AddDays(1);

    /// <summary>The reminder shown while there are files and a clean-up is due; null otherwise.</summary>
    public static string? Notice(int files, DateTime? lastUtc, DateTime nowUtc) =>
        files > 0 && Due(lastUtc, nowUtc) ? Count(files, "file") + " to clean up on this PC" : null;

    /// <summary>How long ago a time was, rounded down.</summary>
    public static string Age(DateTime atUtc, DateTime nowUtc)
    {
        // A future time gives a negative day count, which shows as "today".
        var days = (int)Math.Floor((nowUtc - Utc(atUtc)).TotalDays);
        return days < 1 ? "today"
            : days < 14 ? Count(days, "day")
            : days < 61 ? Count(days / 7, "week")
            : days < 365 ? Count(days / 30, "month")
            : Count(days / 365, "year");
    }

    /// <summary>A size in KB or MB, never shown as less than 1 KB.</summary>
    public static string Size(long bytes) =>
        bytes < 1024 * 1024 ? $"{Math.Max(1, (bytes + 1023) / 1024)} KB" : $"{bytes / 1024.0 / 1024.0:0.#} MB";

    private static string Count(int n, string what) => $"{n} {what}{(n == 1 ? "" : "s")}";

    /// <summary>
    /// The transfer's four document paths plus every received records file; null and empty entries
    /// are dropped.
    /// </summary>
    private static IEnumerable<string> TransferPaths(RecordsTransferLocal t) =>
        new[] { t.ConsentJsonPath, t.ConsentPdfPath, t.RecordPdfPath, t.PaperConsentPath }
            .Concat((t.RecordsFiles ?? new List<RecordsReceivedLocal>()).Select(f => f.Path))
            .OfType<string>().Where(p => p.Length > 0);

    /// <summary>
    /// Returns every file under the folder, excluding hidden and system files and anything reached
    /// through a link. A root that is itself a link, or a missing root, gives nothing.
    /// </summary>
    private static IEnumerable<string> FilesUnder(string folder)
    {
        // A linked folder is not followed, so nothing outside it is offered.
        if (!Directory.Exists(folder) || new DirectoryInfo(folder).Attributes.HasFlag(FileAttributes.ReparsePoint)) return [];

        var options = new EnumerationOptions
        {
            RecurseSubdirectories = true,
            IgnoreInaccessible = true,
            ReturnSpecialDirectories = false,
            AttributesToSkip = FileAttributes.Hidden | FileAttributes.System | FileAttributes.ReparsePoint,
        };
        try
        {
            // ToList runs the lazy enumeration inside the try, so read errors are caught here;
            // each file is checked again with Inside.
            return Directory.EnumerateFiles(folder, "*", options).Where(p => Inside(p, new[] { folder })).ToList();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Diag.Warn("Clean up files couldn't read a folder", ex);
            return [];
        }
    }

    /// <remarks>
    /// A path counts as inside only when it sits under one of the roots and doesn't reach
    /// it through a link.
    /// </remarks>
    private static bool Inside(string path, IReadOnlyList<string> roots)
    {
        try
        {
            var full = Path.GetFullPath(path);
            // Each root is given exactly one trailing separator, so a root "C:\Rec" doesn't match
            // "C:\Records\x".
            var root = roots.Select(r => Path.GetFullPath(r).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar)
                .FirstOrDefault(r => full.StartsWith(r, StringComparison.OrdinalIgnoreCase));
            // A path must both start with a root and pass ThroughLink.
            return root is not null && !RecordsHygiene.ThroughLink(full, root);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            // A path that can't be resolved counts as outside, so it is never offered or deleted.
            return false;
        }
    }

    private static string Full(string p)
    {
        // An unresolvable path is compared as written.
        try { return Path.GetFullPath(p); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException) { return p; }
    }

    private static long Bytes(string p)
    {
        // A missing file raises an IOException, so it counts as zero bytes instead of failing the
        // scan.
        try { return new FileInfo(p).Length; }
        catch (IOException) { return 0; }
    }

    /// <summary>
    /// An Unspecified time is taken to be UTC already; a Local time is converted.
    /// </summary>
    private static DateTime Utc(DateTime t) => t.Kind != DateTimeKind.Unspecified ? t.ToUniversalTime() : DateTime.SpecifyKind(t, DateTimeKind.Utc);

    /// <summary>The transfers the server counts as done or cancelled.</summary>
    public static ISet<Guid> Finished(IEnumerable<RecordsTransferSummary> list) =>
        list.Where(t => t.Status is "done" or "cancelled").Select(t => t.TransferId).ToHashSet();
}
