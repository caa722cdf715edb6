/*
 * Supplies the Windows locations for the tool's files. Settings, the privacy acknowledgement and
 * logs go under WindowsPlatform.UserFolder, and the practice file goes under the machine-wide
 * application data folder. Older practice-file locations are offered for callers to look in.
 * CreateSharedFolder makes a folder that every local user can change.
 */
using ZensaVik.Core;

namespace ZensaVik.Platform.Windows;

/// <summary>Where the tool keeps its files: per-user settings and logs in the user's folder, and the practice file
/// under the machine-wide program data folder.</summary>
internal sealed class WindowsAppPaths : IAppPaths
{
    private static string ProgramData => Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

    public string UserSettingsFile => Path.Combine(WindowsPlatform.UserFolder, "settings.txt");
    public string PrivacyAckFile => Path.Combine(WindowsPlatform.UserFolder, "privacy-acknowledgement.txt");
    public string DiagnosticLogFolder => Path.Combine(WindowsPlatform.UserFolder, "Logs");

    public string PracticeFile => Path.Combine(ProgramData, "ZensaVik", "practice.txt");
    /// <summary>
    /// Builds a new sequence each time it is read, with one candidate path per older folder name,
    /// each ending in practice.txt. Whether these files exist is not checked here.
    /// </summary>
    public IEnumerable<string> OldPracticeFiles => new[] { "SendSafe GP", "GP Patient File Compressor" }
        .Select(d => Path.Combine(ProgramData, d, "practice.txt"));

    public void CreateSharedFolder(string path)
    {
        // Inherited Users{Modify} on the folder, so every profile can read, change and delete in it.
        var dir = Directory.CreateDirectory(path);
        // Creating the folder succeeds even when it already exists. Any failure to read or change
        // its permissions is ignored, so the folder keeps whatever it inherited.
        try
        {
            var sec = dir.GetAccessControl();
            sec.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(
                new System.Security.Principal.SecurityIdentifier(
                    System.Security.Principal.WellKnownSidType.BuiltinUsersSid, null),
                System.Security.AccessControl.FileSystemRights.Modify,
                System.Security.AccessControl.InheritanceFlags.ContainerInherit | System.Security.AccessControl.InheritanceFlags.ObjectInherit,
                System.Security.AccessControl.PropagationFlags.None,
                System.Security.AccessControl.AccessControlType.Allow));
            dir.SetAccessControl(sec);
        }
        catch { }
    }
}
