/*
 * Error replies; the linked variant has no defaults, so callers supply all three values.
 */
namespace ZensaVik.Contracts;

public sealed record ApiError(string Error, string? Code = null);

public sealed record ApiErrorWithLink(string Error, string? Code, string? ManageUrl);
