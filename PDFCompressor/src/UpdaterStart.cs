/*
 * Installs an already downloaded update at start-up and starts the new version when that works.
 * Every path that does not end in a launch returns false, so the running version carries on: not
 * an installed copy, nothing to install, a failed install, or any exception. The instance AppStart
 * holds is released just before the installed app is started, and taken back, with the install
 * undone, if starting fails.
 */
using ZensaVik.Core;
using ZensaVik.Core.Updates;
using ZensaVik.Platform.Windows;

namespace PDFCompressor;

/// <summary>
/// Installs an update that is already waiting on disk when the app starts, before anything
/// windowed has been built.
/// </summary>
internal static class UpdaterStart
{
    /// <summary>The version that is running.</summary>
    internal static SemVersion Current => SemVersion.From(AppStart.RunningVersion);

    /// <summary>
    /// Swaps in an update that is already on disk, before anything windowed has been built.
    /// True when it handled the launch (installed the update and started the new version);
    /// false to carry on with the installed version.
    /// </summary>
    internal static bool InstallAtStart(string[] args)
    {
        try
        {
            if (!WindowsUpdates.RunningInstalled)
            {
                return false;
            }
            var service = WindowsUpdates.Service(Current);
            // Stale pending updates are cleared before the check, so ShouldInstallPending only
            // sees what remains.
            service.ClearStalePending();
            if (!service.ShouldInstallPending())
            {
                return false;
            }

            var updater = WindowsUpdates.SelfUpdater();
            if (!service.InstallPending(updater).Ok)
            {
                return false;
            }

            AppStart.ReleaseInstance();
            try
            {
                WindowsInstall.StartInstalled(args);
                Diag.Info("Installed the waiting update at start-up; starting the new version.");
                return true;
            }
            catch (Exception x)
            {
                Diag.Error("Starting the updated ZensaVik failed", x);
                // The install is undone before the instance is taken back, so the launch continues
                // with the running version.
                service.UndoInstall(updater);
                AppStart.ReacquireInstance(null);
                return false;
            }
        }
        catch (Exception x)
        {
            // Any exception from the steps above ends here, and start-up continues without the
            // update.
            Diag.Error("Installing the waiting update at start-up failed", x);
            return false;
        }
    }
}
