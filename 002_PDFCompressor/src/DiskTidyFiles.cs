/*
 * The real disk behind ITidyFiles for the start-up tidy: the files directly in a folder, when each
 * was last written, deleting one, and removing a folder once nothing is left in it. A folder that
 * isn't there has no files; a file that isn't there has no time.
 */
using ZensaVik.Core;

namespace PDFCompressor;

/// <summary>Files in ZensaVik's own working folders, on this PC's disk.</summary>
internal sealed class DiskTidyFiles : ITidyFiles
{
    public IReadOnlyList<string> Files(string folder) => Directory.Exists(folder) ? Directory.GetFiles(folder) : [];

    public DateTime? WriteUtc(string path) => File.Exists(path) ? File.GetLastWriteTimeUtc(path) : null;

    public void Delete(string path) => File.Delete(path);

    public void DeleteFolderIfEmpty(string folder)
    {
        if (Directory.Exists(folder) && !Directory.EnumerateFileSystemEntries(folder).Any()) Directory.Delete(folder);
    }
}
