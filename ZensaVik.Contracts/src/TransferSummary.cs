/*
 * A flat record summarizes one transfer: its status and lifetime, opens against the maximum, file
 * count and total bytes, and receipts, with further optional details defaulting to null or zero.
 */
using System;
using System.Collections.Generic;

namespace ZensaVik.Contracts;

public sealed record TransferSummary(
    Guid TransferId,
    string Status,
    DateTime CreatedAt,
    DateTime ExpiresAt,
    int MaxOpens,
    int Opens,
    string CodeChannel,
    string ToLast3,
    int FileCount,
    long TotalBytes,
    IReadOnlyList<TransferReceipt> Receipts,
    string? IdentityCheck = null,
    string? EndedBy = null,
    string? PublicId = null,
    int FilesConfirmed = 0,
    int FilesMismatched = 0,
    string? EmailStatus = null,
    DateTime? EmailedAt = null,
    string? CallerReference = null);
