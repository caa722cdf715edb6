/*
 * Exposes the app's settings, practice, acknowledgement and log locations, and creates shared
 * folders.
 */
namespace ZensaVik.Core;

public interface IAppPaths
{
    string UserSettingsFile { get; }
    string PracticeFile { get; }
    IEnumerable<string> OldPracticeFiles { get; }
    string PrivacyAckFile { get; }
    string DiagnosticLogFolder { get; }
    void CreateSharedFolder(string path);
}
