/*
 * Folder listings, PDFs or all files, plus stat, exclusive-open test, existence, directory
 * creation, moving and deleting.
 */
namespace ZensaVik.Core;

public interface IPrintFiles
{
    IReadOnlyList<string> Pdfs(string folder);
    IReadOnlyList<string> All(string folder);
    (long, DateTime)? Stat(string path);
    bool CanOpenExclusively(string path);
    bool Exists(string path);
    void CreateDirectory(string path);
    void Move(string from, string to);
    void Delete(string path);
}
