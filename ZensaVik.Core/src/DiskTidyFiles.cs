/*
 * The real file system behind the start-up tidy (ITidyFiles): lists a folder's files, reads write
 * times, and deletes files and empty folders. A missing folder or file reads as empty or unknown.
 */
namespace ZensaVik.Core;

/// <summary>The real file system.</summary>
public sealed class DiskTidyFiles : ITidyFiles
{
    /// <summary>A missing folder gives an empty list. No subfolders.</summary>
    public IReadOnlyList<string> Files(string folder) =>
        Directory.Exists(folder) ? Directory.GetFiles(folder) : [];

    /// <summary>Null when the file is gone, which the tidy reads as "leave it".</summary>
    public DateTime? WriteUtc(string path) => File.Exists(path) ? File.GetLastWriteTimeUtc(path) : null;

    public void Delete(string path) => File.Delete(path);

    public void DeleteFolderIfEmpty(string folder)
    {
        if (Directory.Exists(folder) && !Directory.EnumerateFileSystemEntries(folder).Any())
            Directory.Delete(folder);
    }
}
