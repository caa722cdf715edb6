/*
 * A mail account's provider and address, plus async sending with cancellation.
 */
namespace ZensaVik.Core;

public interface IMailAccount
{
    MailProvider Provider { get; }
    string Address { get; }
    Task SendAsync(OutgoingEmail email, CancellationToken ct);
}
