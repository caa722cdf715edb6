/*
 * Defines the plain records this code passes around: local staff key material, a staff key's
 * registration with its organisation, and the outcome of applying a practice account to the local
 * profile.
 */
namespace ZensaVik.Core;

/// <summary>What staff keys look like locally — what <see cref="CloudApi"/> reads and what <see cref="StaffKeyStore"/> persists.</summary>
public sealed record StaffKeyInfo(byte[] EncPublicKey, byte[] SigPublicKey, string Protection);

public sealed record StaffKeyRegistrationInfo(Guid OrganisationId, Guid KeyId);

/// <summary>
/// What a practice account did to the local profile.
/// </summary>
/// <remarks>
/// Two results rather than one because they prompt differently — <see cref="Replaced"/>
/// (a manual profile taken over by the account) warns where <see cref="Changed"/> just reports.
/// </remarks>
public sealed record PracticeSync(bool Changed, bool Replaced, IReadOnlyList<string> Fields)
{
    /// <summary>
    /// The result for an absent or nameless organisation, meaning nothing changed, nothing was
    /// replaced and no fields were touched.
    /// </summary>
    public static readonly PracticeSync None = new(false, false, Array.Empty<string>());
}
