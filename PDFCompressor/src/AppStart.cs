/*
 * Decides at process start what this copy of the app does. It can run a command-line install or
 * uninstall and exit, set up or hand over to an IT machine-wide install, offer a per-user install
 * or start the installed copy. Otherwise it becomes the single running instance, or passes its
 * command line to the copy already running. Run returns true only when this process should go on
 * and open its own window. The single-instance handle is kept in a static property for the life of
 * the process and can be released and taken back. It also picks which start-with-Windows entry
 * applies and turns that option off for installs on shared PCs without a marker file.
 */
using ZensaVik.Core;
using ZensaVik.Platform.Windows;

namespace PDFCompressor;

internal static class AppStart
{
    /// <summary>Held for the life of the process, and the signal that says it's running.</summary>
    internal static SingleInstance? Instance { get; private set; }

    /// <summary>The running build, for versions and anything that starts a person's install.</summary>
    internal static Version RunningVersion => InstallDecision.Short(typeof(AppStart).Assembly.GetName().Version ?? new(0, 0, 0));

    /// <summary>
    /// Builds a new per-user installer for the running copy on each call. It serves install,
    /// uninstall, the start-up checks and the per-user start-with-Windows entry.
    /// </summary>
    internal static PerUserInstaller Installer() =>
        WindowsInstall.Installer(new RunningZensaVik());

    /// <summary>True when ZensaVik is on this person's machine, whichever way they installed it.</summary>
    internal static bool RunningInstalled => WindowsInstall.RunningInstalled || WindowsInstall.RunningMachineInstalled;

