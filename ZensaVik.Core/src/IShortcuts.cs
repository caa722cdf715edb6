/*
 * Creates, checks for and deletes shortcuts, the last two by path.
 */
namespace ZensaVik.Core;

public interface IShortcuts
{
    void Create(Shortcut shortcut);
    bool Exists(string path);
    void Delete(string path);
}
