/*
 * The file system behind IInstallFiles. Deleting a file or folder that isn't there is not an
 * error, so an install can clear what an earlier one may or may not have left. DeleteAfterExit
 * removes the running exe once this process has ended: Windows keeps a running exe locked, so a
 * hidden PowerShell waits for the process and then deletes the file and its folder if empty.
 * Elsewhere a running file can be deleted at once.
 */
using System.Diagnostics;
using ZensaVik.Core;

namespace ZensaVik.Platform.Windows;

/// <summary>The install's file operations.</summary>
public sealed class WindowsInstallFiles : IInstallFiles
{
    public bool Exists(string path) => File.Exists(path);

    public void CreateDirectory(string path) => Directory.CreateDirectory(path);

    public void Copy(string from, string to) => File.Copy(from, to, overwrite: true);

    public void Move(string from, string to) => File.Move(from, to);

    public void Delete(string path)
    {
        if (File.Exists(path)) File.Delete(path);
    }

    public void DeleteFolder(string path)
    {
        if (Directory.Exists(path)) Directory.Delete(path, recursive: true);
    }

    public void DeleteFolderIfEmpty(string path)
    {
        if (Directory.Exists(path) && !Directory.EnumerateFileSystemEntries(path).Any()) Directory.Delete(path);
    }

    public long Size(string path) => new FileInfo(path).Length;

    public void DeleteAfterExit(string file, string folder)
    {
        if (!OperatingSystem.IsWindows())
        {
            Delete(file);
            DeleteFolderIfEmpty(folder);
            return;
        }
        // Single quotes are PowerShell's literal strings, with a quote inside doubled.
        static string Literal(string s) => "'" + s.Replace("'", "''") + "'";
        var script = $"Wait-Process -Id {Process.GetCurrentProcess().Id} -ErrorAction SilentlyContinue; "
            + $"Remove-Item -LiteralPath {Literal(file)} -Force -ErrorAction SilentlyContinue; "
            + $"[IO.Directory]::Delete({Literal(folder)})";
        using var process = Process.Start(new ProcessStartInfo("powershell.exe",
            "-NoProfile -NonInteractive -WindowStyle Hidden -Command \"" + script + "\"")
        { UseShellExecute = false, CreateNoWindow = true });
    }
}
