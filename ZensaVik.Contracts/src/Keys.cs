/*
 * Immutable positional records define the message shapes for practice keys, key rotation, practice
 * lookup and sealed deliveries.
 */
using System.Text.Json.Serialization;

namespace ZensaVik.Contracts;

/// <summary>
/// Every parameter after StaffKeys is optional, so a caller that omits them gets null for each, and
/// false for Listed.
/// </summary>
public sealed record PracticeKeysResponse(
    Guid OrganisationId,
    string Name,
    int Version,
    string PublicKey,
    IReadOnlyList<VouchedStaffKey> StaffKeys,
    int? PreviousVersion = null,
    string? PreviousPublicKey = null,
    string? Endorsement = null,
    bool Listed = false,
    string? Abn = null,
    string? LegalName = null);

public sealed record RotatePracticeKey(PracticeKeyDto New, string Endorsement);
public sealed record PracticeLookup(string Email);

/// <summary>
/// StaffKeyId names the single staff key a delivery is sealed to, and the other three fields travel
/// as strings.
/// </summary>
public sealed record DeliveryDto(
    Guid StaffKeyId, string EphemeralPublicKey, string Nonce, string Sealed);
