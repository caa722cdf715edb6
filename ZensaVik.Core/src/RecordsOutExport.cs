/*
 * Filters a folder listing down to the records files still to consider for a request. It leaves
 * out temporary or hidden files and anything this request already made, sent or set aside, then
 * sorts what remains by path, ignoring case.
 */
namespace ZensaVik.Core;

public static class RecordsOutExport
{
    private static readonly string[] Partial = { ".tmp", ".part", ".crdownload", ".partial", ".download" };

    public static bool Wanted(RecordsOutLocal local, string path)
    {
        var name = Path.GetFileName(path);
        if (name.Length == 0 || name.StartsWith("~$", StringComparison.Ordinal) || name.StartsWith('.') || Partial.Any(x => name.EndsWith(x, StringComparison.OrdinalIgnoreCase))) return false;
        // Both paths are made full before a case-insensitive compare, so a relative or differently
        // cased path to the same file still counts as the same one.
        bool Same(string? other) => other is not null && string.Equals(Path.GetFullPath(other), Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase);
        if (Same(local.RequestPdfPath) || Same(local.NotePdfPath)) return false; // what ZensaVik itself made for this request
        if ((local.Files ?? []).Any(f => Same(f.Path))) return false;            // a record we have already sent
        return !(local.Skipped ?? []).Any(Same);                                 // one we chose not to send
    }

    /// <summary>Whichever files the practice management system has put in the folder, in path order.
    /// A stable order makes the record the same for the same files, whatever the disk returns.</summary>
    public static IReadOnlyList<string> NewFiles(RecordsOutLocal local, IEnumerable<string> inFolder) =>
        inFolder.Where(p => Wanted(local, p)).OrderBy(p => p, StringComparer.OrdinalIgnoreCase).ToList();
}
