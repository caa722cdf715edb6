/*
 * Decides what a starting copy of the exe should offer, and carries out a per-user install, update
 * or removal. InstallDecision.For weighs the running path and version against the installed copy
 * and a stored decline, using Short so versions compare on three parts. PerUserInstaller brings
 * the exe in through PutExe, which asks the running app to close, stages the copy as the incoming
 * exe and keeps the old one as a backup until the swap succeeds. Install and Update then write
 * shortcuts, the startup value and registry entries through WriteEntries. Uninstall reverses all
 * of this and, on purge, deletes data folders and reports any it could not remove.
 */
using ZensaVik.Contracts;

namespace ZensaVik.Core;

/// <summary>What starting this exe offers: everything ZensaVik does begins here, `--install` and a
/// double-click alike, so a user who never knew an installer existed still ends up installed. The
/// offer is worth making, never forcing.</summary>
public static class InstallDecision
{
    /// <param name="runningExe">Where this copy of the exe is running from.</param>
    /// <param name="running">This copy's version.</param>
    /// <param name="installed">Whether the installed copy is there.</param>
    /// <param name="installedVersion">Its version, or null when unreadable.</param>
    /// <param name="declined">Their last answer to an install, as DeclinedValue seals it.</param>
    public static StartChoice For(InstallFolders f, string runningExe, Version running,
        bool installed, Version? installedVersion, string? declined)
    {
        // Running from the install location means this copy is already the installed one, so
        // nothing is offered, whatever the decline or versions say.
        if (f.IsInstalledExe(runningExe)) return StartChoice.Run;
        // Once per version: a decline holds while this exact copy keeps being started, and releases
        // the moment a newer one arrives.
        if (declined != null
            && string.Equals(declined, DeclinedValue(runningExe, running), StringComparison.OrdinalIgnoreCase))
            return StartChoice.Run;
        // With no installed copy there is nothing to compare versions against, so any copy that
        // wasn't declined gets the install offer.
        if (!installed) return StartChoice.OfferInstall;
        // A copy that is not newer than the installed one opens the installed one (a downgrade counts as no).
        if (installedVersion is not null && !IsNewer(running, installedVersion))
            return StartChoice.OpenInstalled;
        // Reached when the running copy is newer, or when the installed version couldn't be read
        // (null). For example, running 3.1.0 over an installed 3.0.7 offers an update.
        return StartChoice.OfferUpdate;
    }

    /// <summary>Their last answer to an install, sealed to the exe they were asked about.</summary>
    public static string DeclinedValue(string runningExe, Version running)
        => runningExe + "|" + Short(running);

    public static bool IsNewer(Version a, Version b) => Short(a).CompareTo(Short(b)) > 0;

    /// <summary>Four parts on one box and three on another still compare as one thing.</summary>
    public static Version Short(Version v) =>
        new(Math.Max(0, v.Major), Math.Max(0, v.Minor), Math.Max(0, v.Build));

    /// <summary>"3.0.7" out of any FileVersion there is: pluses, dashes and whatever else rides on.</summary>
    public static Version? Parse(string? text)
    {
        // Null, empty or blank text yields null, which InstalledVersion passes on and For treats
        // as an unreadable version.
        if (string.IsNullOrWhiteSpace(text)) return null;
        // Every leading 'v' or 'V' is stripped, so "v3.0.7" reads as "3.0.7".
        string s = text.Trim().TrimStart('v', 'V');
        // Scans the leading run of digits and dots. For "3.0.7+abc" or "3.0.7-beta" it stops at
        // index 5, keeping "3.0.7".
        int i = 0;
        while (i < s.Length && (char.IsDigit(s[i]) || s[i] == '.')) i++;
        // Stray dots at either end are trimmed, so "3.0." parses as 3.0, which Short turns into
        // 3.0.0 because the missing build (-1) becomes 0. A lone "3" fails Version.TryParse and
        // gives null, and four parts are cut to three.
        return Version.TryParse(s[..i].Trim('.'), out Version? v) ? Short(v) : null;
    }
}

