/*
 * Deletes chosen files under the given records folders and reports what happened. Delete resolves
 * each path and refuses anything outside a records folder or reached through a linked folder,
 * found by ThroughLink. It deletes the rest, then removes parent folders left empty, never a
 * records folder itself. Failures are logged with Diag.Warn and returned in Result.Left instead of
 * being thrown.
 */
namespace ZensaVik.Core;

/// <summary>
/// Deleting what is in the records folder. The decision is made step by step, and this
/// is only the doing of one: nothing is removed until someone has chosen it.
/// </summary>
public static class RecordsHygiene
{
    /// <summary>
    /// Deletes the files that are there: single files, and the contents of inbound
    /// letters. What will not go and why is given back rather than shown here, since
    /// the window owns the wording.
    /// </summary>
    public static Result Delete(IEnumerable<string> paths, IReadOnlyList<string> zensaVikFolders)
    {
        // Each root ends in exactly one separator, so a folder named Records does not also match
        // RecordsOld as a prefix.
        var roots = zensaVikFolders.Select(r => Path.GetFullPath(r).TrimEnd(Path.DirectorySeparatorChar)
                                                 + Path.DirectorySeparatorChar).ToList();
        var deleted = 0;
        var missing = 0;
        var left = new List<string>();
        var folders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // A path given twice, in any letter case, is handled once.
        foreach (var raw in paths.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var full = Path.GetFullPath(raw);
            var root = roots.FirstOrDefault(r => full.StartsWith(r, StringComparison.OrdinalIgnoreCase));
            // Refused paths go back in Left as they were given, not as resolved.
            if (root is null || ThroughLink(full, root)) { left.Add(raw); continue; }
            // A file that is already gone counts as missing, not as left.
            if (!File.Exists(full)) { missing++; continue; }
            try
            {
                File.Delete(full);
                deleted++;
                // Only the file's own folder is remembered for tidying; folders above it are never
                // removed.
                folders.Add(Path.GetDirectoryName(full)!);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Diag.Warn("Data hygiene couldn't delete a file", ex);
                left.Add(raw);
            }
        }
        // Inbound letters each have their own folder. Once one is empty it is gone
        // from the page too, so it is tidied away rather than left as a tile that
        // opens to nothing.
        foreach (var folder in folders)
        {
            try
            {
                // A folder is removed only when it is not a root and has no entries at all,
                // neither files nor folders.
                if (!roots.Any(r => string.Equals(r.TrimEnd(Path.DirectorySeparatorChar), folder,
                        StringComparison.OrdinalIgnoreCase))
                    && Directory.Exists(folder) && !Directory.EnumerateFileSystemEntries(folder).Any())
                    Directory.Delete(folder);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Diag.Warn("Data hygiene couldn't remove an empty folder", ex);
            }
        }
        return new Result(deleted, missing, left);
    }

    /// <summary>True when a folder between the file and the records folder is a link.</summary>
    public static bool ThroughLink(string full, string root)
    {
        var stop = root.TrimEnd(Path.DirectorySeparatorChar);
        try
        {
            // Walks up from the file's folder while the path is still longer than the root, so the
            // root itself is never tested; a reparse point covers symbolic links and junctions.
            for (var dir = Path.GetDirectoryName(full); dir is not null && dir.Length > stop.Length;
                 dir = Path.GetDirectoryName(dir))
                if (Directory.Exists(dir) && new DirectoryInfo(dir).Attributes.HasFlag(FileAttributes.ReparsePoint))
                    return true;
            return false;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return true; // cannot see what is there, so it stays
        }
    }

    public sealed record Result(int Deleted, int Missing, IReadOnlyList<string> Left);
}
