namespace ZensaVik.Core;

using ZensaVik.Contracts;

/// <summary>
/// The result of sending files by secure link: the link, its code, when it expires,
/// how it was checked and sent, and what was sent.
/// </summary>
public sealed record SecureLinkResult(
    Guid TransferId,
    string Link,
    string PhoneCode,
    DateTime ExpiresAt,
    string? ToLast3,
    string Check,
    string Channel,
    int FileCount,
    long TotalBytes,
    DataUse DataUse,
    /// <summary>The transfer's public id.</summary>
    string? PublicId = null,
    /// <summary>One entry per file sent.</summary>
    IReadOnlyList<SentLinkFile>? Files = null,
    /// <summary>The SHA256 over the set of files.</summary>
    string? FileSetSha256 = null,
    /// <summary>The caller's own reference for the send.</summary>
    string? CallerReference = null,
    /// <summary>Where the mailed link went.</summary>
    string? Mailbox = null,
    /// <summary>What went wrong with the mailbox, if anything.</summary>
    string? MailboxProblem = null);
