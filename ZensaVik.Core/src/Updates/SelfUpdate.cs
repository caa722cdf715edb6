/*
 * Installs a downloaded update over the per-user install from inside the running copy. Apply
 * checks the waiting exe again (size, SHA-256, signature and version, through UpdateVerifier) and
 * then lets PerUserInstaller.Update swap it in, which keeps the old exe as the backup until the
 * swap is done and rewrites the shortcuts and the Settings with Apps entry. The running copy is
 * the one installing, so nothing else is asked to close. On Windows the backup is the running
 * exe, renamed, so it outlives the swap; RollBack puts it back when the new version doesn't start.
 */
namespace ZensaVik.Core.Updates;

public sealed class SelfUpdate(InstallFolders folders, IInstallFiles files, IUserRegistry registry,
    IShortcuts shortcuts, IAuthenticode authenticode)
{
    /// <param name="Ok">The new version is installed.</param>
    /// <param name="Verified">The waiting copy passed its checks; false means it must not be tried again.</param>
    /// <param name="Problem">Why it didn't install, in words; null when it did.</param>
    public sealed record Outcome(bool Ok, bool Verified, string? Problem);

    /// <summary>Checks the waiting copy again and swaps it in for the installed exe.</summary>
    public Outcome Apply(PendingUpdate pending)
    {
        if (SemVersion.Parse(pending.Version) is not { } version)
            return new Outcome(false, false, "its version can't be read");
        // Checked again here: the file sat on disk since it was downloaded.
        var verdict = UpdateVerifier.Verify(pending.File, version, pending.Size, pending.Sha256, authenticode);
        if (!verdict.Ok) return new Outcome(false, false, verdict.Problem ?? "failed its checks");
        var installed = new PerUserInstaller(folders, files, registry, shortcuts, new ThisCopy()).Update(pending.File, version.Core);
        return new Outcome(installed.Ok, true, installed.Problem);
    }

    /// <summary>Puts the exe the last update replaced back in place, and the version Settings
    /// with Apps shows back to <paramref name="current"/>. False when there is no backup or it
    /// couldn't be moved.</summary>
    public bool RollBack(SemVersion current)
    {
        if (!files.Exists(folders.BackupExe)) return false;
        try
        {
            files.Delete(folders.InstalledExe);
            files.Move(folders.BackupExe, folders.InstalledExe);
            registry.SetString(PerUserInstaller.UninstallKey, "DisplayVersion", current.Core.ToString(3));
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Diag.Warn("Putting the previous ZensaVik.exe back failed", e);
            return false;
        }
    }

    /// <summary>The copy installing the update is the one running, and it needs no asking.</summary>
    private sealed class ThisCopy : IRunningApp
    {
        public CloseAnswer AskToClose() => CloseAnswer.NotRunning;
    }
}
