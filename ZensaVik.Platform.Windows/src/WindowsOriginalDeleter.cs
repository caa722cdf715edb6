/*
 * Deletes one original file and reports the result as a DeleteOutcome, with a short reason
 * whenever the file isn't deleted.
 */
using System;
using System.IO;
using System.Security;
using ZensaVik.Core;

namespace ZensaVik.Platform.Windows;

/// <summary>Deletes an original file, saying why when it can't.</summary>
public sealed class WindowsOriginalDeleter : IOriginalDeleter
{
    public DeleteOutcome Delete(string path)
    {
        try
        {
            var info = new FileInfo(path);
            // Missing and read-only files are reported without trying to delete them. Only I/O,
            // access and security errors are logged and caught.
            if (!info.Exists) return new DeleteOutcome(false, "already gone");
            if (info.IsReadOnly) return new DeleteOutcome(false, "read-only");
            info.Delete();
            return new DeleteOutcome(true, null);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SecurityException)
        {
            Diag.Warn("Deleting an original failed", ex);
            return new DeleteOutcome(false, "couldn't be deleted");
        }
    }
}
