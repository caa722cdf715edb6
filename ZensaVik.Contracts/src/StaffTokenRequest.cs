namespace ZensaVik.Contracts;

/// <summary>
/// Portal requests a fresh staff token for a registered staff key, with a
/// timestamp, nonce and signature.
/// </summary>
public sealed record StaffTokenRequest(
    Guid StaffKeyId,
    long Ts,
    string Nonce,
    string Sig);
