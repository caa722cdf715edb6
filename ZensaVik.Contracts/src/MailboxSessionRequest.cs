namespace ZensaVik.Contracts;

/// <summary>SPA → POST /api/practice/{id}/mailbox/session. Both signatures prove possession of the
/// respective private keys over the challenge bytes. When the browser key was poisoned, the SPA
/// also sends <c>unlockToken</c> (from /mailbox/identity-confirm) so the API can prove the click
/// and rotate the practice pin.</summary>
public sealed record MailboxSessionRequest(
    Guid OrganisationId,
    string Challenge,
    string PracticeSignature,
    string BrowserSignature,
    string? UnlockToken = null,
    MailboxBrowserDto? Browser = null,
    Guid? BrowserId = null);
