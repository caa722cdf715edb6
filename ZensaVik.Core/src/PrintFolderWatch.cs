/*
 * Moves finished PDFs out of a print folder into a Printed folder and deletes old printed copies.
 * All file access goes through IPrintFiles, so a fake can stand in for the disk.
 * PrintFolderWatch.Check is called repeatedly and keeps each PDF's length and write time between
 * calls. It takes a file only once the file is non-empty, unchanged for StableFor and can be
 * opened exclusively. Taken files are moved oldest first, under names that UniquePath keeps free.
 * DeleteStale is static and separate, and clears the Printed folder using the IsStale age rule.
 */
namespace ZensaVik.Core;

/// <summary>File access behind the print-folder watch, so it can be tested without a real folder.</summary>
public interface IPrintFiles
{
    /// <summary>PDFs in a folder, by full path. No subfolders.</summary>
    IReadOnlyList<string> Pdfs(string folder);

    /// <summary>Any file at all in a folder, whatever its type. Weeding out should clear away
    /// the wrong things too.</summary>
    IReadOnlyList<string> All(string folder);

    /// <summary>Length and write time in UTC, or null when the file is gone.</summary>
    (long Length, DateTime WriteUtc)? Stat(string path);

    /// <summary>Can a writer still have this file open? Used to hold off taking a half-written
    /// PDF, and to leave alone anything still open.</summary>
    bool CanOpenExclusively(string path);

    bool Exists(string path);
    void CreateDirectory(string path);
    /// <summary>
    /// Check expects failures here to be IOException or UnauthorizedAccessException; it catches
    /// only those and goes on with the next file.
    /// </summary>
    void Move(string from, string to);
    void Delete(string path);
}

/// <summary>The real file system.</summary>
public sealed class DiskPrintFiles : IPrintFiles
{
    public IReadOnlyList<string> Pdfs(string folder)
    {
        // A missing folder gives an empty list rather than an exception, so Check sees no PDFs and
        // forgets every file it was tracking.
        if (!Directory.Exists(folder)) return [];
        // A three-letter pattern such as "*.pdf" can also match longer extensions like ".pdfx" on
        // Windows. The EndsWith filter drops those.
        return Directory.GetFiles(folder, "*.pdf")
            .Where(f => f.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)).ToList();
    }

    public IReadOnlyList<string> All(string folder)
    {
        if (!Directory.Exists(folder)) return [];
        // Every file, not only PDFs, so DeleteStale clears files of other types too.
        return Directory.GetFiles(folder);
    }

    public (long Length, DateTime WriteUtc)? Stat(string path)
    {
        var info = new FileInfo(path);
        // A missing file gives null rather than throwing. Check and DeleteStale both treat null as
        // gone.
        return info.Exists ? (info.Length, info.LastWriteTimeUtc) : null;
    }

    public bool CanOpenExclusively(string path)
    {
        // Opening for ReadWrite with FileShare.None fails while any other handle is open, and also
        // when the file has vanished or is read-only. Each case reads as "not yet", so the file
        // waits for a later pass.
        try { using (new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) return true; }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }

    public bool Exists(string path) => File.Exists(path);
    public void CreateDirectory(string path) => Directory.CreateDirectory(path);
    /// <summary>
    /// File.Move here does not overwrite and throws if the destination exists, which is why Check
    /// gets a free name from UniquePath first.
    /// </summary>
    public void Move(string from, string to) => File.Move(from, to);
    public void Delete(string path) => File.Delete(path);
}

