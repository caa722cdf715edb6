/*
 * Where a per-user install puts everything: the exe under LocalAppData\Programs\ZensaVik with its
 * incoming and backup copies beside it, the shortcuts, this user's data folders, and the
 * Documents\ZensaVik tree. Built from the system's special folders, so on another system the same
 * layout lands in that system's equivalents.
 */
namespace ZensaVik.Core;

/// <summary>The per-user install layout. Paths only: nothing here touches the disk.</summary>
public sealed class InstallFolders(string localAppData, string roamingAppData, string documents,
    string desktop, string startMenuPrograms)
{
    /// <summary>This user's folders, as the system names them.</summary>
    public static InstallFolders ForThisUser() => new(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
        // Where a system names no Start menu, the place Windows keeps it under roaming data.
        Environment.GetFolderPath(Environment.SpecialFolder.Programs) is { Length: > 0 } programs ? programs
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft", "Windows", "Start Menu", "Programs"));

    public string LocalAppData => localAppData;
    public string Documents => documents;
    public string Desktop => desktop;

    /// <summary>Where the installed exe lives: per-user, so no elevation.</summary>
    public string InstallFolder => Path.Combine(localAppData, "Programs", "ZensaVik");
    public string InstalledExe => Path.Combine(InstallFolder, "ZensaVik.exe");
    /// <summary>A new exe is copied here and checked before it takes the installed one's place.</summary>
    public string IncomingExe => Path.Combine(InstallFolder, "ZensaVik.new.exe");
    /// <summary>The exe an update replaced, kept until the new one has taken over.</summary>
    public string BackupExe => Path.Combine(InstallFolder, "ZensaVik.old.exe");

    public string StartMenuShortcut => Path.Combine(startMenuPrograms, "ZensaVik.lnk");
    public string DesktopShortcut => Path.Combine(desktop, "ZensaVik.lnk");

    /// <summary>This user's settings, stores, logs and downloads on this PC.</summary>
    public string UserData => Path.Combine(localAppData, "ZensaVik");
    /// <summary>What follows this user to other PCs: the staff key and the shared-host marker.</summary>
    public string RoamingData => Path.Combine(roamingAppData, "ZensaVik");
    /// <summary>Where printed PDFs are moved to once they are picked up from the print folder.</summary>
    public string PrintedFolder => Path.Combine(UserData, "Printed");

    /// <summary>Documents\ZensaVik and what is kept in it.</summary>
    public UserFolders User => new(Path.Combine(documents, "ZensaVik"), documents);
    public string ReceivedFolder => Path.Combine(User.Root, "Received");
    /// <summary>The folder printing to ZensaVik puts PDFs in, unless they chose another.</summary>
    public string DefaultPrintFolder => Path.Combine(User.Root, "Print to ZensaVik");

    /// <summary>Whether a path is the installed exe, compared the way Windows compares paths.</summary>
    public bool IsInstalledExe(string path) => Win.Same(path, InstalledExe);
}
