/*
 * Records for listing a mailbox's remembered browsers, and for asking to forget one by Id within a
 * session.
 */
namespace ZensaVik.Contracts;

public sealed record MailboxBrowserInfo(
    Guid Id, string Name, bool Remember,
    DateTime CreatedAt, DateTime? LastUsedAt, DateTime ExpiresAt,
    bool ThisBrowser);

public sealed record MailboxBrowsers(IReadOnlyList<MailboxBrowserInfo> Browsers);

public sealed record MailboxBrowserForget(string Session, Guid Id);
