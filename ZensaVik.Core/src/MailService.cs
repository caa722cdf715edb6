/*
 * Six mail service values, with Unknown last rather than default.
 */
namespace ZensaVik.Core;

public enum MailService
{
    Microsoft365,
    GoogleWorkspace,
    OutlookCom,
    Gmail,
    InternetProvider,
    Unknown,
}
