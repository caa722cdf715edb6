/*
 * Builds a one-line profile summary for support logs from system metrics, machine registry keys,
 * the user's DPAPI key folder and two files in the app's user folder. Summary runs each probe
 * through a local helper that turns any exception into its type name in parentheses, so one
 * failing probe doesn't lose the rest. SamePc has a side effect: it rewrites its stored hash
 * whenever the machine differs, so each start is compared with the one before. The internal
 * helpers return typed answers for other callers, while the private ones build log text from the
 * same registry reads.
 */
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using ZensaVik.Core;
using Microsoft.Win32;

namespace ZensaVik.Platform.Windows;

/// <summary>
/// The profile this user is running on, summarised for support: whether the session is a
/// remote one, whether the machine can have more than one of them at the same time.
/// </summary>
public static class UserProfileCheck
{
    [DllImport("user32.dll")]
    static extern int GetSystemMetrics(int index);

    /// <summary>Where the hashed id of the PC of the last start is kept.</summary>
    static string MachineFile => Path.Combine(WindowsPlatform.UserFolder, "last-pc.txt");

    /// <summary>The saved Microsoft sign-in for this user.</summary>
    static string MicrosoftCache => Path.Combine(WindowsPlatform.UserFolder, "microsoft-signin.cache");

    /// <summary>One line for the log: remote?, terminal server?, the FSLogix/Entra details, and whether this machine has been seen before.</summary>
    public static string Summary()
    {
        var parts = new List<string>();
        var sid = SharedHostCheck.Sid() ?? "";
        // Each probe is added in order, so the summary always has one entry per probe, e.g.
        // "(SecurityException)" in place of a probe that threw.
        void Part(Func<string> part)
        {
            try { parts.Add(part()); }
            catch (Exception e) { parts.Add("(" + e.GetType().Name + ")"); }
        }
        // Reads the same metric as RemoteSession; any non-zero value counts as remote.
        Part(() => "remote session " + YesNo(GetSystemMetrics(0x1000) != 0));
        Part(() => "multi-session " + YesNo(MultiSession()));
        Part(() => "FSLogix " + FsLogix(sid));
        Part(() => "joined " + Joined());
        Part(() => TemporaryProfile(sid) ? "TEMPORARY profile" : "profile normal");
        Part(() => WindowsKeys(sid));
        Part(SamePc);
        // True shows "readable" and false "UNREADABLE". Null shows "none saved", which also covers
        // a saved file that couldn't be read for I/O or access reasons.
        Part(() => "Microsoft sign-in " + (MicrosoftSignInReadable() is bool ok ? ok ? "readable" : "UNREADABLE" : "none saved"));
        // A non-null policy value is shown as is; otherwise the shared-host state is reported as
        // detected.
        Part(() => "shared host " + (WindowsPlatform.SharedHost ? "YES" : "no") + (SharedHostCheck.Policy() is { } p ? $" (policy {p})" : " (detected)") + (WindowsPlatform.UseWindowsSignIn ? ", Windows sign-in for email" : ""));
        return "Profile: " + string.Join(", ", parts) + ".";
    }

