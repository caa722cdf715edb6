/*
 * Hands links, files and folders to the shell, which opens each with the app chosen for it.
 * ShowInFolder opens Explorer with the file selected. A machine with no desktop (neither the
 * Windows shell nor xdg-open) has nothing to open them with, so there each call only logs what it
 * would have opened, and a mail link throws as it does where no email app is set. A handler that
 * fails to start throws, for the caller to show.
 */
using System.Diagnostics;
using ZensaVik.Core;

namespace ZensaVik.Platform.Windows;

/// <summary>Opens things the way a double-click in Explorer would.</summary>
public static class Shell
{
    /// <summary>A web or mailto link, in the default browser or email app.</summary>
    public static void OpenUrl(string url) => Open(url, "", url);

    /// <summary>A file, in the app its type opens with.</summary>
    public static void OpenFile(string path) => Open(path, "", path);

    /// <summary>A folder, in a new Explorer window.</summary>
    public static void OpenFolder(string path) => Open(path, "", path);

    /// <summary>The file's folder, with the file selected; without Explorer, just its folder.</summary>
    public static void ShowInFolder(string path)
    {
        if (OperatingSystem.IsWindows()) Open("explorer.exe", "/select,\"" + path + "\"", path);
        else Open(Path.GetDirectoryName(path)!, "", path);
    }

    static void Open(string file, string arguments, string what)
    {
        if (!HasDesktop)
        {
            // No email app takes a mail link here, as on a Windows PC that has none: the caller says so.
            if (file.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase))
                throw new System.ComponentModel.Win32Exception(1155, "No application is associated with the specified file for this operation");
            Diag.Info("No desktop here to open it with: " + what);
            return;
        }
        using var process = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = true });
    }

    /// <summary>Windows always has its shell; elsewhere the shell execute of the runtime goes through xdg-open.</summary>
    static bool HasDesktop => OperatingSystem.IsWindows()
        || (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator)
            .Any(folder => folder.Length > 0 && File.Exists(Path.Combine(folder, "xdg-open")));
}
