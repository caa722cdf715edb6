/*
 * Async token source taking a refresh flag and a cancellation token.
 */
namespace ZensaVik.Core;

public delegate Task<string> AccessToken(bool refresh, CancellationToken ct);