/// <summary>The per-user installation: the way ZensaVik comes in, and the way it leaves. It owns the
/// installed exe, the shortcuts, the startup entry, the link protocol and the entry in Settings with Apps.
/// Per-user on purpose: no elevation.</summary>
public sealed class PerUserInstaller(InstallFolders folders, IInstallFiles files, IUserRegistry registry,
    IShortcuts shortcuts, IRunningApp running) : IStartWithWindows
{
    /// <summary>The notification identity every toast and shortcut carries.</summary>
    public const string AppUserModelId = "RENDABEX.ZensaVik";
    /// <summary>How the installer names the maker everywhere it has to: the button, the entry, the summary.</summary>
    public const string Publisher = "Example Software Pty Ltd";
    /// <summary>The one name under that account, Start menu and Settings with Apps.</summary>
    public const string DisplayName = "ZensaVik";
    /// <summary>The uninstall metadata key a per-user installer owns (under HKCU, no WOW node).</summary>
    public const string UninstallKey =
        @"Software\Microsoft\Windows\CurrentVersion\Uninstall\ZensaVik";
    /// <summary>The per-user startup key the switch writes.</summary>
    public const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    /// <summary>
    /// StartsWithWindows reads, writes and deletes this one value name under RunKey, and Uninstall
    /// deletes it.
    /// </summary>
    public const string RunValue = "ZensaVik";
    /// <summary>
    /// Root of the per-user link scheme that WriteEntries fills in and Uninstall deletes as a whole
    /// key.
    /// </summary>
    public const string ProtocolKey = @"Software\Classes\zensavik";
    /// <summary>
    /// The app's own settings key, which only a purging uninstall deletes.
    /// </summary>
    public const string AppKey = @"Software\" + "ZensaVik";
    public const string DeclinedName = "InstallDeclined";

    public InstallFolders Folders => folders;

    /// <summary>
    /// Installed means only that the exe file exists at the install path. The registry entries are
    /// not consulted.
    /// </summary>
    public bool IsInstalled => files.Exists(folders.InstalledExe);
    /// <summary>The floor of their access here: the copy living where this account expects it.</summary>
    public bool Available => IsInstalled;

    /// <summary>The version Settings with Apps shows for the installed copy.</summary>
    public Version? InstalledVersion =>
        IsInstalled ? InstallDecision.Parse(registry.Get(UninstallKey, "DisplayVersion") as string) : null;

    /// <summary>Arguments with spaces inside them are one argument with quotes round them; an exe path is
    /// someone's user name away from having one, and "C:\" from having none.</summary>
    public static string Quote(string path) => "\"" + path + "\"";

    /// <summary>
    /// The startup command is the quoted installed exe plus --tray. It is written every time
    /// startup is switched on.
    /// </summary>
    public string RunCommand => Quote(folders.InstalledExe) + " --tray";

    /// <summary>This account's startup entry, pointing at the installed copy. Writing it on adopts an entry a
    /// copy already made: the value under this name was always the same one.</summary>
    public bool StartsWithWindows
    {
        // Any non-empty string counts as on, even one pointing somewhere other than the installed
        // exe. An empty or non-string value counts as off.
        get { string? v = registry.Get(RunKey, RunValue) as string; return v is { Length: > 0 }; }
        // Switching on always overwrites the value with RunCommand, which is how an entry made by
        // another copy gets adopted.
        set { if (value) registry.SetString(RunKey, RunValue, RunCommand); else registry.DeleteValue(RunKey, RunValue); }
    }

    /// <summary>Everything Settings with Apps reads for this app, value name to value. EstimatedSize is in
    /// KB, rounded up: a copy with one byte left over is not free anymore, and Apps says so.</summary>
    public static IReadOnlyList<(string, object)> UninstallValues(InstallFolders f, Version version, long exeBytes) => [
        ("DisplayName", DisplayName),
        ("DisplayVersion", InstallDecision.Short(version).ToString(3)),
        ("Publisher", Publisher),
        ("DisplayIcon", f.InstalledExe + ",0"),
        ("InstallLocation", f.InstallFolder),
        ("UninstallString", Quote(f.InstalledExe) + " --uninstall"),
        ("QuietUninstallString", Quote(f.InstalledExe) + " --uninstall --quiet"),
        ("URLInfoAbout", "https://www.filesend.example"),
        ("NoModify", 1), ("NoRepair", 1),
        ("EstimatedSize", (int)Math.Min(int.MaxValue, Math.Max(1, (exeBytes + 1023) / 1024)))];

    /// <summary>
    /// Has no arguments, uses the install folder as the working folder, and carries the app's
    /// notification identity.
    /// </summary>
    public Shortcut StartMenuShortcut => new Shortcut(
        folders.StartMenuShortcut, folders.InstalledExe, "", folders.InstallFolder,
        "Send and request files securely", AppUserModelId);
    /// <summary>
    /// Same target, folder and identity as the Start menu shortcut, with only the file path
    /// changed.
    /// </summary>
    public Shortcut DesktopShortcut => StartMenuShortcut with { Path = folders.DesktopShortcut };

    /// <summary>
    /// The exe is placed first, and a failure there returns at once. Later failures report the copy
    /// as done but setup as unfinished, because the exe stays in place.
    /// </summary>
    public InstallResult Install(string sourceExe, Version version, InstallOptions options)
    {
        InstallResult put = PutExe(sourceExe);
        if (!put.Ok) return put;
        try
        {
            shortcuts.Create(StartMenuShortcut);
            // The option works both ways: leaving it off removes a desktop shortcut left from
            // earlier.
            if (options.DesktopShortcut) shortcuts.Create(DesktopShortcut);
            else shortcuts.Delete(folders.DesktopShortcut);
            StartsWithWindows = options.StartWithWindows;
            // Entries are written after the exe is in place because EstimatedSize comes from the
            // installed file's size.
            WriteEntries(version);
            // The folder their first Print to ZensaVik asks them to put files in
            files.CreateDirectory(folders.DefaultPrintFolder);
            return InstallResult.Done;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            return InstallResult.Failed("ZensaVik was copied, but setting it up didn't finish: " + ex.Message);
        }
    }

    /// <summary>The update door: the installed relationship, repeated with this copy, every switch they already
    /// have kept as they have it, and the running copy asked to close before anything is pulled out from under
    /// it.</summary>
    public InstallResult Update(string sourceExe, Version version)
    {
        // The desktop shortcut and startup state are read before the exe is replaced, so the
        // update re-creates what the user already had.
        bool desktop = shortcuts.Exists(folders.DesktopShortcut);
        bool startup = StartsWithWindows;
        InstallResult put = PutExe(sourceExe);
        if (!put.Ok) return put;
        try
        {
            shortcuts.Create(StartMenuShortcut);
            if (desktop) shortcuts.Create(DesktopShortcut);
            // Startup is rewritten only when it was already on, which refreshes the command. An
            // update never switches it on or off.
            if (startup) StartsWithWindows = true;
            WriteEntries(version);
            return InstallResult.Done;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            return InstallResult.Failed("ZensaVik was updated, but its shortcuts or Settings > Apps entry weren't: "
                + ex.Message);
        }
    }

    /// <summary>Every folder ZensaVik keeps under them that a purge deletes: the per-profile data, the
    /// Print to ZensaVik folder, the received folder, and the support folder.</summary>
    public IReadOnlyList<string> PurgedFolders => [
        folders.UserData, folders.RoamingData, folders.ReceivedFolder, folders.DefaultPrintFolder, folders.User.Support];

    /// <summary>The removal door. The running copy is asked to close first.</summary>
    public InstallResult Uninstall(string runningExe, bool purge, Action? purgeKeys = null)
    {
        // Closing comes first. If the app is busy or doesn't answer, nothing at all is removed.
        string? refusal = CloseRunning();
        if (refusal != null) return InstallResult.Failed(refusal);
        try
        {
            shortcuts.Delete(folders.StartMenuShortcut);
            shortcuts.Delete(folders.DesktopShortcut);
            registry.DeleteValue(RunKey, RunValue);
            registry.DeleteKey(ProtocolKey);
            registry.DeleteKey(UninstallKey);
            // Backup and incoming copies from an earlier update go along with the main exe.
            files.Delete(folders.BackupExe);
            files.Delete(folders.IncomingExe);
            // When uninstall runs from the installed copy, the exe and folder are handed to
            // DeleteAfterExit. Otherwise a direct delete is tried first, and an IO or access error
            // falls back to DeleteAfterExit.
            if (folders.IsInstalledExe(runningExe))
                files.DeleteAfterExit(folders.InstalledExe, folders.InstallFolder);
            else
            {
                try { files.Delete(folders.InstalledExe); files.DeleteFolderIfEmpty(folders.InstallFolder); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                { files.DeleteAfterExit(folders.InstalledExe, folders.InstallFolder); }
            }
            // A purge removes the settings keys and then each data folder. A folder that fails is
            // noted and the remaining folders are still tried.
            if (purge)
            {
                purgeKeys?.Invoke(); // the account's settings and secret, through the same safe deletion as the rest
                registry.DeleteKey(AppKey);
                var left = new List<string>();
                foreach (string folder in PurgedFolders)
                    try { files.DeleteFolder(folder); }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { left.Add(folder); }
                // The ZensaVik folder itself goes too if nothing else wanted it, so a clean uninstall leaves
                // no empty folder behind.
                try { files.DeleteFolderIfEmpty(folders.User.Root); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
                // Leftover folders turn the result into a failure that names them, even though the
                // app itself is already removed.
                if (left.Count > 0)
                    return InstallResult.Failed("ZensaVik is uninstalled, but these folders couldn't be deleted: "
                        + string.Join(", ", left));
            }
            return InstallResult.Done;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            // An error in the shortcut or registry steps ends removal there. Steps already done
            // are not undone.
            return InstallResult.Failed("ZensaVik couldn't be removed completely: " + ex.Message);
        }
    }

    /// <summary>The backup exe an update kept as its fallback, removed once it is no longer needed.</summary>
    public void DeleteLeftovers()
    {
        try { files.Delete(folders.BackupExe); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { /* a leftover costs nothing until the next update */ }
    }

    private void WriteEntries(Version version)
    {
        // int values (NoModify, NoRepair, EstimatedSize) are written as DWORDs and all others as
        // strings. EstimatedSize rounds up: 1,025 bytes gives (1025+1023)/1024 = 2 KB, and an
        // empty file still gives 1.
        foreach ((string name, object value) in UninstallValues(folders, version, files.Size(folders.InstalledExe)))
        {
            if (value is int n) registry.SetDword(UninstallKey, name, n);
            else registry.SetString(UninstallKey, name, (string)value);
        }
        // An empty value name sets the key's default value. The empty "URL Protocol" value marks
        // the key as a URL scheme for Windows.
        registry.SetString(ProtocolKey, "", "URL:ZensaVik");
        registry.SetString(ProtocolKey, "URL Protocol", "");
        registry.SetString(ProtocolKey + @"\DefaultIcon", "", folders.InstalledExe + ",0");
        // %1 is replaced by the opened link. It is quoted so a link containing spaces arrives as
        // one argument.
        registry.SetString(ProtocolKey + @"\shell\open\command", "", Quote(folders.InstalledExe) + " \"%1\"");
    }

    /// <summary>The answer to "may we close what is open", as a sentence to never go past: busy, silent, or
    /// nothing in the way.</summary>
    private string? CloseRunning() => running.AskToClose() switch
    {
        CloseAnswer.Busy => "ZensaVik is busy. Finish what it's doing, then try again.",
        CloseAnswer.NoAnswer => "ZensaVik is open and didn't close. Close it, then try again.",
        _ => null,
    };

    /// <summary>The new exe in, the old one kept as the fallback a failed update falls back to.</summary>
    private InstallResult PutExe(string sourceExe)
    {
        if (folders.IsInstalledExe(sourceExe)) return InstallResult.Done; // running where it is: nothing to pull out
        // Captured before anything moves. It decides whether a backup is made and which failure
        // message is returned.
        bool wasThere = files.Exists(folders.InstalledExe);
        string? refusal = CloseRunning();
        if (refusal != null) return InstallResult.Failed(refusal);
        bool backedUp = false;
        try
        {
            files.CreateDirectory(folders.InstallFolder);
            files.Delete(folders.IncomingExe); // a half-written one from the time before
            files.Copy(sourceExe, folders.IncomingExe);
            // verifying the copy is part of the update: half a file that opens is the reason to keep
            // the old one to fall back to
            if (files.Size(folders.IncomingExe) != files.Size(sourceExe))
                throw new IOException("the copy is incomplete");
            // A first install has nothing to back up. An update replaces any older backup with the
            // current exe.
            if (wasThere)
            {
                files.Delete(folders.BackupExe);
                files.Move(folders.InstalledExe, folders.BackupExe);
                backedUp = true;
            }
            // The size-checked incoming copy becomes the installed exe only after the old one has
            // been moved aside.
            files.Move(folders.IncomingExe, folders.InstalledExe);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            try
            {
                // A copy held open can't be deleted; a later update deletes it before its own copy.
                try { files.Delete(folders.IncomingExe); }
                catch (Exception held) when (held is IOException or UnauthorizedAccessException) { }
                // The backup is restored only when it was made and nothing took its place, which
                // means the final move failed.
                if (backedUp && !files.Exists(folders.InstalledExe)) files.Move(folders.BackupExe, folders.InstalledExe);
            }
            catch (Exception back) when (back is IOException or UnauthorizedAccessException)
            { Diag.Warn("Putting the previous ZensaVik.exe back failed", back); }
            return InstallResult.Failed((wasThere ? "ZensaVik couldn't be updated: " : "ZensaVik couldn't be installed: ")
                + ex.Message);
        }
        // The backup is dropped only after a successful swap, and a failure in that cleanup is
        // ignored.
        if (backedUp) DeleteLeftovers();
        return InstallResult.Done;
    }
}
