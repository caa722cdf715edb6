/*
 * One downloadable file of a release as the manifest names it: where it is, its SHA-256 and its
 * size in bytes.
 */
namespace ZensaVik.Core.Updates;

/// <param name="Sha256">Lower-case hex.</param>
public sealed record UpdatePackage(Uri Url, string Sha256, long Size);
