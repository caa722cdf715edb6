/*
 * Two contracts: a signed registration that binds a staff member's encryption and signing public
 * keys to one account hash, and the reply to it, which carries a Guid StaffKeyId.
 */
namespace ZensaVik.Contracts;

/// <summary>
/// Portal staff registers a per-staff public identity against an
/// applicant's account hash.
/// <list type="bullet">
///   <item>
///     <term><c>EncPublicKey</c></term>
///     <description>The staff member's encryption public key.</description>
///   </item>
///   <item>
///     <term><c>SigPublicKey</c></term>
///     <description>The staff member's signing public key.</description>
///   </item>
///   <item>
///     <term><c>KeyProtection</c></term>
///     <description>Opaque staff-supplied blob.</description>
///   </item>
/// </list>
/// <c>Ts</c>, <c>Nonce</c> and <c>Sig</c> carry the request timestamp,
/// nonce and signature.
/// </summary>
public sealed record StaffKeyRegistration(
    string AccountHash,
    string DisplayName,
    string EncPublicKey,
    string SigPublicKey,
    string KeyProtection,
    long Ts,
    string Nonce,
    string Sig);

/// <summary>
/// The StaffTokenRequest contract has the same StaffKeyId field, so a client keeps this Guid after
/// registering to ask for staff tokens later.
/// </summary>
public sealed record StaffKeyResponse(Guid StaffKeyId);