/// <summary>
/// Looks for PDFs that have turned up in the print folder and should be saved into the document library.
/// </summary>
/// <remarks>
/// Callers poll and call <see cref="Check"/> whenever they like. Come back to a file that has
/// changed since the last look and the wait for it to stop starts again.
/// </remarks>
public sealed class PrintFolderWatch(string folder, string printedFolder, IPrintFiles files,
    Func<DateTime> utcNow)
{
    /// <summary>Unchanged this long is taken as finished.</summary>
    public static readonly TimeSpan StableFor = TimeSpan.FromSeconds(2);

    /// <summary>A copy that went in under a wrong name is there in the morning to check rather than already gone.</summary>
    public static readonly TimeSpan KeepPrintedCopies = TimeSpan.FromHours(24);

    /// <summary>Deletes printed copies older than <see cref="KeepPrintedCopies"/>, except those
    /// <paramref name="keep"/> holds on to. Returns how many went.</summary>
    public static int DeleteStale(string printedFolder, IPrintFiles files, DateTime nowUtc,
                                  Func<string, bool>? keep = null)
    {
        // Counts only deletions that succeeded; files skipped, held or failing are left out of the
        // count.
        int gone = 0;
        try
        {
            foreach (var p in files.All(printedFolder))
            try
            {
                // Held files are checked before Stat, so they are never examined or deleted.
                if (keep != null && keep(p)) continue;
                var stat = files.Stat(p);
                // A file that vanished between listing and Stat gives null and is simply skipped.
                if (stat is var (_, written) && IsStale(written, nowUtc)) { files.Delete(p); gone++; }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* leave this one */ }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* the folder is gone */ }
        return gone;
    }

    /// <summary>
    /// The comparison is strictly greater than. A copy written 24 hours ago to the tick stays, and
    /// one second later it goes. A write time in the future gives a negative span, so that copy is
    /// never stale.
    /// </summary>
    public static bool IsStale(DateTime writeUtc, DateTime nowUtc) => nowUtc - writeUtc > KeepPrintedCopies;

    public string Folder => folder;

    /// <summary>
    /// For each path: the last length and write time seen, and when those values were first seen.
    /// It is case-insensitive, so paths that differ only in case count as one file.
    /// </summary>
    private readonly Dictionary<string, (long Length, DateTime WriteUtc, DateTime FirstSeen)> seen =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The PDFs there now and stable, taken into the Printed folder.</summary>
    /// <remarks><paramref name="problem"/> is there when the folder cannot be read, or when a
    /// file cannot be taken.</remarks>
    public IReadOnlyList<string> Check(out string? problem)
    {
        problem = null;
        // One clock reading serves the whole pass, so every file is measured against the same
        // moment.
        var now = utcNow();
        var ready = new List<(string Path, DateTime Written)>();
        IReadOnlyList<string> pdfs;
        try { pdfs = files.Pdfs(folder); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            problem = "ZensaVik can't open the print folder (" + folder + "): " + ex.Message;
            return [];
        }
        // Files no longer in the folder are forgotten, so one that comes back waits from scratch.
        // ToList takes a copy because removing from the dictionary while enumerating its Keys
        // would throw.
        foreach (var gone in seen.Keys.Where(k => !pdfs.Contains(k, StringComparer.OrdinalIgnoreCase)).ToList())
            seen.Remove(gone);
        foreach (var path in pdfs)
        {
            var stat = files.Stat(path);
            // The file vanished between listing and Stat.
            if (stat is not var (length, written)) { seen.Remove(path); continue; }
            // Example: a pass at 0s records the file. At 1s it is unchanged but 1s is under
            // StableFor. At 2s it is still unchanged, non-empty and openable, so it is ready. If
            // it grew at 1s, FirstSeen resets to 1s and it is ready at 3s at the earliest.
            if (!seen.TryGetValue(path, out var was) || was.Length != length || was.WriteUtc != written)
                seen[path] = (length, written, now);
            else if (length > 0 && now - was.FirstSeen >= StableFor && files.CanOpenExclusively(path))
                ready.Add((path, written));
            // an empty file is not finished yet
        }

        // Only files actually moved are listed, each by its new path.
        var taken = new List<string>();
        // oldest first, so copies under the same name are numbered in the order they were printed
        foreach (var (path, _) in ready.OrderBy(r => r.Written))
        {
            try
            {
                // Called before every move, so the Printed folder is recreated if it was removed
                // between moves or between passes.
                files.CreateDirectory(printedFolder);
                // Backslashes become the local separator so a Windows-style path still gives just
                // the file name on any platform. The extension is dropped because UniquePath adds
                // ".pdf".
                var destination = UniquePath(printedFolder,
                    Path.GetFileNameWithoutExtension(path.Replace('\\', Path.DirectorySeparatorChar)), files.Exists);
                files.Move(path, destination);
                // Removed only after a successful move. A file whose move failed stays in seen,
                // unchanged, and is retried on the next pass.
                seen.Remove(path);
                taken.Add(destination);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // One file still locked or otherwise awkward is nothing to stop over; the rest
                // are still taken.
                problem = "Couldn't take a document from the print folder: " + ex.Message;
            }
        }
        // When several moves fail, problem holds only the last message.
        return taken;
    }

    /// <summary>A name that is not taken in <paramref name="folder"/>: "Name.pdf", then "Name (2).pdf".</summary>
    public static string UniquePath(string folder, string name, Func<string, bool> exists)
    {
        // A blank or whitespace name would give ".pdf", so a fixed name is used instead.
        if (name.Trim().Length == 0) name = "Printed document";
        var path = Path.Combine(folder, name + ".pdf");
        // Numbering starts at 2. For example, with "Name.pdf" and "Name (2).pdf" present, the
        // result is "Name (3).pdf".
        for (int n = 2; exists(path); n++) path = Path.Combine(folder, $"{name} ({n}).pdf");
        return path;
    }
}
