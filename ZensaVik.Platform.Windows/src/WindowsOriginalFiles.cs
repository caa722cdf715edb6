/*
 * Answers the shared code's questions about an original file: its size and UTC modification time,
 * which kind of drive holds it, and whether another handle has it open. Each check turns expected
 * failures into an answer (null, Unknown, Free, InUse or NoAccess) instead of throwing.
 */
using System;
using System.IO;
using ZensaVik.Core;

namespace ZensaVik.Platform.Windows;

/// <summary>The Windows file-system checks.</summary>
public sealed class WindowsOriginalFiles : IOriginalFileSystem
{
    public (long Size, DateTime Modification)? Stat(string path)
    {
        var info = new FileInfo(path);
        // A missing file gives null rather than zero values.
        return info.Exists ? (info.Length, info.LastWriteTimeUtc) : null;
    }

    public DriveKind Drive(string path)
    {
        var root = Root(path);
        if (root == null) return DriveKind.Unknown;
        // A UNC root such as \\server\share counts as network without asking DriveInfo.
        if (root.StartsWith("\\\\", StringComparison.Ordinal)) return DriveKind.Network;
        try
        {
            return new DriveInfo(root) switch
            {
                { DriveType: DriveType.Fixed } => DriveKind.Local,
                { DriveType: DriveType.Network } => DriveKind.Network,
                { DriveType: DriveType.Removable } => DriveKind.Removable,
                _ => DriveKind.Unknown,
            };
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException)
        {
            return DriveKind.Unknown;
        }
    }

    public FileLock Lock(string path)
    {
        try
        {
            // Opening with FileShare.None fails while any other handle is open, and that failure
            // is read as in use. The stream is closed at once. A missing file or folder counts as
            // free.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None);
            return FileLock.Free;
        }
        catch (FileNotFoundException) { return FileLock.Free; }
        catch (DirectoryNotFoundException) { return FileLock.Free; }
        catch (IOException) { return FileLock.InUse; }
        catch (UnauthorizedAccessException) { return FileLock.NoAccess; }
    }

    /// <summary>The drive root, with a \\?\ prefix taken off first.</summary>
    private static string? Root(string path)
    {
        try
        {
            // PathTooLongException on a deep path or a pasted one; a guard
            // answers for the file, it doesn't crash over its spelling.
            if (path.StartsWith(@"\\?\", StringComparison.Ordinal) &&
                !path.StartsWith(@"\\?\UNC\", StringComparison.OrdinalIgnoreCase))
                path = path[4..];
            // For \\?\C:\docs\a.pdf the prefix comes off, leaving C:\docs\a.pdf with root C:\.
            // \\?\UNC\ paths keep their prefix, and an empty root gives null.
            var root = Path.GetPathRoot(Path.GetFullPath(path));
            return string.IsNullOrEmpty(root) ? null : root;
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return null;
        }
    }
}
