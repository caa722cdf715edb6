/*
 * Shapes for the upload phase: the client asks for one PUT URL per file and uploads its
 * ciphertext. It then posts CompleteTransfer with the encrypted manifest and each file's index,
 * size and hash, and gets back a status and link.
 */
namespace ZensaVik.Contracts;

/// <summary>Returned by POST /v1/transfers/{id}/files.</summary>
public sealed record UploadUrlResponse(string Url);

/// <summary>One completed upload, reported at transfer completion.</summary>
/// <param name="Index">0-based. Must match the TransferFile rows.</param>
/// <param name="CiphertextBytes">Size of the uploaded ciphertext.</param>
/// <param name="CiphertextSha256">The client hashes its ciphertext as it encrypts.</param>
public sealed record CompletedFile(int Index, long CiphertextBytes, string CiphertextSha256);

/// <summary>POST /v1/transfers/{id}/complete.</summary>
/// <param name="FileSetSha256">SHA-256 over the uploaded file set, sent by the client.</param>
public sealed record CompleteTransfer(
    string EncManifest,
    IReadOnlyList<CompletedFile> Files,
    string? FileSetSha256 = null,
    PhotoIdPrints? PhotoIdMatch = null);

/// <summary>
/// Reply to CompleteTransfer, carrying a status string and a link; the record itself checks neither
/// value.
/// </summary>
public sealed record CompleteTransferResponse(string Status, string Link);
