/*
 * Immutable records carry inbox rows, per-card details and address verification requests between
 * service and client; they hold data only and compare by value as records do.
 */
using System;
using System.Collections.Generic;
using ZensaVik.Contracts;

namespace ZensaVik.Contracts;

/// <summary>One row in a recipient's inbox.</summary>
public sealed record MailboxItem(
    string PublicId,
    string From,
    string SentBy,
    DateTime SentAt,
    DateTime ExpiresAt,
    int FileCount,
    long TotalBytes,
    bool Opened,
    int Version,
    MailboxDeliveryDto Delivery,
    string? Details = null);

/// <summary>
/// Each caption travels beside its value, so a card shows labels supplied with the data.
/// </summary>
public sealed record MailboxDetails(
    string About,
    string AboutLabel,
    string Number,
    string NumberLabel,
    string SentBy,
    IReadOnlyList<string> Files);

/// <summary>
/// One response carries both the mailbox's own info and its rows.
/// </summary>
public sealed record MailboxInbox(MailboxInfo Mailbox, IReadOnlyList<MailboxItem> Items);

public sealed record MailboxAddressInfo(Guid Id, string Email, bool Verified);

public sealed record MailboxAddresses(IReadOnlyList<MailboxAddressInfo> Addresses);

public sealed record MailboxAddressAdd(string Session, string Email);

public sealed record MailboxAddressVerify(string Session, Guid Id, string Code);
