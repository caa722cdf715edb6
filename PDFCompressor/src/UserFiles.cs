/*
 * Saves files the user asks for under the app's Documents folder, through a save dialog. Each
 * entry point first makes sure its folder exists with SavedFiles.Ensure and one shared
 * DiskFolders; an IO or access failure there switches to a fallback folder derived from the user
 * profile. Save loops the dialog until the caller's write succeeds, the user cancels, or the user
 * declines to choose again. ChooseSavePath only returns a path, SaveRecord builds on Save, and
 * OpenRoot shows the root folder.
 */
using System.Diagnostics.CodeAnalysis;
using ZensaVik.Core;
using ZensaVik.Platform.Windows;

namespace PDFCompressor;

/// <summary>
/// Saving anything the user asked for, into Documents\ZensaVik.
/// </summary>
internal static class UserFiles
{
    /// <summary>
    /// One DiskFolders instance serves every call.
    /// </summary>
    private static readonly IFolders disk = new DiskFolders();

    /// <summary>Where the things this app saves for the user go.</summary>
    internal static UserFolders Folders => WindowsInstall.Folders.User;

    /// <summary>Where to start a save dialog when the intended folder can't be used.</summary>
    private static string Fallback => SavedFiles.Fallback(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));

    /// <summary>
    /// Asks the user where to save, then writes there. A folder that can't be made warns and opens
    /// the fallback folder instead, and a path that can't be written gets the message naming
    /// <i>that</i> path and a second try.
    /// </summary>
    internal static string? Save(IWin32Window? owner, string title, string filter, string folder, string fileName, Action<string> write)
    {
        // placeIn starts as the intended folder and becomes Fallback when that folder can't be
        // made or a write fails.
        var placeIn = folder;
        try
        {
            SavedFiles.Ensure(folder, disk);
        }
        catch (Exception x) when (x is IOException or UnauthorizedAccessException)
        {
            Diag.Warn("Couldn't make a folder in Documents\\ZensaVik", x);
            // The warning is shown before the dialog opens somewhere other than the intended
            // folder.
            MessageBox.Show(owner, SavedFiles.Problem(x, folder, Folders.Documents), "ZensaVik", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            placeIn = Fallback;
        }
        while (true)
        {
            using var save = new SaveFileDialog { Title = title, Filter = filter, FileName = fileName, InitialDirectory = placeIn, OverwritePrompt = true };
            // Cancelling returns null, and nothing is written.
            if (save.ShowDialog(owner) != DialogResult.OK)
            {
                return null;
            }
            var path = save.FileName;
            try
            {
                // write does the saving; IO and access errors from it are caught below, and any
                // other exception goes to the caller.
                write(path);
                return path;
            }
            catch (Exception x) when (x is IOException or UnauthorizedAccessException)
            {
                Diag.Warn("Saving a file failed", x);
                // Declining returns null; accepting reopens the dialog in Fallback with the user's
                // chosen file name kept.
                if (MessageBox.Show(owner, SavedFiles.Problem(x, path, Folders.Documents) + "\n\nChoose another folder now?", "ZensaVik", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) != DialogResult.OK)
                {
                    return null;
                }
                placeIn = Fallback;
                // The retry offers the name the user picked, not the one passed in.
                fileName = Path.GetFileName(path);
            }
        }
    }

    /// <summary>Asks the user where to save and returns the chosen path, without writing anything.</summary>
    internal static string? ChooseSavePath(IWin32Window? owner, string title, string filter, string folder, string fileName)
    {
        // Same folder fallback as Save, but with no message to the user.
        var placeIn = folder;
        try
        {
            SavedFiles.Ensure(folder, disk);
        }
        catch (Exception x) when (x is IOException or UnauthorizedAccessException)
        {
            Diag.Warn("Couldn't make a folder in Documents\\ZensaVik", x);
            placeIn = Fallback;
        }

        using var save = new SaveFileDialog { Title = title, Filter = filter, FileName = fileName, InitialDirectory = placeIn, OverwritePrompt = true };
        return save.ShowDialog(owner) == DialogResult.OK ? save.FileName : null;
    }

    /// <summary>Writes a transcript or a letter where the user asked.</summary>
    internal static string? SaveRecord(IWin32Window? owner, string what, string? reference, string text)
    {
        // One timestamp feeds both the records folder and the file name, so both name the same
        // moment.
        var finished = DateTime.Now;
        // The title lowercases what, so "Transcript" gives "Save the transcript"; only .txt is
        // offered, and File.WriteAllText writes the text whole.
        return Save(owner, "Save the " + what.ToLowerInvariant(), "Text files (*.txt)|*.txt", Folders.RecordsFor(finished), SavedFiles.RecordName(finished, what, reference), p => File.WriteAllText(p, text));
    }

    /// <summary>Shows ZensaVik's Documents folder itself, making it first if the user never sent anything.</summary>
    internal static void OpenRoot(IWin32Window? owner)
    {
        var root = Folders.Root;
        try
        {
            // Ensure runs first, so the folder exists before the shell opens it.
            SavedFiles.Ensure(root, disk);
            Shell.OpenFolder(root);
        }
        catch (Exception x) when (x is IOException or UnauthorizedAccessException)
        {
            Diag.Warn("Couldn't make Documents\\ZensaVik", x);
            MessageBox.Show(owner, SavedFiles.Problem(x, root, Folders.Documents), "ZensaVik", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        catch (Exception x)
        {
            // Any other failure, including one from Shell.OpenFolder, gets a message naming root
            // and the error.
            MessageBox.Show(owner, "Couldn't open " + root + " (" + x.Message + ").", "ZensaVik");
        }
    }
}
