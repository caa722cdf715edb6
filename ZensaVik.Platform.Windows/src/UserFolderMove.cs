/*
 * Moves the older app's per-user folder into ZensaVik's. When the new folder doesn't exist yet the
 * old one is moved whole; when both exist, each entry the new folder lacks is moved across, nothing
 * it already holds is overwritten, and the old folder goes once it is empty. A failure part-way
 * leaves the rest where it is for the next start.
 */
using ZensaVik.Core;

namespace ZensaVik.Platform.Windows;

/// <summary>Brings an old user folder's contents under its new name.</summary>
public static class UserFolderMove
{
    /// <summary>True when anything was moved.</summary>
    public static bool Move(string from, string to)
    {
        if (!Directory.Exists(from)) return false;
        var moved = false;
        try
        {
            if (!Directory.Exists(to))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(to)!);
                Directory.Move(from, to);
                return true;
            }
            foreach (var entry in Directory.GetFileSystemEntries(from))
            {
                var target = Path.Combine(to, Path.GetFileName(entry));
                if (File.Exists(target) || Directory.Exists(target)) continue;
                if (Directory.Exists(entry)) Directory.Move(entry, target);
                else File.Move(entry, target);
                moved = true;
            }
            if (Directory.GetFileSystemEntries(from).Length == 0) Directory.Delete(from);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Diag.Warn("Moving the old user folder failed", e);
        }
        return moved;
    }
}
