/*
 * Models the all-users copy of ZensaVik: its folder and exe, whether the exe is present, and the
 * person's Run value that starts it at logon. FirstStart removes a person's own install and
 * settles logon start. It then records a flag under MachineKey, so later calls return AlreadyDone.
 * For chooses by version between running here and handing over to the machine copy.
 */
namespace ZensaVik.Core;

// Where ZensaVik lives for everyone on a computer, and what the first start
// decides about it. It is its own installation, separate from the one inside
// each person's profile.
public sealed class MachineInstall : IStartWithWindows
{
    public const string MachineKey = @"Software\ZensaVik";
    public const string FolderValue = "InstallFolder";
    public const string VersionValue = "Version";
    public const string SeenValue = "MachineInstallSeen";

    readonly string folder;
    readonly IInstallFiles files;
    readonly IUserRegistry registry;

    public MachineInstall(string folder, IInstallFiles files, IUserRegistry registry)
    { this.folder = folder; this.files = files; this.registry = registry; }

    public string Folder => folder;
    public string Exe => Win.Join(folder, "ZensaVik.exe");
    public bool Exists => files.Exists(Exe);
    public bool IsMachineExe(string path) => Win.Same(path, Exe);

    /// How the machine's shortcuts run: always the tray, since the machine copy
    /// exists to live in it for whoever logs on.
    public string RunCommand => PerUserInstaller.Quote(Exe) + " --tray";

    // Available only when the files are actually here: a registered install
    // with nothing behind it doesn't count.
    public bool Available => Exists;

    /// Whether logging on should start ZensaVik for this person: the one switch,
    /// and it lives in this person's own Run key, which they can change on their
    /// own without any elevation.
    public bool StartsWithWindows
    {
        // Any non-empty value under the ZensaVik name counts, whatever command it holds.
        get => registry.Get(@"Software\Microsoft\Windows\CurrentVersion\Run", "ZensaVik") is string s && s.Length > 0;
        set
        {
            // Turning it on writes RunCommand, pointing logon at the machine copy in tray mode.
            // Turning it off deletes the value.
            if (value) registry.SetString(@"Software\Microsoft\Windows\CurrentVersion\Run", "ZensaVik", RunCommand);
            else registry.DeleteValue(@"Software\Microsoft\Windows\CurrentVersion\Run", "ZensaVik");
        }
    }

    /// Whether the first start of the machine copy has already been decided:
    /// recorded once, so it is only ever decided the first time.
    public bool Seen => registry.Get(MachineKey, SeenValue) is int s && s == 1;

    /// What the first start of the machine copy decides, once: it takes over the
    /// person's own install if they had one, and settles whether ZensaVik
    /// starts with Windows. Calling it again once decided is a no-op.
    public MachineFirstStart FirstStart(PerUserInstaller own, bool sharedHost)
    {
        if (Seen) return MachineFirstStart.AlreadyDone;

        // They had ZensaVik already: the machine copy has to replace it. If
        // that can't be done right now, nothing is recorded, and the next start
        // tries again.
        bool hadOwn = own.IsInstalled;
        // Read before Uninstall, so the person's choice survives whatever the uninstall removes.
        bool hadStart = own.StartsWithWindows;
        if (hadOwn && !own.Uninstall(Exe, false).Ok)
        {
            // The logon shortcut may already have gone with their own install:
            // carry it over now, or logging on would stop starting ZensaVik.
            if (hadStart && !StartsWithWindows) StartsWithWindows = true;
            return MachineFirstStart.Busy;
        }

        // Whoever had their own copy keeps their choice. Otherwise, with a
        // computer to themselves ZensaVik starts with Windows; on a shared
        // computer it doesn't.
        bool startsWithWindows = hadOwn ? hadStart : !sharedHost;
        // This only ever turns the Run value on. When the decision is false, an existing value is
        // left as it is.
        if (startsWithWindows) StartsWithWindows = true;
        // Written only once any takeover has succeeded, as DWORD 1, which is the only value Seen
        // accepts.
        registry.SetDword(MachineKey, SeenValue, 1);

        // For example, with no own install, a shared host gives Plain and a computer to themselves
        // gives StartsWithWindows.
        if (!hadOwn) return startsWithWindows
            ? MachineFirstStart.StartsWithWindows : MachineFirstStart.Plain;

        // Their own install is gone, and whether it starts with Windows has
        // carried over to the machine copy.
        return MachineFirstStart.TookOver;
    }

    /// Runs here when there's no machine copy or this one is newer; otherwise
    /// hands over to the machine copy.
    public static MachineChoice For(Version running, Version? machine)
        => machine is null || InstallDecision.IsNewer(running, machine)
            ? MachineChoice.RunHere : MachineChoice.OpenMachine;
}
