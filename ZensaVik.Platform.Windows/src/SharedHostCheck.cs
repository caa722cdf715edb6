/*
 * Reads what decides whether this PC is a shared host: the session signals from UserProfileCheck
 * and IT's two policy values. A policy value is a DWORD under the machine's ZensaVik policy key;
 * a missing key, a value of another type or an unreadable hive reads as no policy.
 */
using System.Security.Principal;
using Microsoft.Win32;
using ZensaVik.Core;
using ZensaVik.Core.Updates;

namespace ZensaVik.Platform.Windows;

/// <summary>The readings <see cref="SharedHostPolicy"/> decides from.</summary>
public static class SharedHostCheck
{
    /// <summary>This session's signals, read now.</summary>
    public static SharedHostSignals Signals() => new(
        // The remote-session metric comes from user32, which only Windows has.
        OperatingSystem.IsWindows() && UserProfileCheck.RemoteSession(),
        UserProfileCheck.MultiSession(),
        UserProfileCheck.WindowsServer(),
        Sid() is { } sid && UserProfileCheck.FsLogixSession(sid),
        UserProfileCheck.JoinKind());

    /// <summary>IT's shared-host policy: 1 on, 0 off, null when not set.</summary>
    public static int? Policy() => Dword(SharedHostPolicy.PolicyValue);

    /// <summary>IT's Windows sign-in policy: 1 on, 0 off, null when not set.</summary>
    public static int? WindowsSignInPolicy() => Dword(SharedHostPolicy.WindowsSignInValue);

    /// <summary>The Windows account's SID, or null where the runtime has none (Mono).</summary>
    internal static string? Sid()
    {
        try { return WindowsIdentity.GetCurrent().User?.Value; }
        catch (NotImplementedException) { return null; }
    }

    static int? Dword(string name)
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(UpdatePolicy.PolicyKey);
            return key?.GetValue(name) is int value ? value : null;
        }
        catch (Exception e) when (e is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            return null;
        }
    }
}
