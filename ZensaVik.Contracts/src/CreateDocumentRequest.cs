using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ZensaVik.Contracts;

/// <summary>
/// Upload request.
/// </summary>
public sealed record CreateDocumentRequest(
    string DocumentType,
    string PublicId,
    string KeyHash,
    bool VerifyBySms,
    string? RecipientMobile,
    bool SendSms,
    int? ExpiresInDays,
    [property: JsonPropertyName("identity_check")] string? IdentityCheck = null,
    [property: JsonPropertyName("recipient_email")] string? RecipientEmail = null,
    string? Kind = null,
    string? EncPackage = null,
    [property: JsonPropertyName("doctorId")] Guid? DoctorId = null,
    [property: JsonPropertyName("photoId")] bool PhotoId = false,
    [property: JsonPropertyName("urgent")] bool Urgent = false,
    [property: JsonPropertyName("confirmsRequestId")] Guid? ConfirmsRequestId = null,
    [property: JsonPropertyName("initials")] string? Initials = null,
    [property: JsonPropertyName("scope")] string? Scope = null,
    [property: JsonPropertyName("deliveries")] IReadOnlyList<DeliveryDto>? Deliveries = null,
    [property: JsonPropertyName("requestSignature")] string? RequestSignature = null,
    [property: JsonPropertyName("requestSigTs")] long? RequestSignatureTs = null,
    [property: JsonPropertyName("keyLogSeq")] long? KeyLogSeq = null,
    [property: JsonPropertyName("keyLogHash")] string? KeyLogHash = null,
    [property: JsonPropertyName("photoIdMatch")] PhotoIdPrints? PhotoIdMatch = null);
