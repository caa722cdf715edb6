/*
 * Starts the app. Update command-line modes run and exit before anything else. A normal start then
 * moves the old user folder, sets up the diagnostic log and global exception handlers, removes
 * leftovers from older versions and earlier runs, and runs the main window. AppStart.Run and
 * SharedHostStart.Run can each stop start-up, and once SharedHostStart has run, AppStart.Instance
 * is disposed whether start-up stops there or the main window later closes. AddedFile records a
 * path with its check, plus the file's size and write time.
 */
using System.Windows.Forms;
using ZensaVik.Core;
using ZensaVik.Core.Updates;
using ZensaVik.Platform.Windows;

namespace PDFCompressor;

/// <summary>
/// Entry point.
/// </summary>
internal static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        // The update jobs run on their own, before the app does.
        if (args.Length > 0)
        {
            // Each update mode sets the exit code from its result and returns without a log,
            // tidying or a window. Any other first argument falls through to a normal start.
            if (args[0] == MachineUpdate.UpdateSwitch)   { Environment.ExitCode = WindowsMachineUpdate.Run(args); return; }
            // The second argument is optional and is passed as an empty string when absent.
            if (args[0] == MachineUpdate.UpdaterSwitch) { Environment.ExitCode = WindowsMachineUpdate.Updater(args.Length > 1 ? args[1] : ""); return; }
            if (args[0] == MachineUpdate.CloseSwitch)   { Environment.ExitCode = WindowsMachineUpdate.CloseForUpdate(); return; }
        }

        // The folder is moved before the log starts. Its result is kept and written once the log
        // exists.
        bool movedProfile = WindowsPlatform.MoveOldUserFolder();
        StartDiagnosticLog();
        if (movedProfile) Diag.Info("Moved this user's folder from PDFCompressor to ZensaVik (in AppData\\Local).");

        // Files left by an older ZensaVik.
        int engines = WindowsPlatform.RemoveOldEngines();
        if (engines > 0)
            Diag.Info($"Removed {engines} unpacked engine folder(s) left by an older version.");

        // These settings must be made before any window is created, so they come before
        // AppStart.Run.
        // DPI-unaware (SetHighDpiMode(HighDpiMode.DpiUnaware)) is net48's own default without a DPI manifest.
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);

        // A false result ends the process here, before tidying or any window.
        if (!AppStart.Run(args)) return;

        // Files left in ZensaVik's own folders by earlier runs: old update downloads and
        // temporary files. Before anything creates the folders this run, so the work being
        // done now is never up for it.
        TidyWorkingFolders();

        if (!SharedHostStart.Run()) { AppStart.Instance?.Dispose(); return; }

        // Application.Run blocks until MainForm closes, and only then is AppStart.Instance
        // disposed.
        Application.Run(new MainForm(args));
        AppStart.Instance?.Dispose();
        Diag.Info("ZensaVik closed.");
    }

    static void StartDiagnosticLog()
    {
        // The log is attached first, so the handlers below and the start-up line have somewhere to
        // write.
        Diag.Use(new DiagnosticLog(WindowsPlatform.Paths.DiagnosticLogFolder));

        // CatchException sends exceptions on the UI thread to ThreadException, and so to
        // Unexpected, instead of ending the process.
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);

        Application.ThreadException += (_, e) => Unexpected(e.Exception);
        // ExceptionObject may not be an Exception. In that case it is wrapped using its type name,
        // or "unknown" if it is null.
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            Diag.Error("Unhandled exception" + (e.IsTerminating ? " (ZensaVik closed)" : ""), e.ExceptionObject as Exception ?? new Exception(e.ExceptionObject?.GetType().FullName ?? "unknown"));
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            Diag.Error("Unobserved task exception", e.Exception);
            // Marking the exception observed stops it from being raised any further once it has
            // been logged.
            e.SetObserved();
        };

        Diag.Info($"ZensaVik {MainForm.AppVersion} started. {WindowsPlatform.WindowsVersion()}, .NET {Environment.Version}, {(Environment.Is64BitProcess ? 64 : 32)}-bit, {System.Globalization.CultureInfo.CurrentUICulture.Name}, {TimeZoneInfo.Local.Id}.");
        // A failure is only logged as a warning, and start-up continues.
        try { WindowsPlatform.DecideSharedHost(); }
        catch (Exception ex) { Diag.Warn("Deciding whether this is a shared host failed", ex); }
        Diag.Info(UserProfileCheck.Summary());
    }

    /// <summary>
    /// Removes stale files from ZensaVik's own folders. A failure here leaves them for the next start.
    /// </summary>
    static void TidyWorkingFolders()
    {
        try
        {
            InstallFolders folders = WindowsInstall.Folders;
            string temp = Path.GetTempPath().TrimEnd('\\');

            // The rules are built from the install folders, the temp path without a trailing
            // backslash, the pending update and the current updater. The time passed in is UTC.
            int removed = WorkingFolders.Tidy(
                WorkingFolders.StartupRules(folders, temp, WindowsUpdates.Store.Load().Pending, UpdaterStart.Current),
                WorkingFolders.Scope(folders, temp),
                new DiskTidyFiles(),
                DateTime.UtcNow);
            if (removed > 0)
                Diag.Info($"Tidied {removed} leftover file(s) from ZensaVik's own folders (old update downloads and temporary files).");
        }
        catch (Exception ex)
        {
            // Any failure is logged as a warning, and start-up continues with the files left in
            // place.
            Diag.Warn("Tidying ZensaVik's working folders failed", ex);
        }
    }

    static void Unexpected(Exception ex)
    {
        Diag.Error("Unexpected error", ex);
        // OK returns and leaves the app running. Cancel calls Application.Exit.
        if (MessageBox.Show(
                $"Something went wrong: {ex.Message}\n\nIt's in the diagnostic log. If it keeps happening, use Menu > Report a bug.\n\nOK carries on; Cancel closes ZensaVik.",
                "ZensaVik", MessageBoxButtons.OKCancel, MessageBoxIcon.Error) == DialogResult.Cancel)
            Application.Exit();
    }

}

/// <summary>A file ZensaVik has added, with the check made on it, its size and when it was last written.</summary>
internal sealed class AddedFile
{
    public AddedFile(string filePath, FileCheck check)
    {
        FilePath = filePath;
        Check = check;
        // If the file can't be read, the exception is swallowed. Bytes then stays 0 and
        // LastWriteUtc stays at default(DateTime).
        try
        {
            FileInfo info = new(filePath);
            Bytes = info.Length;
            LastWriteUtc = info.LastWriteTimeUtc;
        }
        catch { }
    }

    public string FilePath { get; }
    public FileCheck Check { get; }

    public long Bytes { get; }
    public DateTime LastWriteUtc { get; }

    /// <summary>
    /// The text is the check's description, a run of spaces, then the path.
    /// </summary>
    public override string ToString() => $"{Check.Description}      {FilePath}";
}
