/*
 * Records for a staff key's encryption and signing public halves with version, timestamp and
 * vouch.
 */
namespace ZensaVik.Contracts;

public sealed record VouchedStaffKey(Guid StaffKeyId, string EncPublicKey, string SigPublicKey,
                                     int Version, long Ts, string Vouch);

public sealed record VouchBody(int Version, long Ts, string Vouch);
