/*
 * Registry reads by key and name, string and DWORD writes, and value or key deletion.
 */
namespace ZensaVik.Core;

public interface IUserRegistry
{
    object? Get(string key, string name);
    void SetString(string key, string name, string value);
    void SetDword(string key, string name, int value);
    void DeleteValue(string key, string name);
    void DeleteKey(string key);
}
