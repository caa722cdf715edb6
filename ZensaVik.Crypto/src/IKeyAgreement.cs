/*
 * Defines what the protocol needs from a key agreement without tying it to one algorithm.
 */
namespace ZensaVik.Crypto;

// A key agreement as the protocol sees it: its own public key (SPKI) and the raw shared secret
// with a peer's public key.
public interface IKeyAgreement
{
    byte[] PublicKeySpki { get; }
    byte[] RawSecret(byte[] peerPublicKeySpki);
}
