/*
 * Gathers what the updater needs from Windows: the manifest source and the auto-update and
 * prerelease settings from the ZensaVik policy keys, the per-user uninstall entry that marks an
 * installed copy, and the update-state file and download folder under local app data. Every
 * registry read treats a missing key, a value of the wrong type, or a security, access or I/O
 * exception as absent rather than as a failure. Service combines these into an UpdateService that
 * shares the single Store instance. StartDownloaded launches the package the service later
 * fetches. Policy is handed over as a delegate, so the registry and state file are read each time
 * the service invokes it.
 */
using Microsoft.Win32;
using ZensaVik.Core;
using ZensaVik.Core.Updates;
using System.Diagnostics;

namespace ZensaVik.Platform.Windows;

/// <summary>
/// Update plumbing that needs the registry and a known folder: the
/// configured manifest source and the per-machine policy, resolved the way
/// SR-US-020 says (HKLM over HKCU), and the state file that survives the
/// installer rewriting the install folder.
/// </summary>
public static class WindowsUpdates
{
    /// <summary>
    /// The configured source: the compile-time placeholder in a release,
    /// or <c>HKLM\Software\Policies\ZensaVik\UpdateManifestUrlForTesting</c>
    /// where a test build allows it (SR-US-018). A policy hive the service
    /// can't read counts as absent, not as an error, so an install that
    /// can't write policy still takes updates from the placeholder.
    /// </summary>
    public static UpdateSource Source()
    {
        // Stays null when the key or value is missing, when the hive is unreadable, or when the
        // value isn't a string, because the as-cast drops a DWORD stored there. UpdateSource.From
        // then receives null.
        string? policy = null;
        try
        {
            using RegistryKey? key = Registry.LocalMachine.OpenSubKey(UpdatePolicy.PolicyKey);
            policy = key?.GetValue(UpdatePolicy.TestManifestValue) as string;
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            // Unreadable hive: fall through to the compiled default.
        }
        // A non-null refusal is only logged. The source returned alongside it is used either way.
        UpdateSource source = UpdateSource.From(policy, out string? refusal);
        if (refusal != null) Diag.Warn($"Update: {refusal}.");
        return source;
    }

    /// <summary>
    /// Whether the running copy is the registered one, the caller end of
    /// <see cref="UpdateService.UninstallableTarget"/> (SR-US-024 step 7).
    /// Per-user is enough here: <c>ArpRegistry</c> writes the entry under
    /// <c>HKCU</c>, so version.json alone would pass a portable copy and
    /// the check would not stop it doing anything.
    /// </summary>
    public static bool RunningInstalled
    {
        get
        {
            // Checked first, so a copy outside the install location never reaches the registry
            // read.
            if (!WindowsInstall.RunningInstalled) return false;
            try
            {
                const string path = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\ZensaVik";
                using RegistryKey? key = Registry.CurrentUser.OpenSubKey(path);
                // A missing key, a non-string value and an empty string all count as not
                // installed.
                return key?.GetValue("DisplayVersion") is string version && version.Length > 0;
            }
            catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException)
            {
                // An uninstall key that can't be read counts as not installed rather than as an
                // error.
                return false;
            }
        }
    }

    /// <summary>
    /// The policy for this apply, resolved from the machine and user
    /// policy keys.
    /// </summary>
    public static UpdatePolicy Policy(bool userTick) => UpdatePolicy.Resolve(
        Dword(Registry.LocalMachine, UpdatePolicy.AutoUpdateValue),
        Dword(Registry.CurrentUser, UpdatePolicy.AutoUpdateValue),
        userTick,
        Dword(Registry.LocalMachine, UpdatePolicy.AllowPreReleaseValue),
        Dword(Registry.CurrentUser, UpdatePolicy.AllowPreReleaseValue));

    /// <summary>
    /// The policy with the auto-install tick taken from the stored state.
    /// </summary>
    public static UpdatePolicy Policy() => Policy(Store.Load().AutoInstall);

    /// <summary>
    /// Where <c>update-state.json</c> lives (SR-US-024 step 6).
    /// </summary>
    public static string StateFile =>
        Path.Combine(WindowsInstall.Folders.LocalAppData, "ZensaVik", "update-state.json");

    /// <summary>
    /// Where a downloaded package lands.
    /// </summary>
    public static string DownloadFolder =>
        Path.Combine(WindowsInstall.Folders.LocalAppData, "ZensaVik", "Updates");

    /// <summary>
    /// The service wired to the real registry, file system and process
    /// launcher. The downloader is injectable on the service so the tests
    /// never touch this.
    /// </summary>
    public static UpdateService Service(SemVersion current) =>
        new(new UpdateClient(Source()),
            Store,
            new WindowsAuthenticode(),
            DownloadFolder,
            current,
            installed: RunningInstalled,
            policy: Policy);

    /// <summary>
    /// Each call builds a new SelfUpdate with fresh platform helpers. It shares nothing with
    /// Service except the install folders.
    /// </summary>
    public static SelfUpdate SelfUpdater() => new(WindowsInstall.Folders, new WindowsInstallFiles(),
        new WindowsUserRegistry(), new WindowsShortcuts(), new WindowsAuthenticode());

    /// <summary>
    /// Starts a downloaded package from its own folder without waiting for
    /// it, so the service can return before the installer stops it.
    /// </summary>
    public static void StartDownloaded(string exe) => Process.Start(new ProcessStartInfo(exe)
    {
        UseShellExecute = false,
        WorkingDirectory = Path.GetDirectoryName(exe)!,
    });

    /// <summary>
    /// Reads one value from the ZensaVik policy key of the given hive. Only a REG_DWORD, which the
    /// registry API returns as int, is used. A string "1" or a QWORD therefore comes back null,
    /// just like a missing value, and Policy passes that null to UpdatePolicy.Resolve.
    /// </summary>
    private static int? Dword(RegistryKey hive, string name)
    {
        try
        {
            using RegistryKey? key = hive.OpenSubKey(UpdatePolicy.PolicyKey);
            return key?.GetValue(name) is int value ? value : null;
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            return null;
        }
    }

    /// <summary>
    /// One store serves the whole process and is created when the class is first used. Service and
    /// the parameterless Policy both read through it, and Policy calls Load on every call.
    /// </summary>
    public static UpdateStateStore Store { get; } = new(StateFile);
}
