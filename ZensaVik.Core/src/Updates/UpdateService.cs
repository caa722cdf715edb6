/*
 * Runs the program's update cycle and keeps its memory in a JSON file. CheckAsync reads the
 * policy, fetches the manifest and lets UpdatePlanner pick an action. For a download it calls
 * DownloadCoreAsync, which reuses or downloads the installer, has UpdateVerifier check it and
 * stores it as Pending. InstallPending later hands Pending to SelfUpdate and records the result as
 * Installed or Failed, and TakeUpdatedNotice or UndoInstall close out that install. Every step
 * reads and writes UpdateState through UpdateStateStore, which reloads the file on each call, so
 * nothing is cached in memory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using ZensaVik.Core.Updates;

namespace ZensaVik.Core.Updates;

/// <summary>
/// The whole updater behind one call: <see cref="CheckAsync"/>.
/// It decides what to do (<see cref="UpdatePlanner"/>), downloads the installer
/// (<see cref="UpdateClient"/>), checks it
/// (<see cref="UpdateVerifier"/>), and records where things stand (<see cref="UpdateState"/>).
///
/// Settings is read at call time through <see cref="policy"/>.
/// </summary>
public sealed class UpdateService
{
    private readonly UpdateClient client;
    private readonly UpdateStateStore store;
    private readonly IAuthenticode authenticode;
    private readonly string downloadFolder;
    /// <summary>
    /// The running version; every "is it newer" decision below compares against this value.
    /// </summary>
    private readonly SemVersion current;
    private readonly bool installed;
    private readonly Func<UpdatePolicy> policy;
    private readonly TimeProvider time;
    /// <summary>
    /// One permit shared by CheckAsync and DownloadAsync, so DownloadCoreAsync only ever runs while
    /// this is held.
    /// </summary>
    private readonly SemaphoreSlim busy = new(1, 1);

    /// <param name="policy">read for every call, so a changed setting applies at
    /// the next check.</param>
    public UpdateService(UpdateClient client, UpdateStateStore store, IAuthenticode authenticode,
        string downloadFolder, SemVersion current, bool installed,
        Func<UpdatePolicy> policy, TimeProvider? clock = null)
    {
        this.client = client;
        this.store = store;
        this.authenticode = authenticode;
        this.downloadFolder = downloadFolder;
        this.current = current;
        this.installed = installed;
        this.policy = policy;
        // With no clock given, the system clock is used for LastCheck, failure times and install
        // times.
        time = clock ?? TimeProvider.System;
    }

    /// <summary>The version this program runs as.</summary>
    public SemVersion Current => current;

    /// <summary>False when running from the build folder; nothing is installed.</summary>
    public bool Installed => installed;

    /// <summary>Where the manifest comes from.</summary>
    public UpdateSource Source => client.Source;

    /// <summary>What was downloaded, and how the last attempt went.</summary>
    public UpdateStateStore Store => store;

    /// <summary>The policy, read at call time.</summary>
    public UpdatePolicy Policy => policy();

    /// <summary>Everything the updater remembers.</summary>
    public UpdateState State => store.Load();

    /// <summary>The oldest version of this program the server still accepts. Null until a check
    /// has read it from the server, and then until the server names one.</summary>
    public SemVersion? Minimum => SemVersion.Parse(store.Load().MinAppVersion);

    /// <summary>True when the running version is older than the server's minimum.</summary>
    public bool Required => UpdatePlanner.IsRequired(current, Minimum);

    /// <summary>Records the server's minimum; false when nothing changed.</summary>
    public bool SetMinimum(string? minimum)
    {
        if (minimum is null) return false;
        // An unparseable minimum, where Parse gives null, becomes the empty string and is then
        // treated like "no minimum".
        string normalised = SemVersion.Parse(minimum)?.ToString() ?? "";
        var state = store.Load();
        // A stored null and an empty normalised value both compare as "". For example, with
        // nothing stored and the server sending an unparseable value, nothing is saved and the
        // method returns false.
        if ((state.MinAppVersion ?? "") == normalised) return false;
        // Empty is stored as null, so the serialiser's WhenWritingNull setting leaves the property
        // out of the file.
        state.MinAppVersion = normalised.Length > 0 ? normalised : null;
        store.Save(state);
        if (normalised.Length > 0)
            Diag.Info($"Update: the server's minimum app version is {normalised}.");
        else
            Diag.Info("Update: the server has no minimum app version.");
        return true;
    }

    /// <summary>
    /// One check, the way <paramref name="trigger"/> asks.
    /// </summary>
    public async Task<UpdateCheckResult> CheckAsync(UpdateTrigger trigger, CancellationToken ct)
    {
        var pol = policy();
        if (!UpdatePlanner.ShouldCheck(pol, trigger))
            return new(CheckOutcome.Skipped, null, null, null, null);
        // The zero timeout means a second check doesn't wait. It returns Skipped at once while
        // another check or download holds the semaphore.
        if (!await busy.WaitAsync(0, ct))
            return new(CheckOutcome.Skipped, null, null, null, "a check is already running");

        try
        {
            if (client.Source.IsTest)
                Diag.Warn("Update check: using the test manifest address set by the PC's administrator: " +
                          client.Source.ManifestUrl);

            var m = await client.FetchManifestAsync(ct);
            // LastCheck is stamped before the null test, so a failed fetch still counts as a
            // check. The returned state also supplies MinAppVersion and Failed for the plan.
            var state = store.Update(s => s.LastCheck = time.GetUtcNow());
            if (m is null) return new(CheckOutcome.Failed, null, null, null, "couldn't check");

            var plan = UpdatePlanner.Decide(new UpdateFacts(
                current, m, SemVersion.Parse(state.MinAppVersion), installed,
                pol, trigger, state.Failed, time.GetUtcNow()));
            Diag.Info($"Update check ({trigger}): running {current}, latest {m.Version}, " +
                      $"{plan.Action} ({plan.Note})" + (plan.Required ? ", required" : "") + ".");

            if (plan.Action == UpdateAction.None)
            {
                // When the planner does nothing but the latest version is newer and recently
                // failed, the result is DownloadFailed rather than UpToDate, so the person sees
                // why they aren't updated.
                return UpdatePlanner.RecentlyFailed(state.Failed, m.Version, time.GetUtcNow()) &&
                       m.Version > current
                    ? new(CheckOutcome.DownloadFailed, plan, m, null,
                        "it failed its checks earlier today; ZensaVik tries again tomorrow")
                    : new(CheckOutcome.UpToDate, plan, m, null, null);
            }
            if (plan.Action == UpdateAction.Tell)
                return new(CheckOutcome.Available, plan, m, null, null);

            // An automatic download passes userApproved false; only DownloadAsync can record
            // approval.
            return await DownloadCoreAsync(m, plan, userApproved: false, ct);
        }
        finally
        {
            busy.Release();
        }
    }

    /// <summary>
    /// Downloads the update the person asked for.
    /// <paramref name="userApproved"/> records that they did.
    /// </summary>
    public async Task<UpdateCheckResult> DownloadAsync(UpdateManifest manifest, bool userApproved,
        CancellationToken ct)
    {
        // Both early returns run before the semaphore is taken. A version that isn't offered
        // reports UpToDate, and a recent failure refuses without downloading.
        if (!UpdatePlanner.IsOffered(current, manifest.Version, policy().AllowPreRelease))
            return new(CheckOutcome.UpToDate, null, manifest, null, null);
        if (UpdatePlanner.RecentlyFailed(store.Load().Failed, manifest.Version, time.GetUtcNow()))
            return new(CheckOutcome.DownloadFailed, null, manifest, null,
                "it failed its checks earlier today; ZensaVik tries again tomorrow");

        // Unlike CheckAsync, this waits for a running check to finish instead of skipping.
        await busy.WaitAsync(ct);
        try
        {
            // The plan is built here rather than by the planner. Its Required flag comes from the
            // stored minimum through the Required property.
            var plan = new UpdatePlan(UpdateAction.Download, Required,
                InstallWhen.OnClick, "clicked");
            return await DownloadCoreAsync(manifest, plan, userApproved, ct);
        }
        finally
        {
            busy.Release();
        }
    }

    private async Task<UpdateCheckResult> DownloadCoreAsync(UpdateManifest m, UpdatePlan plan,
        bool userApproved, CancellationToken ct)
    {
        var state = store.Load();

        // Already here? A verified copy of the same version and hash that is still on disk
        // is not downloaded again.
        var pending = state.Pending;
        // All three must hold: same parsed version, identical hash string (compared with ==, so
        // case matters) and the file still on disk. Otherwise the installer is downloaded again.
        if (pending is not null && SemVersion.Parse(pending.Version) is { } pendingVersion &&
            pendingVersion.Equals(m.Version) && pending.Sha256 == m.Sha256 && File.Exists(pending.File))
        {
            // Approval only ever goes from false to true; a later automatic check never clears it.
            if (userApproved && !pending.UserApproved)
                state = store.Update(s => s.Pending = pending with { UserApproved = true });
            return new(CheckOutcome.Ready, plan, m, state.Pending, null);
        }

        string downloaded;
        try
        {
            downloaded = await client.DownloadAsync(m, downloadFolder, ct);
        }
        catch (UpdateDownloadException e)
        {
            // Only download errors reach Fail, which records a failure or forgets the pending
            // copy.
            Fail(m.Version, e.Message);
            return new(CheckOutcome.DownloadFailed, plan, m, null, e.Message);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Diag.Warn("Update download: couldn't write the file", e);
            // A local write error records no failure, so the next check tries the download again.
            return new(CheckOutcome.DownloadFailed, plan, m, null, "the download couldn't be saved");
        }

        var verdict = UpdateVerifier.Verify(downloaded, m, authenticode);
        if (!verdict.Ok)
        {
            // The rejected file is deleted before the failure is recorded, and only if it lies
            // inside the download folder.
            DeleteDownload(downloaded);
            Fail(m.Version, verdict.Problem ?? "failed its checks");
            return new(CheckOutcome.DownloadFailed, plan, m, null, verdict.Problem);
        }

        var pendingV = new PendingUpdate(
            m.Version.ToString(), downloaded, m.Sha256, m.Size, m.Notes,
            Required: plan.Required, UserApproved: userApproved);
        // Storing Pending and clearing Failed happen in one write, so a success wipes an earlier
        // refusal.
        store.Update(s => { s.Pending = pendingV; s.Failed = null; });
        Diag.Info($"Update {m.Version} downloaded and verified (signed by " +
                  "RENDABEX Technologies Pty Ltd).");
        return new(CheckOutcome.Ready, plan, m, pendingV, null);
    }

    /// <summary>Records a copy that failed its checks, so it isn't tried again until tomorrow;
    /// a missing download only forgets the waiting copy.</summary>
    private void Fail(SemVersion version, string reason)
    {
        // The match is on the exact message text. Any other wording, even with the same meaning,
        // is recorded as a failure that blocks retries.
        if (reason == UpdateVerifier.Missing)
        {
            Diag.Warn($"Update {version}: the download is missing. It's downloaded again at the next check.");
            store.Update(s =>
            {
                // Pending.Version was written with SemVersion.ToString in DownloadCoreAsync, so
                // comparing strings of the same form finds the matching copy.
                if (s.Pending is { } p && p.Version == version.ToString()) s.Pending = null;
            });
            return;
        }
        Diag.Warn($"Update {version} refused: {reason}. The download was deleted; it's tried again tomorrow.");
        store.Update(s =>
        {
            s.Failed = new FailedUpdate(version.ToString(), time.GetUtcNow(), reason);
            if (s.Pending is { } p && p.Version == version.ToString()) s.Pending = null;
        });
    }

    /// <summary>Only a file inside the download folder is deleted.</summary>
    private void DeleteDownload(string path)
    {
        try
        {
            string full = Path.GetFullPath(path);
            // The trailing separator stops a sibling folder from matching. With folder "C:\dl",
            // the path "C:\dl2\x.exe" doesn't start with "C:\dl\", so it isn't deleted.
            string folder = Path.GetFullPath(downloadFolder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // The comparison ignores case, so a path differing from the folder only in letter case
            // still counts as inside it.
            if (full.StartsWith(folder, StringComparison.OrdinalIgnoreCase)) UpdateClient.TryDelete(full);
        }
        catch (Exception e) when (e is ArgumentException or NotSupportedException or
            PathTooLongException)
        {
        }
    }

    /// <summary>True when the downloaded copy should be installed now.</summary>
    public bool ShouldInstallPending() =>
        UpdatePlanner.InstallPendingNow(store.Load().Pending, current, installed, policy());

    /// <summary>The copy sitting on the disk, or null.</summary>
    public PendingUpdate? Pending => store.Load().Pending;

    /// <summary>Removes a downloaded copy that is no longer newer than what is running, so a
    /// downloaded copy only ever waits to be installed.</summary>
    public void ClearStalePending()
    {
        var pending = store.Load().Pending;
        // Returns when there is no pending copy, or when its version parses and is still offered.
        // Pre-releases are allowed here so a policy change alone doesn't drop one. An unparseable
        // version falls through and is cleared.
        if (pending is null || SemVersion.Parse(pending.Version) is { } v &&
            UpdatePlanner.IsOffered(current, v, allowPreRelease: true))
            return;
        // The record is cleared before the file is deleted, so a failed delete still leaves no
        // pending copy behind.
        store.Update(s => s.Pending = null);
        DeleteDownload(pending.File);
        Diag.Info($"Update: the waiting download ({pending.Version}) isn't newer than {current}; deleted.");
    }

    /// <summary>Hands the downloaded copy to <see cref="SelfUpdate"/> to install, and records
    /// the result.</summary>
    public SelfUpdate.Outcome InstallPending(SelfUpdate self)
    {
        var state = store.Load();
        if (state.Pending is not { } pending)
            return new SelfUpdate.Outcome(false, true, "no update is waiting");
        // The same staleness test as ClearStalePending, repeated because the running version may
        // have changed since the copy was downloaded.
        if (SemVersion.Parse(pending.Version) is not { } parsed ||
            !UpdatePlanner.IsOffered(current, parsed, allowPreRelease: true))
        {
            store.Update(s => s.Pending = null);
            DeleteDownload(pending.File);
            return new SelfUpdate.Outcome(false, true,
                $"the waiting update ({pending.Version}) isn't newer than {current}");
        }

        // SelfUpdate decides both whether the copy passed its checks (Verified) and whether it
        // installed (Ok).
        var result = self.Apply(pending);
        if (!result.Verified)
        {
            // It failed its checks; it isn't tried again until tomorrow
            DeleteDownload(pending.File);
            Fail(parsed, result.Problem ?? "failed its checks");
            return result;
        }
        // A verified copy that didn't install keeps its Pending record and file, so it can be
        // installed on a later attempt.
        if (!result.Ok)
        {
            Diag.Warn($"Update {pending.Version}: installing failed, the previous version stays: {result.Problem}");
            return result;
        }

        store.Update(s =>
        {
            s.Pending = null;
            // From records the running version and Shown starts false, so the next run can report
            // the change once.
            s.Installed = new InstalledUpdate(pending.Version, current.ToString(), pending.Notes,
                time.GetUtcNow(), Shown: false);
        });
        DeleteDownload(pending.File);
        Diag.Info($"Updated the installed copy from {current} to {pending.Version}.");
        return result;
    }

    /// <summary>Puts the previous version back when a new one was installed and then did not
    /// start, and forgets the install.</summary>
    public void UndoInstall(SelfUpdate self)
    {
        // The running version is handed to RollBack. The install record is cleared whether or not
        // the restore worked, so TakeUpdatedNotice finds no install record afterwards.
        bool restored = self.RollBack(current);
        store.Update(s => s.Installed = null);
        Diag.Warn(restored
            ? $"Update: the new version didn't start, so {current} was put back."
            : "Update: the new version didn't start, and the previous one couldn't be put back.");
    }

    /// <summary>What changed in the last install, once, the first time this program runs after it.</summary>
    public InstalledUpdate? TakeUpdatedNotice()
    {
        var state = store.Load();
        var notice = UpdatePlanner.UpdatedNotice(state, current);
        if (notice is null) return null;
        // Shown is saved as true before the notice is returned, so the stored record marks it as
        // handed out.
        store.Update(s => s.Installed = notice with { Shown = true });
        return notice;
    }
}

/// <summary>Everything the updater keeps between runs. Plain and serialisable; <see cref="UpdateStateStore"/> owns
/// the file.</summary>
public sealed class UpdateState
{
    /// <summary>
    /// Set by CheckAsync whenever it reaches the server, whether or not the manifest arrived.
    /// </summary>
    public DateTimeOffset? LastCheck { get; set; }

    /// <summary>The oldest program version the server accepts, as last read from it.</summary>
    public string? MinAppVersion { get; set; }

    /// <summary>A checked copy waiting for a convenient moment to install.</summary>
    public PendingUpdate? Pending { get; set; }

    /// <summary>The last copy that failed its checks; it is not downloaded again until
    /// tomorrow.</summary>
    public FailedUpdate? Failed { get; set; }

    /// <summary>Set by the last install, shown once at the next run.</summary>
    public InstalledUpdate? Installed { get; set; }

    /// <summary>
    /// When the file lacks this property, deserialisation keeps the initialiser, so it reads as
    /// true.
    /// </summary>
    public bool AutoInstall { get; set; } = true;
}

/// <param name="Required">The update was required when it was downloaded.</param>
public sealed record PendingUpdate(
    string Version,
    string File,
    string Sha256,
    long Size,
    IReadOnlyList<string> Notes,
    bool Required,
    bool UserApproved);

/// <summary>
/// At is the UTC time of the refusal and Version is the SemVersion string, matched against later
/// offers.
/// </summary>
public sealed record FailedUpdate(string Version, DateTimeOffset At, string Reason);

/// <param name="Shown">Set once the notice has been shown.</param>
public sealed record InstalledUpdate(string Version, string From, IReadOnlyList<string> Notes,
    DateTimeOffset At, bool Shown);

/// <summary>
/// <see cref="UpdateState"/> as one JSON file, rewritten whole. Reading does not throw past
/// an <see cref="IOException"/> or a broken file: what it cannot read is <i>no state</i>,
/// and <see cref="Save"/>/<see cref="Update"/> put the file right.
/// </summary>
public sealed class UpdateStateStore
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading; null properties are left out
    /// of the file.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    private readonly string path;

    public UpdateStateStore(string path) => this.path = path;

    public string Path => path;

    public UpdateState Load()
    {
        try
        {
            if (!File.Exists(path)) return new UpdateState();
            // A missing file, or a file holding JSON null, gives a fresh default state.
            return JsonSerializer.Deserialize<UpdateState>(File.ReadAllText(path), Options) ?? new UpdateState();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            // A broken file is not deleted. It stays until the next Save overwrites it.
            Diag.Warn("Couldn't read the update state; starting afresh", e);
            return new UpdateState();
        }
    }

    public void Save(UpdateState state)
    {
        try
        {
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
            string temp = path + ".tmp";
            // The whole text goes to a ".tmp" file first, and the real file is replaced only after
            // that write succeeds.
            File.WriteAllText(temp, JsonSerializer.Serialize(state, Options));
            File.Move(temp, path, overwrite: true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // A failed save is only logged; the caller carries on with the in-memory state it
            // changed.
            Diag.Warn("Couldn't save the update state", e);
        }
    }

    /// <summary>Read, change, write, under no lock.</summary>
    public UpdateState Update(Action<UpdateState> change)
    {
        // Each call starts from the file, not from any earlier state object. What the callback
        // changed is saved and returned.
        var state = Load();
        change(state);
        Save(state);
        return state;
    }
}
