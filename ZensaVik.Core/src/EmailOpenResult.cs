/*
 * Records how the recipient email left the editor, and whether it was attached and why it failed.
 * Opened is worked out from Way alone, so Attached, Problem and LogReason never change it.
 */
namespace ZensaVik.Core;

/// <summary>
/// How the recipient email came out of the editor: already open in classic Outlook, opened
/// by the desktop's mailto association, or not opened at all.
/// </summary>
/// <remarks>
/// <see cref="EmailWay.ClassicOutlook"/>, <see cref="EmailWay.MailtoWithBody"/> and
/// <see cref="EmailWay.MailtoCopyOnly"/> are the ways the email opened: anything else means it
/// did not (<see cref="EmailWay.NotSent"/>).
/// </remarks>
public sealed record EmailOpenResult(
    EmailWay Way,
    bool Attached = false,
    string? Problem = null,
    string? LogReason = null)
{
    public bool Opened
    {
        get
        {
            // Only these three ways count as opened. NotSent, and any other EmailWay value,
            // gives false.
            switch (Way)
            {
                case EmailWay.ClassicOutlook:
                case EmailWay.MailtoWithBody:
                case EmailWay.MailtoCopyOnly:
                    return true;
                default:
                    return false;
            }
        }
    }
}
