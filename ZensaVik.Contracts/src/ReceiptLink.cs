/*
 * Declares two immutable records, a transfer receipt's summary and its per-file entries, with
 * timestamps held as strings rather than date types.
 */
using System;

namespace ZensaVik.Contracts;

/// <summary>
/// As a positional record, equality compares every member by value.
/// </summary>
public sealed record ReceiptLink(
    string PublicId,
    Guid TransferId,
    Guid PracticeId,
    string Practice,
    string PracticeAbn,
    Guid DeviceId,
    string SentFrom,
    string CreatedAt,
    string ReadyAt,
    string ExpiresAt,
    int ExpiryDays,
    string IdentityCheck,
    string CodeChannel,
    string MobileLast3,
    bool AddressBound,
    int FileCount,
    long TotalBytes,
    string FileSetSha256,
    string Status,
    bool ReceiptEmail);

/// <summary>
/// DeletedAt is the only nullable member in either record.
/// </summary>
public sealed record ReceiptFile(
    int Index,
    long Bytes,
    string CiphertextSha256,
    int Downloads,
    string? DeletedAt);
