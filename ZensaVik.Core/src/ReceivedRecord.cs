namespace ZensaVik.Core;

/// <summary>
/// One line in the received records (spec §7.2). It records either that a document request was answered, or that a file in a delivery was received and checked. <c>Sha256</c> is written as hex. <c>Result</c> is "valid", "mismatch — not saved" or "not signed by a recognised key" (ADR-0016).
/// </summary>
public sealed record ReceivedRecord(string Kind, Guid RequestId, DateTime At, string? DocumentType = null,
    string? Recipient = null, string? StaffName = null, Guid? FileId = null, string? Name = null,
    string? Type = null, long Bytes = 0, string? Sha256 = null, string? Result = null)
{
    /// <summary>A request was answered (spec §7.2).</summary>
    public const string RequestKind = "request";

    /// <summary>A file in a delivery was received and checked (spec §7.2).</summary>
    public const string FileKind = "file";

    /// <summary>A request that was answered.</summary>
    public static ReceivedRecord Request(Guid requestId, DateTime at, string documentType, string recipient, string staffName)
        => new(RequestKind, requestId, at.ToUniversalTime(), documentType, recipient, staffName);

    /// <summary>A file of a delivery that was received. <paramref name="result"/> is "valid",
    /// "mismatch — not saved" or "not signed by a recognised key" (spec §8.7, ADR-0016).</summary>
    public static ReceivedRecord File(Guid requestId, Guid fileId, DateTime at, string name, string type,
                                      long bytes, string sha256Hex, string result)
        => new(FileKind, requestId, at.ToUniversalTime(), FileId: fileId, Name: name, Type: type,
            Bytes: bytes, Sha256: sha256Hex, Result: result);
}
