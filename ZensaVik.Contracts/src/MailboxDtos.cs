namespace ZensaVik.Contracts;

/// <summary>
/// The practice's public half - never the whole pair. The private half only ever
/// exists as <see cref="Locked" />, encrypted under a key derived from the practice's
/// passphrase.
///
/// Sent openly so an uploader's browser can seal to it: sealing needs the public half
/// and nothing else.
/// </summary>
public sealed record MailboxKeyDto(
    int Version,
    string PublicKey,
    string Salt,
    int Iterations,
    string Nonce,
    string Locked);

/// <summary>
/// A browser's own key, by its public half, with the name it's known by and whether
/// it should be remembered.
/// </summary>
public sealed record MailboxBrowserDto(string PublicKey, string Name, bool Remember);
