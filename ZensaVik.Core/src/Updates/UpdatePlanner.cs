/*
 * Turns one check's facts into an UpdatePlan. Decide runs a fixed chain of gates in order: a
 * missing manifest, a candidate that isn't newer or is a pre-release without the opt-in, the same
 * version failing within the retry window, and a portable copy. Only a candidate that passes all
 * of them reaches the policy mode, which picks between telling and downloading. The required flag
 * is worked out before any gate and carried through every early exit, so a caller still learns the
 * copy is below the floor when nothing is offered. CanInstallNow and InstallPendingNow then decide
 * when an installer runs, and UpdatedNotice decides whether the post-install notice appears.
 */
namespace ZensaVik.Core.Updates;

/// <summary>What the updater does with one check's facts.</summary>
public sealed record UpdatePlan(UpdateAction Action, bool Required, InstallWhen When, string Note)
{
    /// <summary>Nothing to offer; the note says why.</summary>
    public static UpdatePlan Nothing(string note, bool required = false) => new(UpdateAction.None, required, InstallWhen.OnClick, note);
}

public static class UpdatePlanner
{
    public const string RequiredReason = "This update is required for security.";

    /// <summary>How long a bad version stays out of reach of the automatic tick before it's offered again.</summary>
    public static readonly TimeSpan RetryAfterFailure = TimeSpan.FromHours(24);

    /// <summary>The menu always checks; every other trigger only when the policy checks automatically.</summary>
    public static bool ShouldCheck(UpdatePolicy policy, UpdateTrigger trigger) => trigger == UpdateTrigger.Menu || policy.ChecksAutomatically;

    /// <summary>Below the manifest's version floor.</summary>
    public static bool IsRequired(SemVersion current, SemVersion? minimum) => minimum != null && current < minimum;

    /// <summary>The candidate beats the running copy and is one this copy may take. A pre-release without the opt-in is not on offer.</summary>
    public static bool IsOffered(SemVersion current, SemVersion candidate, bool allowPreRelease) => candidate > current && (allowPreRelease || !candidate.IsPreRelease);

    /// <summary>Same version, failed here within <see cref="RetryAfterFailure"/>. A failure on a different version isn't held against this one.</summary>
    public static bool RecentlyFailed(FailedUpdate? failure, SemVersion version, DateTimeOffset now)
        => failure is not null && SemVersion.Parse(failure.Version) is { } failed && failed.Equals(version) && now - failure.At < RetryAfterFailure;

    /// <summary>What a check amounts to; the note explains the decision even when it's just "up to date".</summary>
    public static UpdatePlan Decide(UpdateFacts f)
    {
        // Worked out before the first exit so every Nothing plan still carries it; with current
        // 1.2.0 and minimum 1.3.0 the plan is required even when there is no manifest.
        var required = IsRequired(f.Current, f.Minimum);
        if (f.Latest is null)
        {
            return UpdatePlan.Nothing("no manifest", required);
        }

        var offered = f.Latest.Version;
        if (!IsOffered(f.Current, offered, f.Policy.AllowPreRelease))
        {
            // A pre-release above the running copy can only have failed IsOffered for lack of the
            // opt-in, so it gets its own note: current 2.0.0 with offered 2.1.0-beta reads "is a
            // pre-release". A pre-release at or below the current version falls to "isn't newer".
            return UpdatePlan.Nothing(offered.IsPreRelease && offered > f.Current ? $"{offered} is a pre-release" : $"{offered} isn't newer than {f.Current}", required);
        }

        // The failure record holds one version, so publishing a newer release lifts the hold at
        // once, while a failure older than RetryAfterFailure expires by itself.
        if (RecentlyFailed(f.LastFailure, offered, f.Now))
        {
            return UpdatePlan.Nothing($"{offered} failed its checks in the last day", required);
        }

        // A portable copy is only told about the update.
        if (!f.Installed)
        {
            // This gate sits before the mode switch, so even a required update on a portable copy
            // is only told about and never downloaded.
            return new UpdatePlan(UpdateAction.Tell, required, InstallWhen.OnClick, "portable copy");
        }

        // Arm order matters: the guarded NotifyOnly arm must come before the plain one. The
        // discard arms catch On and any other value, so an optional update is downloaded to be
        // offered, and a required one is downloaded to install when safe.
        return f.Policy.Mode switch
        {
            AutoUpdateMode.Off => new UpdatePlan(UpdateAction.Tell, required, InstallWhen.OnClick, "updates off by IT policy"),

            // On an unmanaged machine a required version is still fetched.
            AutoUpdateMode.NotifyOnly when required && !f.Policy.Managed => new UpdatePlan(UpdateAction.Download, true, InstallWhen.WhenSafe, "required"),
            AutoUpdateMode.NotifyOnly => new UpdatePlan(UpdateAction.Tell, required, InstallWhen.OnClick, f.Policy.Managed ? "notify only (IT policy)" : "notify only"),

            _ when !required => new UpdatePlan(UpdateAction.Download, false, InstallWhen.Offer, "automatic"),
            _ => new UpdatePlan(UpdateAction.Download, true, InstallWhen.WhenSafe, "required"),
        };
    }

    /// <summary>When the installer may run. Busy never; the user's own click any time; otherwise as <paramref name="when"/> allows.</summary>
    public static bool CanInstallNow(bool busy, bool windowHidden, bool idleScreen, InstallWhen when, bool userAsked)
    {
        // Busy is checked before userAsked, so even the user's own click can't start the installer
        // while busy.
        if (busy)
        {
            return false;
        }

        // With Offer, a visible window and no click, the result is false. With WhenSafe and an
        // idle screen, it is true even while the window shows. OnClick falls to the default, so
        // only userAsked runs it.
        return userAsked || when switch
        {
            InstallWhen.Offer => windowHidden,
            InstallWhen.WhenSafe => windowHidden || idleScreen,
            _ => false,
        };
    }

    /// <summary>May the tick run the recorded installer now: approved by the user, required on an unmanaged machine that checks, or automatic mode.</summary>
    public static bool InstallPendingNow(PendingUpdate? pending, SemVersion current, bool installed, UpdatePolicy policy)
        => pending is not null && installed && SemVersion.Parse(pending.Version) is { } v && IsOffered(current, v, allowPreRelease: true)
           && (pending.UserApproved || (pending.Required && !policy.Managed && policy.Mode != AutoUpdateMode.Off) || policy.Mode == AutoUpdateMode.On);

    /// <summary>The "Updated to …" notice to show once, and only while the running version is the one recorded.</summary>
    public static InstalledUpdate? UpdatedNotice(UpdateState state, SemVersion current)
        => state.Installed is { Shown: false } i && SemVersion.Parse(i.Version) is { } v && v.Equals(current) ? i : null;
}
