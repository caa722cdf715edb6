/*
 * Encrypts and decrypts text secrets with the Windows Data Protection API in the current user's
 * scope, keeping the encrypted bytes as Base64 text. Empty input gives an empty string in both
 * directions. A failed decryption also returns an empty string.
 */
using System.Security.Cryptography;
using System.Text;
using ZensaVik.Core;

namespace ZensaVik.Platform.Windows;

/// <summary>Stores secrets encrypted to the current Windows profile (DPAPI).</summary>
internal sealed class DpapiSecretStore : ISecretStore
{
    public string ProtectForUser(string plain) => Protect(plain, null, DataProtectionScope.CurrentUser);
    public string UnprotectForUser(string stored) => Unprotect(stored, null, DataProtectionScope.CurrentUser);

    static string Protect(string plain, byte[]? entropy, DataProtectionScope scope) =>
        string.IsNullOrEmpty(plain) ? ""
        : Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(plain), entropy, scope));

    static int failures;

    static string Unprotect(string stored, byte[]? entropy, DataProtectionScope scope)
    {
        try
        {
            return string.IsNullOrEmpty(stored) ? ""
                : Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(stored), entropy, scope));
        }
        catch (Exception e)
        {
            // The counter is shared by all instances and raised atomically, so only the first
            // three failures in a process are logged. A fourth failure still returns empty,
            // without a warning.
            if (Interlocked.Increment(ref failures) <= 3)
                Diag.Warn($"Windows couldn't decrypt a saved value for this user: {e.GetType().Name} 0x{e.HResult:X8} {e.Message.Trim()}");
            return "";
        }
    }
}
