using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZensaVik.Contracts;

/// <summary>
/// GP ← Server: one row of an outgoing record request the caller is
/// allowed to see. CLOUDAPI-02. Read-only — the sender's own row, plus
/// enough of the recipient's row for the GP to know the send actually
/// reached its destination.
/// </summary>
public sealed record RecordsOutSummary(
    Guid RequestId,
    string PublicId,
    string FromPractice,
    string FromPhone,
    string PractitionerName,
    string ProviderNumber,
    bool Urgent,
    string Status,
    string ClaimedBy,
    bool ClaimedByMe,
    DateTime CreatedAt,
    DateTime ExpiresAt,
    DateTime? RemindedAt,
    DateTime? SentAt,
    string? DeclineReason = null,
    string? ApprovalOverride = null,
    string? SentTo = null,
    bool Delivered = false);

/// GP → Server: confirm the recipient actually has the key the sender
/// wrapped to (same fingerprint dance as the in-build confirm step).
public sealed record OpenRecordsOut(string PublicId, string KeyHash);

/// Server → GP (CLOUDAPI-18).
public sealed record RecordsOutOpened(
    Guid RequestId,
    string UploadToken,
    int UploadTokenMinutes,
    string EncPackage,
    Guid KeyId,
    string EncPublicKey,
    UploadLimits Limits,
    string FromPractice,
    string FromPhone,
    string PractitionerName,
    string ProviderNumber,
    bool Urgent,
    DateTime ExpiresAt,
    string ClaimedBy);
