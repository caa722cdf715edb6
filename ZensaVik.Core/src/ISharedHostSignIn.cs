/*
 * Async proof for a shared host, optionally interactive and cancellable.
 */
using ZensaVik.Contracts;

namespace ZensaVik.Core;

public interface ISharedHostSignIn
{
    Task<SharedHostProof> ProveAsync(bool interactive, CancellationToken ct);
}
