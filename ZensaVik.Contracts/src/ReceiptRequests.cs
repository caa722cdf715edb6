/*
 * Immutable positional records that carry a request, its files and a key set; they hold data only
 * and perform no checks.
 */
namespace ZensaVik.Contracts;

/// <summary>
/// Timestamps are kept as strings, so parsing and ordering are left to callers.
/// </summary>
public sealed record ReceiptRequest(
    Guid RequestId,
    Guid PracticeId,
    string Practice,
    string PracticeAbn,
    Guid DeviceId,
    string RequestedFrom,
    Guid StaffKeyId,
    string RequestedBy,
    string CreatedAt,
    string ExpiresAt,
    int ExpiryDays,
    string DocumentType,
    string DocumentTypeLabel,
    string IdentityCheck,
    string MobileLast3,
    bool AddressBound,
    int FileCount,
    string FileSetSha256,
    string Status,
    string ClosedAt);

/// <summary>
/// UploaderSigned is nullable, so it has three states rather than two.
/// </summary>
public sealed record ReceiptRequestFile(
    int Index,
    Guid FileId,
    long Bytes,
    long CiphertextBytes,
    string CiphertextSha256,
    string Sha256,
    bool? UploaderSigned,
    string Status,
    string UploadedAt,
    string CollectedAt,
    string Collected,
    string CollectedSha256,
    string DeletedAt);

/// <summary>
/// Record equality compares Keys by list reference, not by the keys it contains.
/// </summary>
public sealed record ReceiptKeySet(IReadOnlyList<ReceiptKey> Keys);
