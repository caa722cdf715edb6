/*
 * Immutable licence reply: only Licence is required, and other settings default to null, keeping
 * unset distinct from false.
 */
namespace ZensaVik.Contracts;

public sealed record LicenceResponse(
    string Licence,
    IReadOnlyList<string>? RecipientSignIn = null,
    bool? ServerEmail = null,
    string? MinAppVersion = null,
    OrganisationInfo? Organisation = null,
    string? IdentityInstruction = null,
    bool? PhotoId = null,
    bool? RecordsOut = null);
