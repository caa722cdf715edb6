/*
 * Resolves the update policy from registry values into an UpdatePolicy. A machine-scope mode wins,
 * and a user-scope mode applies only when the machine's value is missing or out of range. Either
 * one marks the policy managed. With neither, the user's own tick picks On or NotifyOnly, and the
 * policy is unmanaged, so Off only ever comes from an IT scope. The pre-release opt-in resolves
 * separately, scope by scope.
 */
using System.Runtime.Versioning;

namespace ZensaVik.Core.Updates;

/// <summary>The machine's says-so from IT. Machine-wide governs; per-user decides only where the machine is silent.</summary>
/// <remarks>The value names and their spellings are the IT-facing contract.</remarks>
[SupportedOSPlatform("windows")]
public sealed record UpdatePolicy(AutoUpdateMode Mode, bool Managed, bool AllowPreRelease)
{
    /// <summary>The registry key and value names the policy is read from.</summary>
    public const string PolicyKey = @"Software\Policies\ZensaVik";
    /// <summary>
    /// Holds the mode as a number from 0 to 2, read through Known.
    /// </summary>
    public const string AutoUpdateValue = "AutoUpdate";
    /// <summary>
    /// Holds 0 or 1, read through Bool.
    /// </summary>
    public const string AllowPreReleaseValue = "AllowPrerelease";
    public const string TestManifestValue = "UpdateManifestUrlForTesting";

    /// <summary>A scope either names a usable mode (managed) or says nothing (falls through to the user's own, unmanaged). Allow-pre-release resolves from the highest scope that set it at all, mode or not.</summary>
    public static UpdatePolicy Resolve(int? machine, int? user, bool userTick, int? machinePreRelease = null, int? userPreRelease = null)
    {
        // With machine 5, which is out of range, and user 1, the user's mode governs and the
        // policy is still marked managed.
        var governing = Known(machine) ?? Known(user);
        // With machine 0 and user 1 the result is false, because the machine scope set it. When no
        // scope sets it, the opt-in is off.
        var allowPreRelease = Bool(machinePreRelease) ?? Bool(userPreRelease) ?? false;
        return governing is { } mode ? new UpdatePolicy(mode, Managed: true, allowPreRelease) : new UpdatePolicy(userTick ? AutoUpdateMode.On : AutoUpdateMode.NotifyOnly, Managed: false, allowPreRelease);
    }

    /// <summary>The three modes, spelled as numbers. Anything else reads as nothing at all, so a typo falls through to the next scope.</summary>
    private static AutoUpdateMode? Known(int? v) => v is >= 0 and <= 2 ? (AutoUpdateMode)v : null;

    /// <summary>
    /// Any other number, such as 2, reads as unset, so the next scope decides.
    /// </summary>
    private static bool? Bool(int? v) => v switch { 0 => false, 1 => true, _ => null };

    /// <summary>Whether the schedule should tick at all.</summary>
    public bool ChecksAutomatically => Mode != AutoUpdateMode.Off;
}

/// <summary>What one check amounted to.</summary>
public sealed record UpdateCheckResult(CheckOutcome Outcome, UpdatePlan? Plan, UpdateManifest? Manifest, PendingUpdate? Pending, string? Problem);
