/*
 * Works out which email app opens this person's mailto links, from the choice Windows keeps for
 * them: "new" for the new Outlook, "classic" for classic Outlook, "other" for any other app and
 * "none" when no app is set. With no choice of their own, the machine's default mail client
 * decides. Label turns each answer into words for a support report.
 */
using Microsoft.Win32;
using ZensaVik.Core;

namespace ZensaVik.Platform.Windows;

/// <summary>The email app a mailto link opens in here.</summary>
public static class EmailApp
{
    /// <summary>"classic", "new", "other" or "none".</summary>
    public static string Detect()
    {
        try
        {
            using var choice = Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\Shell\Associations\UrlAssociations\mailto\UserChoice");
            var progId = choice?.GetValue("ProgId") as string ?? "";
            if (progId.Length == 0)
            {
                // No choice of their own: the machine's mail client, which classic Outlook names itself.
                using var clients = Registry.LocalMachine.OpenSubKey(@"Software\Clients\Mail");
                return clients?.GetValue("") as string == "Microsoft Outlook" ? "classic" : "none";
            }
            using var application = Registry.ClassesRoot.OpenSubKey(progId + @"\Application");
            if (ClassicOutlook.IsNewOutlook(progId, application?.GetValue("AppUserModelID") as string)) return "new";
            // Classic Outlook registers mailto as Outlook.URL.mailto.15 (and .16 on some builds).
            return progId.StartsWith("Outlook.URL.mailto", StringComparison.OrdinalIgnoreCase) ? "classic" : "other";
        }
        catch (Exception e) when (e is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            return "none";
        }
    }

    /// <summary>The answer of <see cref="Detect"/> in words.</summary>
    public static string Label(string app) => app switch
    {
        "classic" => "classic Outlook",
        "new" => "the new Outlook",
        "other" => "another email app",
        _ => "none set",
    };
}
