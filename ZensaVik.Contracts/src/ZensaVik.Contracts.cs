/*
 * Declares immutable, value-equal records for ticket claims, email and SMS send requests, and send
 * results shared across the service.
 */
using System;

namespace ZensaVik.Contracts;

/// <summary>
/// ClinicalSoftware is the only nullable member; every other string is declared non-null.
/// </summary>
public sealed record MailTicketClaims(
    string Kind,
    string PublicId,
    string KeyHash,
    long EmailId,
    string To,
    string ReplyTo,
    string PracticeName,
    string PracticePhone,
    int Files,
    DateTime LocalExpiry,
    string Check,
    string Reference,
    string Channel,
    bool Health,
    bool Summary,
    bool Urgent,
    string? ClinicalSoftware,
    long Exp,
    string Nonce);

public sealed record MailerSend(string Ticket, string To, string Key);

/// <summary>
/// Shaped like MailerSend; only the type distinguishes an SMS request.
/// </summary>
public sealed record MailerSms(string Ticket, string To, string Key);

public sealed record MailerResult(string Status, string MessageId);

public sealed record LinkEmailOutcomeReport(string Status, string MessageId);
