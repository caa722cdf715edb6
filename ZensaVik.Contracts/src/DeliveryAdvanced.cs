namespace ZensaVik.Contracts;

// Request for a sender's records: the requester's own delivery, its practice key
// details, the recipients still undelivered, and the requester's key-log position.
public sealed record RecordsOutDelivery(
    DeliveryDto Mine,
    VouchedStaffKey Requester,
    Guid RequesterOrganisationId,
    string RequesterPractice,
    int? RequesterPracticeKeyVersion,
    string RequesterPracticeKey,
    IReadOnlyList<VouchedStaffKey> Undelivered,
    string? RequestSignature = null,
    long? RequestSignatureTs = null,
    int? RequesterPreviousVersion = null,
    string? RequesterPreviousKey = null,
    string? RequesterEndorsement = null,
    bool RequesterListed = false,
    string? RequesterAbn = null,
    string? RequesterLegalName = null,
    long? RequestKeyLogSeq = null,
    string? RequestKeyLogHash = null);

// ---------- Cross-tenant directory-key log -------------------------

/// <summary>One key event in the directory key log, carrying the hash that chains
/// it to its predecessor.</summary>
public sealed record KeyLogEntryDto(
    long Seq,
    string Kind,
    Guid OrganisationId,
    int Version,
    string Fingerprint,
    long Ts,
    string Hash);

/// <summary>Head of the keylog, signed by the directory.</summary>
public sealed record KeyLogHead(long Seq, string Hash, string Kid, string Signature);

/// <summary>A page of the directory key log plus the directory's signed head.</summary>
public sealed record KeyLogPage(
    IReadOnlyList<KeyLogEntryDto> Entries,
    KeyLogHead Head,
    bool More)
{
    /// Hard cap on the number of entries in a page.
    public const int Max = 1000;
}
