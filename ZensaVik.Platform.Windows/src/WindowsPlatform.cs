/*
 * Holds the process-wide Windows choices: the secret and key stores, the shared-host and sign-in
 * decisions, the app folders, and the first-run and version details. DecideSharedHost runs first
 * at launch and sets SharedHost, UseWindowsSignIn and the device keys. UnlockUserData then opens
 * the secret store and switches the staff keys to ones wrapped with the same user key. The stores
 * are static, so every caller sees the same state.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using ZensaVik.Core;

namespace ZensaVik.Platform.Windows;

/// <summary>The app-level choices.</summary>
public static class WindowsPlatform
{
    /// <summary>The shared secret store the settings live behind.</summary>
    public static ISecretStore Secrets => secrets;

    /// <summary>The per-account keys.</summary>
    public static IStaffKeys StaffKeys => staffKeys;
    /// <summary>The device identity for license proofs.</summary>
    public static IDeviceKeys DeviceKeys { get; private set; } = new CngDeviceKeys();

    /// <summary>True on a shared host; decided once at launch (DecideSharedHost).</summary>
    public static bool SharedHost { get; private set; }

    /// <summary>True when the sign-in should be Windows's own.</summary>
    public static bool UseWindowsSignIn { get; private set; }

    /// <summary>True once the user's data has been opened for this run.</summary>
    public static bool UserDataUnlocked => secrets.Unlocked;

    /// <summary>Called once at launch, before the settings are read.</summary>
    public static void DecideSharedHost()
    {
        // The signals are read once and fed to both decisions, so the two decisions rest on the
        // same readings.
        var signals = SharedHostCheck.Signals();
        SharedHost = SharedHostPolicy.Decide(SharedHostCheck.Policy(), signals);
        UseWindowsSignIn = SharedHostPolicy.UseWindowsSignIn(
            SharedHostCheck.WindowsSignInPolicy(), SharedHost, signals);
        // On a shared host the device keys are replaced by in-memory ones, built from the CNG
        // keys' hardware ID hash.
        if (SharedHost) DeviceKeys = new MemoryDeviceKeys(() => new CngDeviceKeys().HardwareIdHash());
    }

    public static string RoamingFolder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ZensaVik");

    public static string SharedHostMarkerFile => Path.Combine(RoamingFolder, "shared-host.json");

    /// <summary>The user's data opened, once their world is up.</summary>
    public static void UnlockUserData(byte[] userKey)
    {
        // The secret store is unlocked first, and UserDataUnlocked reports its state.
        secrets.Unlock(userKey);
        // The same key reaches the account's own storage, switched in place.
        var local = (byte[])userKey.Clone();               // the secrets store zeroes its copy
        // The Windows account's hash and display name are stored with the wrapped keys.
        var windowsAccount = new CngStaffKeys();
        staffKeys.Use(new WrappedStaffKeys(local,
            keyFile: Path.Combine(RoamingFolder, "staff-key.k1"),
            registrationFile: Path.Combine(RoamingFolder, "staff-key-shared.json"),
            accountHash: windowsAccount.AccountHash,
            displayName: windowsAccount.DisplayName));
    }

    /// <summary>The per-user local folder.</summary>
    public static string UserFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZensaVik");

    /// <summary>Moves the older app's local folder (PDFCompressor) into the user folder.</summary>
    public static bool MoveOldUserFolder() => UserFolderMove.Move(
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PDFCompressor"),
        UserFolder);

    /// <summary>Engine folders left behind by older versions: "engine-*"
    /// under the user folder.</summary>
    public static int RemoveOldEngines()
    {
        // Only folders actually deleted are counted. A folder that fails to delete is skipped, and
        // a failure to list the user folder returns the count so far.
        var removed = 0;
        try
        {
            if (!Directory.Exists(UserFolder)) return 0;
            foreach (var folder in Directory.EnumerateDirectories(UserFolder, "engine-*"))
            {
                try
                {
                    Directory.Delete(folder, true);
                    removed++;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        return removed;
    }

    /// <summary>First run's date: the earliest of a shared file and the registry,
    /// written back to both.</summary>
    public static DateTimeOffset FirstRun()
    {
        var now = DateTimeOffset.UtcNow;
        // The shared file sits beside the practice file, so every account that uses it reads the
        // same date.
        var sharedFile = Path.Combine(Path.GetDirectoryName(Paths.PracticeFile)!, "first-run.txt");
        DateTimeOffset? sharedDate = null, localDate = null;
        try
        {
            // An unreadable or unparsable shared file leaves its date unset and is later
            // overwritten.
            if (File.Exists(sharedFile) &&
                DateTimeOffset.TryParse(File.ReadAllText(sharedFile).Trim(), null,
                                        System.Globalization.DateTimeStyles.RoundtripKind, out var d))
                sharedDate = d;
        }
        catch { }
        try
        {
            // CreateSubKey opens the key under the current user and creates it if it is missing.
            using var key = Registry.CurrentUser.CreateSubKey(@"Software\ZensaVik")!;
            if (key.GetValue("FirstRun") is string s &&
                DateTimeOffset.TryParse(s, null, System.Globalization.DateTimeStyles.RoundtripKind, out var d))
                localDate = d;
        }
        catch { }

        // Now is always a candidate, so Min always has a value. If the shared file's date is older
        // than the registry's, the shared date wins and is written to the registry.
        var date = new[] { sharedDate, localDate, (DateTimeOffset?)now }.Where(d => d.HasValue).Min()!.Value;
        if (date > now) date = now;                    // a forward-set clock shouldn't lock them out
        var text = date.ToString("o");
        // Each store is rewritten only when it differs from the chosen date, so both end up
        // holding the same round-trip text. Write failures are ignored.
        if (sharedDate != date) { try { Paths.CreateSharedFolder(Path.GetDirectoryName(sharedFile)!); File.WriteAllText(sharedFile, text); } catch { } }
        if (localDate != date)
        {
            try { using var key = Registry.CurrentUser.CreateSubKey(@"Software\ZensaVik")!; key.SetValue("FirstRun", text); } catch { }
        }
        return date;
    }

    /// <summary>"Windows 11 23H2 (build 22631.3007, 64-bit)". Builds from 22000
    /// are Windows 11, though the registry's product name still says Windows 10.</summary>
    public static string WindowsVersion()
    {
        // Off Windows there is no such key, and the runtime's string names the system.
        if (!OperatingSystem.IsWindows()) return Environment.OSVersion.VersionString;
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
            var product = key?.GetValue("ProductName") as string ?? "Windows";
            // DisplayVersion is preferred, with ReleaseId used when it is absent. UBR is appended
            // after a dot only when it is present.
            var release = key?.GetValue("DisplayVersion") as string ?? key?.GetValue("ReleaseId") as string ?? "";
            var build = key?.GetValue("CurrentBuildNumber") as string ?? "";
            var revision = key?.GetValue("UBR");
            if (int.TryParse(build, out var number) && number >= 22000)
                product = product.Replace("Windows 10", "Windows 11");
            return $"{product} {release}".Trim() +
                   $" (build {build}{(revision != null ? "." + revision : "")}, {(Environment.Is64BitOperatingSystem ? "64" : "32")}-bit)";
        }
        catch
        {
            // Any failure while reading the registry falls back to the runtime's OS version
            // string.
            return Environment.OSVersion.VersionString;
        }
    }

    public static IAppPaths Paths { get; } = new WindowsAppPaths();

    /// <summary>
    /// The DPAPI-backed store stays locked until UnlockUserData runs.
    /// </summary>
    private static readonly UserKeySecrets secrets = new(new DpapiSecretStore());
    /// <summary>
    /// These keys start on the Windows account's CNG keys, and UnlockUserData switches them to the
    /// wrapped ones.
    /// </summary>
    private static readonly SwitchableStaffKeys staffKeys = new(new CngStaffKeys());

    public static IReceivedFiles ReceivedFiles { get; } = new WindowsReceivedFiles();
}
