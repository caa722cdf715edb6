/*
 * Four email-handling values; the first is the zero default.
 */
namespace ZensaVik.Core;

public enum EmailWay
{
    ClassicOutlook,
    MailtoWithBody,
    MailtoCopyOnly,
    NotSent,
}
