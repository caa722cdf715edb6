/*
 * The Documents\ZensaVik tree where what the user saves goes: evidence receipts and records by
 * month, and the support folder for copies of the log.
 */
namespace ZensaVik.Core;

/// <param name="Root">Documents\ZensaVik.</param>
/// <param name="Documents">The Documents folder it sits in, for telling the user where to look.</param>
public sealed record UserFolders(string Root, string Documents)
{
    /// <summary>Where a copy of the log goes for a support request.</summary>
    public string Support => Path.Combine(Root, "Support");

    /// <summary>The month's folder for saved evidence receipts.</summary>
    public string ReceiptsFor(DateTime when) => Path.Combine(Root, "Receipts", when.ToString("yyyy-MM", System.Globalization.CultureInfo.InvariantCulture));

    /// <summary>The month's folder for saved records and reports.</summary>
    public string RecordsFor(DateTime when) => Path.Combine(Root, "Records", when.ToString("yyyy-MM", System.Globalization.CultureInfo.InvariantCulture));
}
