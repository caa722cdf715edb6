/*
 * Reads a file written encrypted for the current user; when it can't be decrypted, moves it aside
 * under a new name and returns empty so callers start afresh. The names of such files are
 * collected in one shared list that Unreadable reports. AsideName picks a name that does not
 * already exist.
 */
namespace ZensaVik.Core;

using System.Collections.Generic;
using System.IO;

public static class SecretFile {
    /// <summary>Reads a file THIS PROGRAMME wrote, through the one secret-store
    /// door. Empty means there is nothing to decrypt.</summary>
    public static string Read(string path, ISecretStore secrets) {
        var protectedText = System.IO.File.ReadAllText(path).Trim();
        var plain = secrets.UnprotectForUser(protectedText);
        // An empty result from non-empty ciphertext is taken as a failed decryption, while an
        // empty file simply yields empty.
        if (plain.Length > 0 || protectedText.Length == 0) return plain;

        var aside = AsideName(path, System.DateTime.Now);
        System.IO.File.Move(path, aside);
        Diag.Warn($"Windows couldn't decrypt {System.IO.Path.GetFileName(path)} for this user on this PC: "
                  + $"kept it as {System.IO.Path.GetFileName(aside)} and started a new one. "
                  + @"This happens when the user profile doesn't keep AppData\Roaming\Microsoft\Protect, "
                  + "or the PC was rebuilt.");
        // The list is static and shared by every caller, so it is changed and copied only under
        // its lock; file names are recorded, not full paths.
        lock (unreadable) unreadable.Add(System.IO.Path.GetFileName(path));
        return "";
    }
    public const string UnreadableSuffix = ".unreadable-";
    static readonly List<string> unreadable = new();
    /// <summary>Which of the secret files could not be read for THIS user on
    /// THIS machine. Empty when there is nothing to report.</summary>
    public static System.Collections.Generic.IReadOnlyList<string> Unreadable {
        // A copy is returned, so callers never see the list change under them.
        get { lock (unreadable) return unreadable.ToArray(); }
    }

    /// <summary>Where a secret that can no longer be read for this user is put
    /// aside to. Never overwrites what was put aside before it.</summary>
    public static string AsideName(string path, System.DateTime now) {
        // The invariant culture keeps the stamp's digits and order the same on every system.
        var stamp = now.ToString("yyyyMMdd-HHmmss", System.Globalization.CultureInfo.InvariantCulture);
        var aside = path + UnreadableSuffix + stamp;
        // Example: if name.unreadable-stamp exists, -2 is tried, then -3, until a free name is
        // found.
        for (var n = 2; System.IO.File.Exists(aside); n++) aside = path + UnreadableSuffix + stamp + "-" + n;
        return aside;
    }
}
