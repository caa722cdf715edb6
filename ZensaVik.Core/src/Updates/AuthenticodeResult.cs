/*
 * Holds a signature check's findings; Unsigned yields an untrusted, untimestamped result with no
 * signer or version, keeping only the status.
 */
using System.Security.Cryptography.X509Certificates;

namespace ZensaVik.Core.Updates;

/// <summary>What <see cref="IAuthenticode"/> found out about the file's signature.</summary>
public sealed record AuthenticodeResult(bool Trusted, int Status, bool Timestamped, X500DistinguishedName? Signer, string? FileVersion)
{
    public static AuthenticodeResult Unsigned(int status) => new(false, status, false, null, null);
}
