/*
 * Lists folder files, reads write times, deletes files and empty folders.
 */
namespace ZensaVik.Core;

public interface ITidyFiles
{
    IReadOnlyList<string> Files(string folder);
    DateTime? WriteUtc(string path);
    void Delete(string path);
    void DeleteFolderIfEmpty(string folder);
}
