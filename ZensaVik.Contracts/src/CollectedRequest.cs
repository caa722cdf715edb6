namespace ZensaVik.Contracts;

/// <summary>Optional body for marking a transfer collected: the plaintext SHA-256 of the
/// bundle as downloaded, an outcome token, and the ts/nonce/sig triple over
/// CollectedMessage.</summary>
public sealed record CollectedRequest(
    string PlaintextSha256,
    string? Result = null,
    long? Ts = null,
    string? Nonce = null,
    string? Sig = null);
