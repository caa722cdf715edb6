namespace ZensaVik.Contracts;

/// <summary>Per-file plaintext size, sent when a transfer is created.</summary>
public sealed record TransferFileSize(
    int Index,
    long PlaintextBytes);

/// <summary>Create-transfer request: the files' plaintext sizes, the code channel, the
/// recipient's contacts, the expiry in days and the receipt, identity and staff options.</summary>
public sealed record CreateTransfer(
    IReadOnlyList<TransferFileSize> Files,
    string CodeChannel,
    string? RecipientMobile,
    int ExpiresInDays,
    bool ReceiptEmail,
    string? IdentityCheck = null,
    string? RecipientEmail = null,
    string? StaffName = null,
    bool PhotoId = false);

/// <summary>Per-file upload grant: the upload URL, the ciphertext budget and the chunk size
/// the client uses.</summary>
public sealed record TransferUpload(
    int Index,
    string Url,
    long MaxCiphertextBytes,
    int BlockBytes);

/// <summary>Data usage: reserved and remaining bytes.</summary>
public sealed record DataUse(
    long ReservedBytes,
    long RemainingBytes);
