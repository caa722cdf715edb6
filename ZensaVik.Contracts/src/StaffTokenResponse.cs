namespace ZensaVik.Contracts;

/// <summary>
/// Staff token returned to the portal, with its lifetime in
/// <see cref="ExpiresIn" /> seconds.
/// </summary>
public sealed record StaffTokenResponse(
    string StaffToken,
    int ExpiresIn);
