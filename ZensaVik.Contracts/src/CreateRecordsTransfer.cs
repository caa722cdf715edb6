/*
 * Immutable records for creating, linking, summarizing and changing the status of a records
 * transfer; being positional records, they compare by value.
 */
using System;

namespace ZensaVik.Contracts;

/// <summary>
/// PaperConsent is false when callers leave it out.
/// </summary>
public sealed record CreateRecordsTransfer(
    Guid ConsentRequestId, Guid DoctorId, bool PaperConsent = false);

public sealed record RecordsTransferCreated(Guid TransferId);

public sealed record LinkRecordsRequest(Guid RecordsRequestId);

/// <summary>
/// The trailing fields default to null or false, so callers may leave them out.
/// </summary>
public sealed record RecordsTransferSummary(
    Guid    TransferId,
    Guid?   ConsentRequestId,
    Guid?   RecordsRequestId,
    Guid    DoctorId,
    string  DoctorName,
    string  Status,
    bool    PaperConsent,
    string  RequestedBy,
    bool    IsMine,
    DateTime         CreatedAt,
    DateTime?        SignedAt,
    DateTime?        RequestedAt,
    DateTime?        ReceivedAt,
    DateTime?        DoneAt,
    DateTime?        OpenedAt    = null,
    string?          OpenedVia   = null,
    bool             Preparing   = false,
    DateTime?        DeclinedAt  = null,
    string?          DeclineReason = null,
    DateTime?        RemindedAt  = null);

public sealed record RecordsTransferStatusChange(string Status);
