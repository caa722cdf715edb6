using System;

namespace ZensaVik.Contracts;

/// <summary>
/// A figure for one metered thing — files processed, bytes stored, requests made: how much has been used,
/// what the tier includes of it, and the fraction that represents. Included is null for a tier with no
/// allowance of this kind, in which case the figure is shown bare and <see cref="Share"/> is null — an
/// unlimited thing has no bar on it, and a bar with no limit would be a decoration pretending to be information.
/// </summary>
/// <param name="Reserved">How much is held for work in flight, counted on top of <paramref name="Used"/>; 0 when nothing is in flight.</param>
public sealed record UsageItem(long Used, long? Included, long Reserved = 0)
{
    /// <summary>How full the bar is, 0..1; null when the tier includes none of this.</summary>
    public double? Share => Included is > 0 ? Math.Min(1, (double)(Used + Reserved) / Included.Value) : null;
}
