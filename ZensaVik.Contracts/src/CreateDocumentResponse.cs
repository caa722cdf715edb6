using System;
using System.Text.Json.Serialization;

namespace ZensaVik.Contracts;

/// <summary>
/// Result of a successful upload.
/// </summary>
public sealed record CreateDocumentResponse(
    Guid RequestId,
    DateTime ExpiresAt,
    string SmsId,
    string? SmsProblem = null,
    [property: JsonPropertyName("identityCheck")] string? IdentityCheck = null,
    [property: JsonPropertyName("photoId")] bool PhotoId = false,
    [property: JsonPropertyName("deliveredCount")] int Delivered = 0);
