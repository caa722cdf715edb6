namespace ZensaVik.Contracts;

/// <summary>The challenge issued by GET /api/practice/{id}/mailbox/challenge.</summary>
public sealed record MailboxChallenge(string Challenge);
