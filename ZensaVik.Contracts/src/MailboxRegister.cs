/*
 * Immutable message records for registering a mailbox. Every record after the starting one carries
 * a Token string, which ties each later step of the same registration together.
 */
namespace ZensaVik.Contracts;

public sealed record MailboxRegisterStart(string PracticeName, string Abn, string Email, string YourName);
public sealed record MailboxToken(string Token);
public sealed record MailboxCode(string Token, string Code);
public sealed record MailboxRegisterVerified(string Token, Guid OrganisationId, string LegalName);
public sealed record MailboxRegisterFinish(string Token, PracticeKeyDto PracticeKey, MailboxKeyDto MailboxKey, string Vouch, long VouchTs, MailboxBrowserDto Browser);
