/*
 * Records for versions of the practice key, with the locked private half's salt, iteration count
 * and nonce, and the current and next version.
 */
namespace ZensaVik.Contracts;

// One version of the practice key: the public half, and the private half locked under a passphrase.
public sealed record PracticeKeyDto(int Version, string PublicKey, string Salt, int Iterations,
                                    string Nonce, string Locked);

public sealed record PracticeKeyStatus(PracticeKeyDto? Current, int NextVersion);
