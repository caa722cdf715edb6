/*
 * Runs the scheduled, elevated self-update of the machine-wide install, and registers or removes
 * the task that drives it. A task run enters Run, which starts a copy of the exe from the Updates
 * folder and ends. The copy fetches the manifest and lets MachineUpdate decide from the installed
 * version, policy, running sessions and saved state. It then downloads and verifies the MSI, asks
 * each session's tray to close through CloseForUpdate run in that session, runs msiexec to
 * completion and starts the closed trays again. State is kept as JSON in the Updates folder
 * between runs, and Updater builds the task from TaskXml or deletes it along with that folder.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using ZensaVik.Core;
using ZensaVik.Core.Updates;

namespace ZensaVik.Platform.Windows;

/// <summary>
/// IT's install keeps itself up to date (07_update_distribution §5): a verified Authenticode
/// .msi over <c>Installed</c>'s own upgrade path.
///
/// <para>
/// <c>--machine-update</c> is the SYSTEM task; <c>--close-for-update</c> is started in each
/// user's session, where <see cref="RunningZensaVik"/> asks that session's tray to close.
/// </para>
///
/// <para>
/// The MSI is downloaded, verified here, and only then run. msiexec runs to COMPLETION:
/// its exit is the only honest answer to "did it take?" (§5.7).
/// </para>
/// </summary>
public static class WindowsMachineUpdate
{
    /// <summary>
    /// Registered in a ZensaVik folder of the Task Scheduler library; RegisterTask, RemoveTask and
    /// the task's own URI all use this one name.
    /// </summary>
    private const string TaskName = MachineUpdate.TaskPath;
    /// <summary>
    /// Only this argument is in the task's action, never "--from-copy", so every scheduled start
    /// goes through StartCopy first.
    /// </summary>
    private const string UpdateArg = MachineUpdate.UpdateSwitch;

    /// <summary>
    /// Reads what the verifier needs straight off the MSI's <c>Property</c> table, opened read-only.
    /// </summary>
    [DllImport("msi.dll", CharSet = CharSet.Unicode)]
    private static extern uint MsiOpenDatabase(string path, nint persist, out nint db);

    /// <summary>
    /// The query is parameterised with "?", which is bound from a one-field record built by
    /// MsiCreateRecord and MsiRecordSetString.
    /// </summary>
    [DllImport("msi.dll", CharSet = CharSet.Unicode)]
    private static extern uint MsiDatabaseOpenView(nint db, string query, out nint view);

    /// <summary>
    /// Like the other msi.dll calls here, this returns zero on success; MsiProperty treats any
    /// other value as "no value".
    /// </summary>
    [DllImport("msi.dll")]
    private static extern uint MsiViewExecute(nint view, nint record);

    [DllImport("msi.dll")]
    private static extern uint MsiViewFetch(nint view, out nint record);

    [DllImport("msi.dll", CharSet = CharSet.Unicode)]
    private static extern uint MsiRecordGetString(nint record, uint field, StringBuilder value, ref uint size);

    [DllImport("msi.dll")]
    private static extern nint MsiCreateRecord(uint fields);

    [DllImport("msi.dll", CharSet = CharSet.Unicode)]
    private static extern uint MsiRecordSetString(nint record, uint field, string value);

    /// <summary>
    /// Every handle opened by the calls above is released with this, in reverse order, by
    /// MsiProperty's nested finally blocks.
    /// </summary>
    [DllImport("msi.dll")]
    private static extern uint MsiCloseHandle(nint handle);

    /// <summary>
    /// Holds the updater copy, the state file, downloads, msiexec logs and the diagnostic log;
    /// RemoveTask deletes the whole folder.
    /// </summary>
    private static string Folder => Path.Combine(WindowsInstall.Machine.Folder, MachineUpdate.FolderName);

    private static string StatePath => Path.Combine(Folder, MachineUpdate.StateFile);

    public static int Run(string[] args)
    {
        // Exits with 5 before touching the disk when the process is neither SYSTEM nor an
        // administrator.
        if (!Elevated())
        {
            return 5;
        }

        Directory.CreateDirectory(Folder);
        Diag.Use(new DiagnosticLog(Folder));  // it writes its own record, beside the state

        try
        {
            // §5.2 reruns THIS copy of the exe, from Updates. The running one can't overwrite
            // itself, so the SYSTEM run starts the copy and ends.
            if (!args.Contains(MachineUpdate.CopySwitch, StringComparer.OrdinalIgnoreCase))
            {
                // The exit code here only reports whether the copy was started; the update's own
                // result is the copy's exit code.
                return StartCopy();
            }
            // GetResult rethrows the task's own exception rather than an AggregateException, so
            // the catch below logs the real failure, including cancellation by the 50-minute
            // deadline.
            return RunAsync().GetAwaiter().GetResult();
        }
        catch (Exception e)
        {
            Diag.Error("Machine update failed", e);
            return 1;
        }
    }

    /// <summary>
    /// Hands the SYSTEM task a copy out of IT's install, so installing over that folder can't
    /// pull the binary out from under it. A copy that can't be overwritten is a run still going
    /// (a manual <c>/run</c> during the 03:00 tick): this one ends.
    /// </summary>
    private static int StartCopy()
    {
        // Only a run from the machine install's exe may start the updater; a copy already in
        // Updates would fail this check.
        var running = WindowsInstall.RunningExe;
        if (!WindowsInstall.Machine.IsMachineExe(running))
        {
            Diag.Warn("Machine update: not started from IT's install, so nothing to do.");
            return 1;
        }
        var copy = Path.Combine(Folder, MachineUpdate.CopyName);
        try
        {
            // Overwriting fails with IOException while the previous copy is still running, which
            // is why that case returns 0 rather than 1.
            File.Copy(running, copy, overwrite: true);
        }
        catch (IOException)
        {
            Diag.Info("Machine update: the updater is already running.");
            return 0;
        }
        // The copy is not awaited: this process ends with 0 straight away, while the copy, given
        // "--from-copy", goes on to RunAsync.
        Process.Start(new ProcessStartInfo(copy)
        {
            UseShellExecute = false,
            WorkingDirectory = Folder,
            ArgumentList = { UpdateArg, MachineUpdate.CopySwitch }
        });
        return 0;
    }

    private static async Task<int> RunAsync()
    {
        using var deadline = new CancellationTokenSource(TimeSpan.FromMinutes(50));  // the task's own is 60: ours has to end first

        // Without an installed version there is nothing to compare the manifest against, so the
        // run fails with 1.
        var installed = InstalledVersion();
        if (installed == null)
        {
            Diag.Warn("Machine update: IT's install has no version in the registry.");
            return 1;
        }

        var client = new UpdateClient(WindowsUpdates.Source());
        var manifest = await client.FetchManifestAsync(deadline.Token);
        // A missing manifest is not a failure: the run ends with 0 and no state is saved.
        if (manifest == null)
        {
            Diag.Info("Machine update: no manifest (offline, or it couldn't be read).");
            return 0;
        }

        var state = LoadState();
        var now = DateTimeOffset.UtcNow;
        // Other sessions running the machine exe; only whether there are any feeds Decide, and the
        // list itself is used by CloseAll.
        var sessions = Sessions(WindowsInstall.Machine.Exe);
        var plan = MachineUpdate.Decide(installed, manifest, Policy(), sessions.Count > 0, state, now);
        Diag.Info($"Machine update: {plan.Action}: {plan.Why}.");

        // These outcomes need no download; the state is still saved so the next run can build on
        // this decision.
        if (plan.Action is MachineUpdateAction.Off or MachineUpdateAction.UpToDate or MachineUpdateAction.Wait)
        {
            SaveState(MachineUpdate.After(plan, manifest, state, now));
            return 0;
        }

        // The manifest narrowed to its MSI entry, whose Version, Size and Sha256 drive the
        // download, verification and log name.
        var msi = manifest.AsMsi;
        // Downloading and verifying come before any tray is closed, so a bad or failed download
        // returns 1 without disturbing users and without saving state.
        var path = await DownloadAndVerifyAsync(client, msi, deadline.Token);
        if (path == null)
        {
            return 1;
        }
        var closed = new List<int>();
        if (plan.Action == MachineUpdateAction.CloseThenInstall)
        {
            // AfterClosing takes over from the first plan: only when every session closed (sent is
            // true) can it become Install.
            var sent = CloseAll(sessions, closed);
            plan = MachineUpdate.AfterClosing(sent, manifest, state, now);
            Diag.Info($"Machine update: {plan.Action}: {plan.Why}.");
        }
        // Saved before msiexec starts, so the decision is on disk even if the wait below is
        // cancelled by the deadline.
        SaveState(MachineUpdate.After(plan, manifest, state, now));
        if (plan.Action != MachineUpdateAction.Install)
        {
            // The install is not going ahead, so any trays that did close are started again.
            Restart(closed);
            return 0;
        }

        var log = Path.Combine(Folder, $"msiexec-{msi.Version}.log");
        // /qn runs without UI, /norestart and REBOOT=ReallySuppress keep Windows Installer from
        // rebooting, MSIRESTARTMANAGERCONTROL=Disable keeps Restart Manager from closing
        // applications itself, and /l*v writes a verbose log named after the version.
        var start = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "msiexec.exe"))
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            ArgumentList =
            {
                "/i", path, "/qn", "/norestart", "REBOOT=ReallySuppress",
                "MSIRESTARTMANAGERCONTROL=Disable", "/l*v", log
            }
        };
        using var msiexec = Process.Start(start)!;
        // Cancellation by the deadline throws here and lands in Run's catch, returning 1.
        await msiexec.WaitForExitAsync(deadline.Token);
        var code = msiexec.ExitCode;

        // MachineUpdate.Installed decides from the exit code whether the install took, and whether
        // it takes effect only at the next restart.
        var gone = MachineUpdate.Installed(code, out var atNextStart);
        if (gone)
        {
            Diag.Info($"Machine update: installed {msi.Version}{(atNextStart ? ", in place at the next restart (ZensaVik was open)." : ".")}");
            // Only a successful install removes the MSI; after a failure the file and the msiexec
            // log both stay in the folder.
            UpdateClient.TryDelete(path);
        }
        else
        {
            Diag.Warn($"Machine update: msiexec exited {code} installing {msi.Version} (log: {Path.GetFileName(log)}).");
        }
        // Runs whether or not the install took, so each session that closed gets its tray back
        // either way.
        Restart(closed);
        return gone ? 0 : 1;
    }

    /// <summary>
    /// Downloads the MSI and verifies it; a refused file is deleted. Returns the path, or
    /// <see langword="null"/> when the download failed or the file was refused.
    /// </summary>
    private static async Task<string?> DownloadAndVerifyAsync(UpdateClient client, UpdateManifest msi, CancellationToken ct)
    {
        string path;
        try
        {
            // Only UpdateDownloadException is handled here; any other exception goes up to Run and
            // ends the run with 1.
            path = await client.DownloadAsync(msi, Path.Combine(Folder, MachineUpdate.DownloadFolderName), ct);
        }
        catch (UpdateDownloadException e)
        {
            Diag.Warn($"Machine update: {e.Message}.");
            return null;
        }

        // Verify returns the first problem as text, or null when the file passes every check.
        var refused = Verify(path, msi);
        if (refused != null)
        {
            Diag.Warn($"Machine update: {msi.Version}'s MSI was refused: {refused}.");
            UpdateClient.TryDelete(path);
            return null;
        }
        return path;
    }

    /// <summary>
    /// Asks ZensaVik to close in each session; the sessions where it closed are added to
    /// <paramref name="closed"/>. Returns <see langword="true"/> when every session closed.
    /// </summary>
    private static bool CloseAll(IReadOnlyCollection<int> sessions, List<int> closed)
    {
        const string verb = MachineUpdate.CloseSwitch;
        // Each session runs the same copy in Updates that this process runs from, not the
        // installed exe.
        var updater = Path.Combine(Folder, MachineUpdate.CopyName);
        var all = true;
        foreach (var session in sessions)
        {
            int answer;
            try
            {
                // Sessions are asked one at a time, each waiting up to 90 seconds for that
                // session's exit code.
                answer = WindowsSessions.RunAs(session, updater, verb, wait: true, TimeSpan.FromSeconds(90));
            }
            catch (Win32Exception e)
            {
                Diag.Warn($"Machine update: couldn't ask ZensaVik to close in session {session}", e);
                all = false;
                continue;
            }
            // The codes match CloseForUpdate's mapping: 0 closed, 2 busy, 3 no answer; anything
            // else is logged as a raw exit code.
            var answered = answer switch
            {
                MachineUpdate.ClosedExit => "closed",
                MachineUpdate.BusyExit => "busy",
                MachineUpdate.NoAnswerExit => "didn't answer",
                _ => "exit " + answer
            };
            Diag.Info($"Machine update: session {session}: ZensaVik {answered}.");
            // Any answer but 0, and any Win32Exception, clears all, so a single busy session is
            // enough to make the result false.
            if (answer == MachineUpdate.ClosedExit) closed.Add(session);
            else all = false;
        }
        return all;
    }

    /// <summary>
    /// Starts the tray again in each session it was closed in.
    /// </summary>
    private static void Restart(IEnumerable<int> sessions)
    {
        foreach (var session in sessions)
        {
            try
            {
                // Started from the machine exe without waiting, so after a successful install it
                // is the new build that comes up.
                WindowsSessions.RunAs(session, WindowsInstall.Machine.Exe, "--tray", wait: false, TimeSpan.Zero);
            }
            catch (Win32Exception e)
            {
                Diag.Warn($"Machine update: couldn't start ZensaVik again in session {session}", e);
            }
        }
    }

    /// <summary>
    /// Asks this session's tray to close; the exit code is the answer <see cref="CloseAll"/> reads.
    /// </summary>
    public static int CloseForUpdate()
    {
        // NotRunning counts as closed (0), so a session whose tray had already gone is still added
        // to closed and gets a tray started by Restart.
        return new RunningZensaVik().AskToClose() switch
        {
            CloseAnswer.Closed or CloseAnswer.NotRunning => MachineUpdate.ClosedExit,
            CloseAnswer.Busy => MachineUpdate.BusyExit,
            _ => MachineUpdate.NoAnswerExit
        };
    }

    /// <summary>
    /// Checks run cheapest first and stop at the first problem: size and SHA-256, then the
    /// Authenticode signature, then the MSI's own ProductVersion and UpgradeCode against the
    /// manifest version.
    /// </summary>
    private static string? Verify(string path, UpdateManifest msi)
    {
        var file = UpdateVerifier.SizeAndHash(path, msi.Size, msi.Sha256);
        if (file != null) return file;

        AuthenticodeResult signed;
        // A check that throws becomes a refusal naming only the exception type, so an unreadable
        // signature never lets the file through.
        try { signed = new WindowsAuthenticode().Check(path); }
        catch (Exception e) { return "the signature couldn't be checked: " + e.GetType().Name; }
        var bad = UpdateVerifier.SignatureProblem(signed);

        if (bad != null) return bad;

        // Either property may be null when it can't be read; MsiCheck receives the null as it is.
        var package = MachineUpdate.MsiCheck(
            MsiProperty(path, "ProductVersion"), MsiProperty(path, "UpgradeCode"), msi.Version);
        return package.Ok ? null : package.Problem;
    }

    /// <summary>
    /// The version of IT's install: the registry value first, then the installed exe's own.
    /// </summary>
    private static SemVersion? InstalledVersion()
    {
        // The 64-bit registry view is opened explicitly, so the key is read from the same place
        // whatever the bitness of this process.
        using var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var key = machine.OpenSubKey(MachineInstall.MachineKey);
        if (key?.GetValue(MachineInstall.VersionValue) is string version)
        {
            // A value that is missing, not a string or not parseable falls through to the exe's
            // own version.
            var v = SemVersion.Parse(version);
            if (v != null) return v;
        }
        var fallback = WindowsInstall.MachineVersion();
        return fallback == null ? null : SemVersion.From(fallback);
    }

    /// <summary>
    /// IT's AutoUpdate policy, read from machine policy; <see langword="null"/> when it isn't set
    /// or can't be read.
    /// </summary>
    public static int? Policy()
    {
        try
        {
            using var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var policy = machine.OpenSubKey(UpdatePolicy.PolicyKey);
            // Only an integer (DWORD) value counts; a value of any other type reads as no policy.
            return policy?.GetValue(UpdatePolicy.AutoUpdateValue) is int machinePolicy ? machinePolicy : null;
        }
        catch (Exception e) when (e is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            return null;
        }
    }

    /// <summary>
    /// Whether IT's install updates itself: every policy value but 0 and 2, and no policy at all.
    /// </summary>
    public static bool UpdatesItself => Policy() is not (0 or 2);

    /// <summary>
    /// The sessions other than this process's own in which <paramref name="exe"/> is running. A
    /// process whose path can't be read is counted.
    /// </summary>
    private static IReadOnlyCollection<int> Sessions(string exe)
    {
        // A sorted set, so several processes in one session give a single entry: three copies in
        // session 1 and one in session 2 give {1, 2}.
        var sessions = new SortedSet<int>();
        foreach (var process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(exe)))
        {
            using (process)
            {
                // This process itself is never counted.
                if (process.Id == Environment.ProcessId) continue;
                try
                {
                    // Only processes whose main module is the given exe count; a same-named exe
                    // elsewhere does not.
                    if (Win.Same(process.MainModule?.FileName, exe))
                        sessions.Add(process.SessionId);
                }
                catch (Exception e) when (e is Win32Exception or InvalidOperationException)
                {
                    // When the path can't be read, the process is counted anyway, so a running
                    // tray is not missed.
                    sessions.Add(process.SessionId);
                }
            }
        }
        return sessions;
    }

    private static MachineUpdateState LoadState()
    {
        try
        {
            // A missing file, unreadable file, bad JSON or a literal null all give an empty state
            // with both fields null.
            return JsonSerializer.Deserialize<MachineUpdateState>(File.ReadAllText(StatePath)) ?? new MachineUpdateState(null, null);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            return new MachineUpdateState(null, null);
        }
    }

    private static void SaveState(MachineUpdateState state)
    {
        try
        {
            // A failed save is only logged; the run goes on, and the next run starts from whatever
            // state is on disk.
            File.WriteAllText(StatePath, JsonSerializer.Serialize(state));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Diag.Warn("Machine update: couldn't save its state", e);
        }
    }

    private static bool Elevated()
    {
        using var me = WindowsIdentity.GetCurrent();
        // SYSTEM is accepted on its own, as well as a token in the Administrators role.
        return me.IsSystem || new WindowsPrincipal(me).IsInRole(WindowsBuiltInRole.Administrator);
    }

    /// <summary>
    /// Installs or removes the task; elevated. <c>Installed</c> calls this on the first run of a
    /// build that has it, so installing a build is also what starts the clock ticking.
    /// </summary>
    public static int Updater(string action)
    {
        if (!Elevated())
        {
            // Same refusal code as Run; an unknown action below returns 2, an exception 1, and
            // otherwise the schtasks exit code.
            return 5;
        }

        try
        {
            Directory.CreateDirectory(Folder);
            Diag.Use(new DiagnosticLog(Folder));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // fall through to the work itself, which should succeed anyway if the dir exists
        }

        try
        {
            if (string.Equals(action, "install", StringComparison.OrdinalIgnoreCase)) return RegisterTask();
            if (string.Equals(action, "remove", StringComparison.OrdinalIgnoreCase)) return RemoveTask();
            return 2;
        }
        catch (Exception e)
        {
            Diag.Error($"Machine updater: {action} failed", e);
            return 1;
        }
    }

    private static int RegisterTask()
    {
        var xml = Path.Combine(Folder, "update-task.xml");
        // Written as UTF-16 to match the encoding declared in the XML's header.
        File.WriteAllText(xml, TaskXml(WindowsInstall.Machine.Exe), Encoding.Unicode);

        // /F replaces an existing task of the same name, so registering again on each install is
        // harmless.
        var exit = Schtasks("/Create", "/TN", TaskName, "/XML", xml, "/F");
        File.Delete(xml);
        Diag.Info($"Machine updater: task {TaskName} registered (schtasks exit {exit}).");
        return exit;
    }

    private static int RemoveTask()
    {
        var exit = Schtasks("/Delete", "/TN", TaskName, "/F");
        // The diagnostic log is let go before its folder is deleted; failures to delete are
        // ignored and the schtasks exit is still returned.
        Diag.Use(null);
        try { Directory.Delete(Folder, recursive: true); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        return exit;
    }

    private static int Schtasks(params string[] args)
    {
        var start = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "schtasks.exe"))
        {
            UseShellExecute = false,
            CreateNoWindow = true
        };
        foreach (var arg in args) start.ArgumentList.Add(arg);

        using var process = Process.Start(start)!;
        process.WaitForExit(60_000);
        // Waits up to 60 seconds; a schtasks that hasn't exited by then is reported as 1.
        return process.HasExited ? process.ExitCode : 1;
    }

    /// <summary>
    /// The whole design in ~10 lines of XML — §5.8's point. IgnoreNew is what makes a second
    /// instance impossible rather than queued.
    /// </summary>
    public static string TaskXml(string exe)
    {
        // Runs as S-1-5-18 (LocalSystem) two minutes after boot and once a day with up to two
        // hours of random delay; StartWhenAvailable catches up on a missed run, and the one-hour
        // limit is what RunAsync's 50-minute deadline stays under. The exe path is XML-escaped so
        // characters such as ampersands stay valid inside Command.
        return $"""
            <?xml version="1.0" encoding="UTF-16"?>
            <Task version="1.4" xmlns="http://schemas.microsoft.com/windows/2004/02/mit/task">
              <RegistrationInfo>
                <Author>Example IT Team</Author>
                <Description>Keeps ZensaVik up to date. Installed with ZensaVik.msi; IT can turn it off with the AutoUpdate policy.</Description>
                <URI>{TaskName}</URI>
              </RegistrationInfo>
              <Triggers>
                <BootTrigger><Enabled>true</Enabled><Delay>PT2M</Delay></BootTrigger>
                <CalendarTrigger>
                  <StartBoundary>2026-01-01T03:00:00</StartBoundary>
                  <Enabled>true</Enabled>
                  <RandomDelay>PT2H</RandomDelay>
                  <ScheduleByDay><DaysInterval>1</DaysInterval></ScheduleByDay>
                </CalendarTrigger>
              </Triggers>
              <Principals>
                <Principal id="System"><UserId>S-1-5-18</UserId><RunLevel>HighestAvailable</RunLevel></Principal>
              </Principals>
              <Settings>
                <MultipleInstancesPolicy>IgnoreNew</MultipleInstancesPolicy>
                <DisallowStartIfOnBatteries>false</DisallowStartIfOnBatteries>
                <StopIfGoingOnBatteries>false</StopIfGoingOnBatteries>
                <StartWhenAvailable>true</StartWhenAvailable>
                <RunOnlyIfNetworkAvailable>true</RunOnlyIfNetworkAvailable>
                <AllowStartOnDemand>true</AllowStartOnDemand>
                <ExecutionTimeLimit>PT1H</ExecutionTimeLimit>
                <Enabled>true</Enabled>
              </Settings>
              <Actions Context="System">
                <Exec><Command>{System.Security.SecurityElement.Escape(exe)}</Command><Arguments>{UpdateArg}</Arguments></Exec>
              </Actions>
            </Task>
            """;
    }

    private static string? MsiProperty(string msi, string name)
    {
        // A persist value of 0 opens the database read-only; any failure to open gives null.
        if (MsiOpenDatabase(msi, 0, out var db) != 0) return null;
        try
        {
            // Selects the Value column for the one Property row whose name is bound below.
            if (MsiDatabaseOpenView(db, "SELECT `Value` FROM `Property` WHERE `Property` = ?", out var view) != 0)
            {
                return null;
            }
            try
            {
                var parameters = MsiCreateRecord(1);
                try
                {
                    // MsiViewFetch fails when no row matches, so a property absent from the table
                    // also gives null.
                    if (MsiRecordSetString(parameters, 1, name) != 0
                        || MsiViewExecute(view, parameters) != 0 || MsiViewFetch(view, out var record) != 0)
                    {
                        return null;
                    }
                    try
                    {
                        // size goes in as the buffer's capacity; any nonzero result from
                        // MsiRecordGetString gives null rather than a partial value.
                        uint size = 256;
                        var value = new StringBuilder((int)size);
                        return MsiRecordGetString(record, 1, value, ref size) == 0 ? value.ToString() : null;
                    }
                    finally { MsiCloseHandle(record); }
                }
                finally { MsiCloseHandle(parameters); }
            }
            finally { MsiCloseHandle(view); }
        }
        finally { MsiCloseHandle(db); }
    }
}