    /// <summary>
    /// Commands, successful hand-offs and forwarding to a running copy all return false. True comes
    /// only from falling through to open this copy, or from a failed hand-off.
    /// </summary>
    internal static bool Run(string[] args)
    {
        AppCommandLine cmd = AppCommandLine.Parse(args);
        // Stored first so the rest of the app sees these arguments. Until this point the property
        // holds the parse of null.
        CommandLine = cmd;

        // Installing, uninstalling and the settings' updates screen all need to know which copy is running,
        // and a person can open ZensaVik more than one way. Has to go in before any of that decides.
        WindowsInstall.SetProcessAppId();

        // Commands finish before any single-instance check, and their result becomes the process
        // exit code.
        if (cmd.Command == AppCommand.Install) { Environment.ExitCode = InstallFromCommandLine(cmd); return false; }
        if (cmd.Command == AppCommand.Uninstall) { Environment.ExitCode = Uninstall(cmd); return false; }

        // IT's machine-wide install (Program Files): set this person up beside it on their first start.
        PerUserInstaller machineInstaller = Installer();
        if (WindowsInstall.RunningMachineInstalled)
        {
            MachineFirstStart firstStart = WindowsInstall.Machine.FirstStart(machineInstaller, WindowsPlatform.SharedHost);
            // Logged only when the first start actually did something.
            if (firstStart != MachineFirstStart.AlreadyDone) Diag.Info($"IT's machine-wide install, first start for this person: {firstStart}.");
        }
        else if (WindowsInstall.Machine.Exists)
        {
            // Outside IT's install, on a machine where IT set one up: log it, and hand over to that copy
            // when that's the choice and nothing else is running.
            Version? machine = WindowsInstall.MachineVersion();
            // The choice uses this build's version and the machine copy's version, which is null
            // when unknown.
            MachineChoice choice = MachineInstall.For(RunningVersion, machine);
            Diag.Info($"Started outside IT's machine-wide install ({machine?.ToString(3) ?? "version unknown"}): {choice}.");
            // Hands over only when no other copy holds the instance. If the machine copy fails to
            // start, StartMachine returns false and this copy carries on.
            if (choice == MachineChoice.OpenMachine && !SingleInstance.IsRunning())
                return !StartMachine(args);
        }
        else if (WindowsInstall.RunningInstalled)
        {
            // Running installed: clear what older installs left behind.
            machineInstaller.DeleteLeftovers();
        }
        else
        {
            // The choice weighs the install folders, this executable's path, both versions and any
            // remembered decline.
            StartChoice choice = InstallDecision.For(machineInstaller.Folders, WindowsInstall.RunningExe,
                RunningVersion, machineInstaller.IsInstalled, machineInstaller.InstalledVersion, WindowsInstall.Declined);
            Diag.Info($"Started from outside the install folder: {choice} (installed {machineInstaller.InstalledVersion?.ToString(3) ?? "no"}).");
            if (choice == StartChoice.OfferInstall || choice == StartChoice.OfferUpdate)
            {
                using InstallForm form = new(machineInstaller, choice == StartChoice.OfferUpdate);
                // OK means the install went through. This process then starts the installed copy
                // and returns false, or true if that start fails so this copy opens instead.
                if (form.ShowDialog() == DialogResult.OK)
                    return !StartInstalled(args);

                // The decline is tied to this executable and version, so clearing it lets the
                // offer come back.
                WindowsInstall.Declined = InstallDecision.DeclinedValue(WindowsInstall.RunningExe, RunningVersion);
                // Otherwise carry on running from where this copy is. The person said no for now, not never.
            }
            else if (choice == StartChoice.OpenInstalled && !SingleInstance.IsRunning())
            {
                // No other copy is up, so there's nothing to hand off to. Start the installed one instead.
                return !StartInstalled(args);
            }
        }

        // Becoming first makes this the running copy. The updater then gets a turn, and this
        // process opens its window only when that call returns false.
        Instance = SingleInstance.TryBecomeFirst();
        if (Instance is not null)
            return !UpdaterStart.InstallAtStart(args);

        // Another copy is already running. Hand this invocation to it (a file dropped on it, --print, etc).
        // If the copy that owns us isn't answering, that's the stuck case, and silence looks like
        // ZensaVik has just gone.
        if (SingleInstance.Send(AppInstance.FromCommandLine(cmd), 5000) == null
            && !cmd.Tray)
            MessageBox.Show("ZensaVik is already open but isn't answering. Close it " +
                "(or restart Windows), then try again.",
                "ZensaVik", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        // Reached after forwarding, whether or not the running copy answered within 5000 ms.
        // Starts with the tray flag skip the warning when there's no answer.
        return false;
    }

    /// <summary>Lets go of being the running instance.</summary>
    internal static void ReleaseInstance()
    {
        // Disposing ends the claim, and clearing the property lets ReacquireInstance try again.
        Instance?.Dispose();
        Instance = null;
    }

    /// <summary>Takes ownership back if nothing else has it, and starts listening for hand-offs.</summary>
    internal static void ReacquireInstance(Func<AppInstance.Message, string>? listen)
    {
        // Does nothing while an instance is already held.
        if (Instance is not null) return;
        // Returns null if another copy got there first; then no listener is attached and Instance
        // stays null.
        Instance = SingleInstance.TryBecomeFirst();
        if (listen != null) Instance?.Listen(listen);
    }

    /// <summary>Whether ZensaVik comes up with Windows: IT's machine-wide entry when running as the
    /// machine copy, the person's own one everywhere else.</summary>
    internal static IStartWithWindows StartWithWindows() =>
        WindowsInstall.RunningMachineInstalled ? WindowsInstall.Machine : Installer();

    /// <summary>Starts IT's machine-wide install.</summary>
    private static bool StartMachine(string[] args)
    {
        // Failure is logged and returns false, so Run carries on with this copy.
        try { WindowsInstall.StartMachine(args); return true; }
        catch (Exception ex) { Diag.Error("Starting IT's machine-wide install failed", ex); return false; }
    }

    /// <summary>Starts the installed copy instead. If it can't, says so, and this copy opens.</summary>
    private static bool StartInstalled(string[] args)
    {
        try
        {
            WindowsInstall.StartInstalled(args);
            return true;
        }
        catch (Exception ex)
        {
            Diag.Error("Starting the installed ZensaVik failed", ex);
            MessageBox.Show("ZensaVik is installed but didn't start: " + ex.Message +
                            "\n\nThis copy will open instead.",
                            "ZensaVik", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            // False here makes Run return true, so this copy opens.
            return false;
        }
    }

    /// <summary>
    /// Install from the command line. A per-user install, same as the first-run prompt's Install, minus the
    /// prompt. Returns the exit code.
    /// </summary>
    private static int InstallFromCommandLine(AppCommandLine c)
    {
        // Options come from the command line and then pass through ForThisPerson, which can switch
        // start-with-Windows off on a shared PC.
        InstallResult result = Installer().Install(WindowsInstall.RunningExe, RunningVersion, ForThisPerson(InstallOptions.From(c)));

        if (result.Ok) Diag.Info($"Installed for this user from the command line (desktop {!c.NoDesktop}, start with Windows {!c.NoStartup}).");
        else Diag.Warn("Install from the command line failed: " + result.Problem);

        // Quiet suppresses the message on success and failure alike; the exit code still tells
        // which happened.
        if (!c.Quiet)
            MessageBox.Show(result.Ok ? "ZensaVik is installed. Open it from the Start menu." : result.Problem,
                "ZensaVik", MessageBoxButtons.OK, result.Ok ? MessageBoxIcon.Information : MessageBoxIcon.Warning);

        // 0 for success, 1 for any failure.
        return result.Ok ? 0 : 1;
    }

    /// <summary>On a shared PC without the shared-host marker, the install leaves start with Windows off.
    /// Everywhere else the options stay as they were.</summary>
    internal static InstallOptions ForThisPerson(InstallOptions o)
    {
        // Any one of these three checks returns the options unchanged.
        if (!WindowsPlatform.SharedHost) return o;
        if (!o.StartWithWindows) return o;
        if (SharedHostMarker.Read(WindowsPlatform.SharedHostMarkerFile) is not null) return o;

        // For example, on a shared host with start-with-Windows asked for and no readable marker,
        // the result is a copy with it switched off.
        return o with { StartWithWindows = false };
    }

    private static int Uninstall(AppCommandLine c)
    {
        PerUserInstaller installer = Installer();

        if (!c.Quiet)
        {
            string note = c.Purge
                ? "This also deletes your ZensaVik settings, keys and received files on this PC. Evidence receipts and records you saved in Documents\\ZensaVik stay. Documents received and not collected can't be opened afterwards."
                : "Your settings, keys, received files and records stay on this PC.";
            // The default button is the second one (Cancel), so pressing Enter declines. Declining
            // returns 1 without uninstalling.
            if (MessageBox.Show("Uninstall ZensaVik?\n\n" + note, "Uninstall ZensaVik",
                    MessageBoxButtons.OKCancel, c.Purge ? MessageBoxIcon.Warning : MessageBoxIcon.Question,
                    MessageBoxDefaultButton.Button2) != DialogResult.OK)
                return 1;
        }

        Diag.Info("Uninstalling for this user" + (c.Purge ? ", with purge" : "") + ".");
        // The staff key isn't in the data folder, so a purge deletes it separately.
        InstallResult result = installer.Uninstall(WindowsInstall.RunningExe, c.Purge, c.Purge ? DeleteStaffKey : null);
        if (!result.Ok) Diag.Warn("Uninstall failed: " + result.Problem);
        // Diag keeps the log open; a purge lets go of it.
        if (c.Purge) Diag.Use(null);

        if (!c.Quiet)
            MessageBox.Show(result.Ok ? "ZensaVik is uninstalled." : result.Problem,
                "Uninstall ZensaVik", MessageBoxButtons.OK, result.Ok ? MessageBoxIcon.Information : MessageBoxIcon.Warning);

        // 0 for success, 1 for failure or a declined prompt.
        return result.Ok ? 0 : 1;
    }

    /// <summary>Removes the staff key, for the uninstall's purge.</summary>
    private static void DeleteStaffKey()
    {
        // Failures are logged rather than thrown, so they don't reach the uninstall that called
        // this.
        try { WindowsPlatform.StaffKeys.Delete(); }
        catch (Exception ex) { Diag.Warn("Deleting the staff key failed", ex); }
    }

    /// <summary>The parsed command line.</summary>
    internal static AppCommandLine CommandLine { get; private set; } = AppCommandLine.Parse(null);
}
