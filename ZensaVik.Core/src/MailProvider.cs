/*
 * Mail provider values; Unknown is first, so it is the default.
 */
namespace ZensaVik.Core;

public enum MailProvider
{
    Unknown,
    Microsoft365,
    Google,
    OutlookCom,
    ZensaVik,
}
