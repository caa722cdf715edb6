/*
 * Joins the install logic in Core to this PC: the per-user layout built from the user's own
 * folders, IT's machine-wide copy (where the machine's ZensaVik key says, else Program Files), the
 * running exe, the stored install decline, the process's notification identity, and starting the
 * installed or machine copy. Off Windows an exe is started through the runtime that runs this one.
 */
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using ZensaVik.Core;

namespace ZensaVik.Platform.Windows;

/// <summary>Where ZensaVik is installed on this PC, and how this copy relates to it.</summary>
public static class WindowsInstall
{
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    static extern int SetCurrentProcessExplicitAppUserModelID(string appId);

    /// <summary>This user's install layout.</summary>
    public static InstallFolders Folders { get; } = InstallFolders.ForThisUser();

    /// <summary>IT's machine-wide install.</summary>
    public static MachineInstall Machine { get; } = new(MachineFolder(), new WindowsInstallFiles(), new WindowsUserRegistry());

    /// <summary>The exe this process runs from.</summary>
    public static string RunningExe =>
        Assembly.GetEntryAssembly()?.Location is { Length: > 0 } exe ? exe : Process.GetCurrentProcess().MainModule!.FileName;

    /// <summary>This copy is this user's installed one.</summary>
    public static bool RunningInstalled => Folders.IsInstalledExe(RunningExe);

    /// <summary>This copy is IT's machine-wide one.</summary>
    public static bool RunningMachineInstalled => Machine.IsMachineExe(RunningExe);

    /// <summary>The machine copy's file version, or null when it isn't there or has none.</summary>
    public static Version? MachineVersion() =>
        Machine.Exists ? InstallDecision.Parse(FileVersionInfo.GetVersionInfo(Machine.Exe).FileVersion) : null;

    /// <summary>The per-user installer, asking <paramref name="running"/> to close before it changes anything.</summary>
    public static PerUserInstaller Installer(IRunningApp running) =>
        new(Folders, new WindowsInstallFiles(), new WindowsUserRegistry(), new WindowsShortcuts(), running);

    /// <summary>Their last answer to the install offer (<see cref="InstallDecision.DeclinedValue"/>); null clears it.</summary>
    public static string? Declined
    {
        get => new WindowsUserRegistry().Get(PerUserInstaller.AppKey, PerUserInstaller.DeclinedName) as string;
        set
        {
            if (value is null) new WindowsUserRegistry().DeleteValue(PerUserInstaller.AppKey, PerUserInstaller.DeclinedName);
            else new WindowsUserRegistry().SetString(PerUserInstaller.AppKey, PerUserInstaller.DeclinedName, value);
        }
    }

    /// <summary>Gives this process the identity its shortcuts and notifications carry; Windows only.</summary>
    public static void SetProcessAppId()
    {
        if (OperatingSystem.IsWindows()) SetCurrentProcessExplicitAppUserModelID(PerUserInstaller.AppUserModelId);
    }

    /// <summary>Starts IT's machine-wide copy with these arguments; throws when it can't.</summary>
    public static void StartMachine(string[] args) => Start(Machine.Exe, args);

    /// <summary>Starts this user's installed copy with these arguments; throws when it can't.</summary>
    public static void StartInstalled(string[] args) => Start(Folders.InstalledExe, args);

    static void Start(string exe, string[] args)
    {
        var arguments = string.Join(" ", args.Select(PerUserInstaller.Quote));
        // Off Windows an exe has no loader of its own: it runs through this runtime.
        var start = OperatingSystem.IsWindows()
            ? new ProcessStartInfo(exe, arguments)
            : new ProcessStartInfo(Process.GetCurrentProcess().MainModule!.FileName, PerUserInstaller.Quote(exe) + " " + arguments);
        start.UseShellExecute = false;
        start.WorkingDirectory = Path.GetDirectoryName(exe)!;
        using var process = Process.Start(start);
    }

    /// <summary>The folder IT installed to, as the machine's ZensaVik key records it, else Program Files.</summary>
    static string MachineFolder()
    {
        try
        {
            using var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var key = machine.OpenSubKey(MachineInstall.MachineKey);
            if (key?.GetValue(MachineInstall.FolderValue) is string { Length: > 0 } folder) return folder;
        }
        catch (Exception e) when (e is System.Security.SecurityException or UnauthorizedAccessException or IOException) { }
        // Where a system names no Program Files (Mono), the folder it keeps programs for everyone in.
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) is { Length: > 0 } programs ? programs : "/usr/lib", "ZensaVik");
    }
}
