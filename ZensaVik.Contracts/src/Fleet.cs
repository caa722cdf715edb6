/*
 * Immutable records listing an activated device and carrying a rename request's new name.
 */
namespace ZensaVik.Contracts;

public sealed record DeviceSummary(
    Guid Id,
    string Name,
    string Platform,
    string KeyProtection,
    string Status,
    DateTime ActivatedAt,
    DateTime? LastSeenAt,
    bool IsThisDevice);

public sealed record RenameDeviceRequest(string Name);
