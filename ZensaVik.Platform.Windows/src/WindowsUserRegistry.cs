/*
 * The current user's registry hive (HKEY_CURRENT_USER) behind IUserRegistry. Keys are created as
 * values are written; reading, or deleting a value or key that isn't there, is not an error.
 */
using Microsoft.Win32;
using ZensaVik.Core;

namespace ZensaVik.Platform.Windows;

/// <summary>This person's own registry, which they can change without elevation.</summary>
public sealed class WindowsUserRegistry : IUserRegistry
{
    public object? Get(string key, string name)
    {
        using var k = Registry.CurrentUser.OpenSubKey(key);
        return k?.GetValue(name);
    }

    public void SetString(string key, string name, string value)
    {
        using var k = Registry.CurrentUser.CreateSubKey(key);
        k.SetValue(name, value, RegistryValueKind.String);
    }

    public void SetDword(string key, string name, int value)
    {
        using var k = Registry.CurrentUser.CreateSubKey(key);
        k.SetValue(name, value, RegistryValueKind.DWord);
    }

    public void DeleteValue(string key, string name)
    {
        using var k = Registry.CurrentUser.OpenSubKey(key, writable: true);
        k?.DeleteValue(name, throwOnMissingValue: false);
    }

    public void DeleteKey(string key) => Registry.CurrentUser.DeleteSubKeyTree(key, throwOnMissingSubKey: false);
}
