/*
 * Request to remove the mailbox address with this Id, under Session.
 */
namespace ZensaVik.Contracts;

public sealed record MailboxAddressRemove(string Session, Guid Id);
