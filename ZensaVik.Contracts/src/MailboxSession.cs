/*
 * Shapes for an opened mailbox session: the session string paired with its mailbox details, or the
 * session string alone.
 */
namespace ZensaVik.Contracts;

/// <summary>What the SPA needs to display and to verify deliveries — never includes the practice's
/// public key.</summary>
public sealed record MailboxInfo(
    Guid OrganisationId,
    string PracticeName,
    string Status,
    Guid BrowserId,
    string YourName,
    DateTime ExpiresAt);

public sealed record MailboxSession(string Session, MailboxInfo Mailbox);

/// <summary>
/// Carries the session string without any mailbox details.
/// </summary>
public sealed record MailboxSessionBody(string Session);
