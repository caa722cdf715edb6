/*
 * File operations behind an interface: existence, copying, moving, deleting, sizing, and
 * DeleteAfterExit, which takes a file and a folder.
 */
namespace ZensaVik.Core;

public interface IInstallFiles
{
    bool Exists(string path);
    void CreateDirectory(string path);
    void Copy(string from, string to);
    void Move(string from, string to);
    void Delete(string path);
    void DeleteFolder(string path);
    void DeleteFolderIfEmpty(string path);
    long Size(string path);
    void DeleteAfterExit(string file, string folder);
}
