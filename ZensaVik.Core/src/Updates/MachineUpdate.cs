/*
 * Decides what the scheduled maintenance task should do about a machine-wide update, and what it
 * should remember between runs. Decide applies the AutoUpdate policy, then checks the manifest's
 * version and MSI, and picks doing nothing, installing, or asking running copies to close first.
 * After a close request, AfterClosing installs or waits, and After turns the plan into the
 * MachineUpdateState to store. AfterClosing reads that state on the next round to measure the wait
 * against MaxWait.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using ZensaVik.Core.Updates;

namespace ZensaVik.Core.Updates;

// What a maintenance round decided to do about a machine update, and why.
public sealed record MachineUpdatePlan(MachineUpdateAction Action, string Why);

// What the task remembers between runs: which version it is waiting to install, and since when.
public sealed record MachineUpdateState(string? WaitingFor, DateTimeOffset? WaitingSince);

// The whole of deciding whether (and which) machine update the maintenance task should act on, separate from driving
// it. A machine update is one ZensaVik's scheduled task installs once for every user on the machine.
public static class MachineUpdate
{
    // The scheduled task's folder, name and full path in Task Scheduler.
    public const string TaskFolder = "ZensaVik";
    public const string TaskName = "Update";
    public const string TaskPath = @"\ZensaVik\Update";

    // The switch the task runs ZensaVik with.
    public const string UpdateSwitch = "--machine-update";

    // The switch for the updater the task launches.
    public const string UpdaterSwitch = "--machine-updater";

    // The switch that asks a running ZensaVik to close for an update.
    public const string CloseSwitch = "--close-for-update";

    // ZensaVik's exit codes when asked to close for an update.
    public const int ClosedExit = 0;        // closed (or wasn't running) - the update can go ahead
    public const int BusyExit = 2;          // working on something and not yet finished - ask again later
    public const int NoAnswerExit = 3;      // asked, and nobody has answered yet

    // The switch for a run from a copy of ZensaVik rather than the installed one.
    public const string CopySwitch = "--from-copy";

    // Where, under ZensaVik's user data folder, what it downloads to install later is kept.
    public const string FolderName = "Updates";

    public const string DownloadFolderName = "Download";
    public const string CopyName = "ZensaVik-updater.exe";
    public const string StateFile = "update-state.json";
    /// <summary>
    /// MsiCheck compares this, ignoring case, against an MSI's trimmed UpgradeCode.
    /// </summary>
    public const string UpgradeCode = "{56FE18CC-C1E1-479F-B9E0-CB0EB9A085A6}"; // ZensaVik's own MSI identity

    // How long a maintenance round will put off a machine update because someone is using ZensaVik, before
    // installing anyway.
    public static readonly TimeSpan MaxWait = TimeSpan.FromDays(3);

    // IT policy first, then whether there is a newer version with an MSI, then whether anyone has ZensaVik open.
    public static MachineUpdatePlan Decide(SemVersion installed, UpdateManifest m, int? policy, bool inUse, MachineUpdateState state, DateTimeOffset now)
    {
        // Only 0 and 2 switch updates off; any other policy value, or none, goes on to the version
        // check.
        if (policy == 0)
            return new(MachineUpdateAction.Off, "IT has turned automatic updates off (AutoUpdate = 0)");
        if (policy == 2)
            return new(MachineUpdateAction.Off, "IT updates ZensaVik itself (AutoUpdate = 2)");
        // An equal or older manifest version counts as up to date, so an older version is never
        // installed.
        if (m.Version.CompareTo(installed) <= 0)
            return new(MachineUpdateAction.UpToDate, $"{installed} is up to date");
        // A newer version without an MSI is treated as up to date, because every install path here
        // goes through an MSI.
        if (m.Msi is null)
            return new(MachineUpdateAction.UpToDate, $"{m.Version} has no MSI");
        // inUse only chooses between asking to close first and installing straight away;
        // AfterClosing then judges what closing achieved.
        return inUse
            ? new(MachineUpdateAction.CloseThenInstall, $"{m.Version} is newer than {installed}; asking ZensaVik to close")
            : new(MachineUpdateAction.Install, $"{m.Version} is newer than {installed}, and nobody has ZensaVik open");
    }

    // After asking ZensaVik to close: install, or wait until the wait has gone on for MaxWait.
    public static MachineUpdatePlan AfterClosing(bool allClosed, UpdateManifest m, MachineUpdateState state, DateTimeOffset now)
    {
        if (allClosed)
            return new(MachineUpdateAction.Install, $"{m.Version}: everyone's ZensaVik closed");
        // The version being waited for matters: a different one starts its wait afresh.
        var since = state.WaitingFor == m.Version.ToString() && state.WaitingSince is { } t ? t : now;
        // The stored start is kept only when the stored version matches; otherwise the start is
        // now, which always gives Wait. With a MaxWait of 3 days, a start 2 days ago still waits,
        // while one 3 or more days ago installs.
        return now - since < MaxWait
            ? new(MachineUpdateAction.Wait, $"{m.Version} is waiting: someone is busy in ZensaVik (waiting since {since:yyyy-MM-dd HH:mm} UTC)")
            : new(MachineUpdateAction.Install, $"{m.Version} has waited {MaxWait.TotalDays:0} days: installing for the next restart");
    }

    // What to remember about this round's decision: when this version's wait began, or nothing if it isn't waiting.
    public static MachineUpdateState After(MachineUpdatePlan plan, UpdateManifest m, MachineUpdateState before, DateTimeOffset now)
        => plan.Action != MachineUpdateAction.Wait
            ? new(null, null)
            : new(m.Version.ToString(), before.WaitingFor == m.Version.ToString() && before.WaitingSince is { } t ? t : now);

    // Whether the MSI installed, from its exit code.
    // 0 is a clean install; 1641 and 3010 are success too - it installed, and a restart is needed for it to take effect.
    public static bool Installed(int exitCode, out bool restartNeeded)
    {
        // 1641 and 3010 set restartNeeded. Any other code, zero aside, counts as a failed install
        // with restartNeeded false.
        restartNeeded = exitCode == 1641 || exitCode == 3010;
        return exitCode is 0 or 1641 or 3010;
    }

    /// <summary>
    /// The UpgradeCode check comes first, and only an MSI with ZensaVik's code has its version
    /// checked by UpdateVerifier.VersionCheck. A null code is reported as "none".
    /// </summary>
    public static VerifyResult MsiCheck(string productVersion, string upgradeCode, SemVersion expected)
        => !string.Equals(upgradeCode?.Trim(), UpgradeCode, StringComparison.OrdinalIgnoreCase)
            ? VerifyResult.Fail($"it isn't ZensaVik's MSI (UpgradeCode {upgradeCode ?? "none"})")
            : UpdateVerifier.VersionCheck(productVersion, expected);
}

// Stands in for the running app when the scheduled task itself updates the machine: there is nothing here to close.
public sealed class ThisProcess : IRunningApp
{
    /// <summary>
    /// Always answers NotRunning, so a close request here never finds anyone busy.
    /// </summary>
    public CloseAnswer AskToClose() => CloseAnswer.NotRunning;
}
