namespace ZensaVik.Contracts;

/// <summary>
/// A signing key echoed on a receipt, in JSON Web Key form (RFC 7517):
/// key type, curve, the x/y coordinates, key id, use and algorithm.
/// </summary>
public sealed record ReceiptKey(
    string Kty,
    string Crv,
    string X,
    string Y,
    string Kid,
    string Use,
    string Alg);
