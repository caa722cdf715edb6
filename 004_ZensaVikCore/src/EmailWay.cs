/*
 * Four email-handling values; the first is the zero default.
 */
namespace ZensaVik.Core;

public enum EmailWay
{
    Outlook,
    EmailApp,
    Copied,
    NotOpened,
}
