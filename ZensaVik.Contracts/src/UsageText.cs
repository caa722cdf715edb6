/*
 * Formats byte counts for display and words an allowance warning that appears only from an 80%
 * share and becomes an all-used message at 100%.
 */
namespace ZensaVik.Contracts;

/// <summary>A nearly full allowance deserves a quiet heads-up, not a number
/// nobody reads until it bites.</summary>
public static class UsageText
{
    /// <summary>
    /// Uses 1024-based units: 1536 gives "1 KB", 5,242,880 gives "5 MB", 1,610,612,736 gives "1.5
    /// GB", and negatives give "0 KB".
    /// </summary>
    public static string Bytes(long b) =>
        b >= 1024L * 1024 * 1024 ? $"{b / 1024.0 / 1024 / 1024:0.#} GB"
        : b >= 1024L * 1024 ? $"{b / 1024.0 / 1024:0} MB" : $"{Math.Max(0, b / 1024)} KB";

    /// <returns>null when nothing is worth saying yet.</returns>
    public static string? Warning(string what, UsageItem item, Func<long, string> format)
    {
        // Included must have a value whenever Share does, since both messages read it with the
        // null-forgiving operator.
        if (item.Share is not double s) return null;
        // Reserved counts as used here, so 70 used plus 15 reserved of 100 at share 0.85 reads "85
        // of 100".
        return s >= 1 ? $"{what}: all {format(item.Included!.Value)} used this month. Upgrade for more, or wait for the next month."
             : s >= 0.8 ? $"{what}: {format(item.Used + item.Reserved)} of {format(item.Included!.Value)} used this month."
             : null;
    }
}
