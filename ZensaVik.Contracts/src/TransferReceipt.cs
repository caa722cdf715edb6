namespace ZensaVik.Contracts;

/// <summary>Attestation returned to the sender on COMPLETED - a metadata summary only,
/// content and word list excluded.</summary>
/// <param name="OpenedAt">When the recipient opened the transfer.</param>
/// <param name="Region">Where the transfer was opened.</param>
/// <param name="FilesSaved">0-based indexes of the files the recipient saved.</param>
public sealed record TransferReceipt(
    DateTime OpenedAt, string Region,
    IReadOnlyList<int> FilesSaved,
    string? Method = null,
    string? Country = null,
    string? CodeGivenBy = null,
    bool? CodeCalledBack = null,
    bool? CodeRecordsChecked = null,
    bool? CodeEmailMatched = null);
