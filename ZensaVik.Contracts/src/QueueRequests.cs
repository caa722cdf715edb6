/*
 * Immutable positional records define these payloads, and they compare by value; parameters with
 * defaults can be left out by callers.
 */
using System;

namespace ZensaVik.Contracts;

/// <summary>
/// Key, nonce and sealed body are all strings here; nothing in the record checks their encoding.
/// </summary>
public sealed record MailboxDeliveryRequest(
    Guid OrganisationId,
    string Email,
    string EphemeralPublicKey,
    string Nonce,
    string Sealed,
    string? Details = null,
    string? Reference = null);

public sealed record MailTicketRequest(
    string To,
    string ReplyTo,
    string PracticeName,
    string PracticePhone,
    string? Reference = null,
    bool Summary = false,
    bool Urgent = false);

public sealed record SmsTicketRequest(
    string Mobile,
    string PracticeName,
    string PracticePhone);
/// <summary>
/// ExpiresAt is a plain DateTime, so its kind is not fixed here.
/// </summary>
public sealed record MailTicketResponse(string Ticket, long EmailId, DateTime ExpiresAt);
