namespace ZensaVik.Contracts;

/// <summary>Returned by POST /v1/transfers.</summary>
/// <param name="TransferId">The transfer's key.</param>
/// <param name="PublicId">Opaque; URL-safe; only in the download link.</param>
/// <param name="ServerKeyShare">AES key K2 as base64url.</param>
/// <param name="PhoneCode">The code words for the recipient.</param>
/// <param name="ExpiresAt">When the transfer expires.</param>
/// <param name="Uploads">One pre-signed PUT per file.</param>
public sealed record CreateTransferResponse(
    Guid TransferId,
    string PublicId,
    string ServerKeyShare,
    string PhoneCode,
    DateTime ExpiresAt,
    IReadOnlyList<TransferUpload> Uploads,
    DataUse DataUse,
    string? IdentityCheck = null,
    string? CallerReference = null,
    bool PhotoId = false);