    /// <summary>Is there a Microsoft sign-in saved for this user, and can this account open it? Null when none is saved or the file couldn't be read.</summary>
    public static bool? MicrosoftSignInReadable()
    {
        if (!File.Exists(MicrosoftCache)) return null;
        try
        {
            // The decrypted bytes are thrown away; only whether Unprotect succeeds under the
            // current user's scope matters.
            ProtectedData.Unprotect(File.ReadAllBytes(MicrosoftCache), null, DataProtectionScope.CurrentUser);
            return true;
        }
        // Saved under another account, or this account's key for it is gone.
        catch (CryptographicException) { return false; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
    }

    static string YesNo(bool b) => b ? "yes" : "no";

    /// <summary>Came in over a remote session (RDP/remote app), not a local console logon?</summary>
    internal static bool RemoteSession() => GetSystemMetrics(0x1000) != 0;

    /// <summary>Running on a multi-session terminal-server installation (not single-session Windows 10/11)?</summary>
    internal static bool MultiSession()
    {
        using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
        // A missing key or value yields empty strings, so the check below is false.
        var edition = key?.GetValue("EditionID") as string ?? "";
        var product = key?.GetValue("ProductName") as string ?? "";
        return edition.Equals("ServerRdsh", StringComparison.OrdinalIgnoreCase) || product.Contains("multi-session", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Running on Windows Server rather than a workstation.</summary>
    internal static bool WindowsServer()
    {
        using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
        return (key?.GetValue("InstallationType") as string ?? "").Equals("Server", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>FSLogix roaming containers enabled, and whether this session has one?</summary>
    internal static bool FsLogixSession(string sid)
    {
        using var profiles = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\FSLogix\Profiles");
        // Convert.ToString with the invariant culture gives "1" for a DWORD 1 or a string "1", and
        // an empty string for a missing value, so only those two forms count as enabled.
        if (profiles == null || Convert.ToString(profiles.GetValue("Enabled"), System.Globalization.CultureInfo.InvariantCulture) != "1") return false;
        // A subkey named by this user's SID under Sessions marks a session that has a container.
        using var session = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\FSLogix\Profiles\Sessions\" + sid);
        return session != null;
    }

    /// <summary>The Entra/domain join state as a <see cref="JoinType"/>: cloud under CloudDomainJoin\JoinInfo, domain from IPGlobalProperties.</summary>
    internal static JoinType JoinKind()
    {
        using var joinInfo = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\CloudDomainJoin\JoinInfo");
        // Any subkey under JoinInfo counts as a cloud join; an empty or missing key counts as
        // none.
        var cloud = joinInfo != null && joinInfo.SubKeyCount > 0;
        var domain = IPGlobalProperties.GetIPGlobalProperties().DomainName.Length > 0;
        // Both checks true gives Hybrid; otherwise cloud wins over domain, then None.
        return cloud && domain ? JoinType.Hybrid : cloud ? JoinType.Entra : domain ? JoinType.Domain : JoinType.None;
    }

    static string FsLogix(string sid)
    {
        using var profiles = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\FSLogix\Profiles");
        // Unlike FsLogixSession, a present but disabled install is reported. For example, enabled
        // with a Sessions entry gives "yes (this session)", and disabled without one gives
        // "installed, off".
        if (profiles == null) return "no";
        var enabled = Convert.ToString(profiles.GetValue("Enabled"), System.Globalization.CultureInfo.InvariantCulture) == "1";
        using var session = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\FSLogix\Profiles\Sessions\" + sid);
        return (enabled ? "yes" : "installed, off") + (session == null ? "" : " (this session)");
    }

    static string Joined()
    {
        using var k = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\CloudDomainJoin\JoinInfo");
        var cloud = k != null && k.SubKeyCount > 0;
        var domain = IPGlobalProperties.GetIPGlobalProperties().DomainName.Length > 0;
        // Same tests as JoinKind, in the same order, turned into log text.
        return cloud && domain ? "hybrid (Entra and domain)" : cloud ? "Entra" : domain ? "domain" : "neither";
    }

    // A temporary profile: the 0x800 State flag, or a profile folder named TEMP.
    static bool TemporaryProfile(string sid)
    {
        using var k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList\" + sid);
        var path = k?.GetValue("ProfileImagePath") as string ?? "";
        // A missing key or State value reads as 0, which is never temporary.
        var state = Convert.ToInt32(k?.GetValue("State") ?? 0, System.Globalization.CultureInfo.InvariantCulture);
        // For example, State 0x800, or a ProfileImagePath ending in a folder named TEMP, counts as
        // temporary.
        return (state & 0x800) != 0 || Path.GetFileName(path).StartsWith("TEMP", StringComparison.OrdinalIgnoreCase);
    }

    // The user's DPAPI master keys under Protect\{SID}: their count and ages show whether the
    // profile brought them along.
    static string WindowsKeys(string sid)
    {
        // Looks in the roaming application data folder under Microsoft\Protect\<SID>.
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft", "Protect", sid);
        if (!Directory.Exists(folder)) return "Windows keys for the user: none";
        var files = Directory.GetFiles(folder)
            .Select(f => new FileInfo(f)).Where(f => Guid.TryParse(f.Name, out _)).ToList();
        if (files.Count == 0) return "Windows keys for the user: none";
        // Creation times are in local time, and a single file gives the same oldest and newest.
        var oldest = files.Min(f => f.CreationTime);
        var newest = files.Max(f => f.CreationTime);
        return $"Windows keys for the user {files.Count} (oldest {oldest:yyyy-MM-dd HH:mm}, newest {newest:yyyy-MM-dd HH:mm})";
    }

    /// <summary>Whether this is the same machine as the last time the app started, so a difference shows when support reads the log.</summary>
    static string SamePc()
    {
        // The 64-bit registry view reads the real MachineGuid even from a 32-bit process. The
        // machine name is used when it is missing.
        using var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
        var id = key?.GetValue("MachineGuid") as string ?? Environment.MachineName;
        // The id is lower-cased, salted with a fixed prefix and hashed, and only the first 12 hex
        // digits are kept, so the raw id is never written to disk.
        var hex = Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes("ZensaVik-pc-v1|" + id.ToLowerInvariant())))[..12];
        var last = File.Exists(MachineFile) ? File.ReadAllText(MachineFile).Trim() : "";
        // The file is written only when the hash changed, creating the folder first, so the next
        // start compares with this machine.
        if (last != hex) { Directory.CreateDirectory(WindowsPlatform.UserFolder); File.WriteAllText(MachineFile, hex); }
        // An empty or missing stored value means no earlier start was recorded.
        return last.Length == 0 ? "first start noted" : last == hex ? "same PC as last start" : "DIFFERENT PC from last start (rebuilt, or another host)";
    }
}
