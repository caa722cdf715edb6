namespace ZensaVik.Contracts;

/// <summary>Wire shape for X-Sr-Rescan-Scope response header.</summary>
public sealed record WaitingElsewhere(string DeviceName, int Files);

/// <summary>Wire shape for GET /v1/me/requests rows.</summary>
/// <remarks>Spec §12.6.</remarks>
public sealed record DocumentRequestSummary(
    Guid RequestId,
    string DocumentType,
    string DocumentTypeLabel,
    string Status,                           // wire form, e.g. "files-waiting"
    string RequestedBy,
    bool IsMine,
    string ToLast3,                          // masked: ••••• + last3
    DateTime CreatedAt,
    DateTime ExpiresAt,
    int FilesWaiting,
    int FilesCollected,
    int FilesConfirmed = 0,                  // count of received files with clientDecision = "confirmed"
    int FilesMismatched = 0);                // count of received files with clientDecision = "mismatched"

/// <summary>Wire shape for one file in the inbox listing (AD-1: ciphertext-only).</summary>
public sealed record InboxFile(
    Guid RequestId,
    string RequestPublicId,
    Guid FileId,
    string DocumentType,
    DateTime UploadedAt,
    long CiphertextBytes,
    string CiphertextSha256,                 // hex, lowercase
    string EncMeta,                          // base64
    FileKeyWrapDto Wrap,
    string Url,                              // GET /v1/inbox/files/{fileId}
    string? UploaderSha256 = null);          // the uploader's own hash, checked on collection

/// <summary>Per-file envelope-encrypt metadata mirroring core/envelope.mjs:wrapKeyForRecipient.</summary>
public sealed record FileKeyWrapDto(
    string EphemeralPublicKey,               // base64 (raw 32-byte X25519, not SPKI)
    string Nonce,                            // base64
    string WrappedKey);                      // base64
