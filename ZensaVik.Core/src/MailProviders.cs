/*
 * Maps each MailProvider value to the display name used in UI text.
 */
namespace ZensaVik.Core;

// The mail provider's name as it appears across the UI strings.
public static class MailProviders
{
    /// <summary>
    /// Any value not listed, including an integer cast to the enum, reads as "an unknown provider",
    /// worded to fit mid-sentence.
    /// </summary>
    public static string Name(MailProvider p) => p switch
    {
        MailProvider.Microsoft365 => "Microsoft 365",
        MailProvider.Google => "Google",
        MailProvider.OutlookCom => "Outlook.com",
        MailProvider.ZensaVik => "ZensaVik",
        _ => "an unknown provider",
    };
}
