/*
 * Immutable records for unlocking a mailbox by email. The unlocked reply returns both keys, a
 * Version number and a Challenge string, and a challenge is requested by organisation id.
 */
namespace ZensaVik.Contracts;

public sealed record MailboxUnlockStart(string Email);
public sealed record MailboxUnlocked(string Token, Guid OrganisationId, string PracticeName, int Version, PracticeKeyDto PracticeKey, MailboxKeyDto MailboxKey, string Challenge);
public sealed record MailboxChallengeRequest(Guid OrganisationId);
