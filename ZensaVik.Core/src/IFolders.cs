/*
 * Checks whether a folder exists and creates one.
 */
namespace ZensaVik.Core;

public interface IFolders
{
    bool Exists(string folder);
    void Create(string folder);
}
