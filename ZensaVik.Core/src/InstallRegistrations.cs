namespace ZensaVik.Core;

/// <summary>A practice mailbox to send to, with its public key.</summary>
public sealed record MailboxTarget(string Email, Guid OrganisationId, string PracticeName, int Version, byte[] MailboxPublicKey);

/// <summary>A mailbox that was chosen, and what was sent when it was.</summary>
public sealed record MailboxSend(MailboxTarget Target, ZensaVik.Contracts.MailboxDetails Details, string? Reference);

/// <summary>The mailbox found, or the problem when none was.</summary>
public sealed record MailboxFind(MailboxTarget? Target, string? Problem);

/// <summary>What the server now shows for a code this machine already has.</summary>
public sealed record PracticeCodeCheck(Guid OrganisationId, string Name, bool Changed, bool RegistryProblem = false);

/// <summary>A Records transfer this machine has asked a practice for.</summary>
public sealed record RecordsRequestMade(string Link, DateTime ExpiresAt, string IdentityCheck, RecordsTransferLocal Local, string? DeliveredTo = null, string? DeliveryNote = null);

/// <summary>A Request this machine's account has created on ZensaVik, ready to be emailed to the practice.</summary>
public sealed record RequestCreated(string Link, ZensaVik.Contracts.CreateDocumentResponse Response);
