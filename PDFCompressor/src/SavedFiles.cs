/*
 * Names and folders for the files saved for the user in Documents\ZensaVik: records, evidence
 * receipts and copies of the log. Each name starts with what the file is, then the reference when
 * there is one, then the local time, so a folder sorts by what and reads by when. Characters
 * Windows refuses in a file name become dashes. Problem words a failed save for the person, and
 * IsBlocked tells Windows' Controlled folder access apart from any other failure.
 */
using ZensaVik.Core;

namespace PDFCompressor;

/// <summary>Saving where the user keeps things: the folder made first, the names, and what to say when
/// Windows refuses.</summary>
internal static class SavedFiles
{
    /// <summary>Makes the folder when it isn't there yet. IO and access failures reach the caller.</summary>
    internal static void Ensure(string folder, IFolders folders)
    {
        if (!folders.Exists(folder)) folders.Create(folder);
    }

    /// <summary>Controlled folder access refuses a write in a protected folder as access denied, and
    /// every later write there is refused the same way.</summary>
    internal static bool IsBlocked(Exception ex) => ex is UnauthorizedAccessException;

    /// <summary>What to tell the person when saving at <paramref name="path"/> failed.</summary>
    internal static string Problem(Exception ex, string path, string documentsFolder) =>
        IsBlocked(ex)
            ? $"Windows didn't let ZensaVik save in {path}. If Controlled folder access is on (Windows Security > Virus & threat protection > Ransomware protection), allow ZensaVik there, or save outside {documentsFolder}."
            : $"Couldn't save in {path} ({ex.Message}).";

    /// <summary>Where a save dialog starts when the intended folder can't be used: Downloads, which
    /// Controlled folder access leaves alone.</summary>
    internal static string Fallback(string profile) => Path.Combine(profile, "Downloads");

    /// <summary>A record or report, as text: "Disclosure record ABC123 2025-03-04 1412.txt".</summary>
    internal static string RecordName(DateTime at, string what, string? reference) =>
        Clean(what + Ref(reference) + at.ToString(" yyyy-MM-dd HHmm")) + ".txt";

    /// <summary>An evidence receipt, without its extension: one for a request answered here, or for a
    /// link sent from here, with the reference and the start of the id.</summary>
    internal static string ReceiptName(DateTime at, string? reference, bool received, string? id) =>
        Clean((received ? "Evidence receipt, received" : "Evidence receipt, sent") + Ref(reference) + Ref(id)
            + at.ToString(" yyyy-MM-dd HHmm"));

    /// <summary>A copy of the diagnostic log for a bug report.</summary>
    internal static string SupportLogName(DateTime at) => "ZensaVik diagnostic log " + at.ToString("yyyy-MM-dd HHmmss") + ".txt";

    private static string Ref(string? part) => string.IsNullOrWhiteSpace(part) ? "" : " " + part!.Trim();

    private static string Clean(string name) =>
        new(name.Select(c => c < ' ' || "\\/:*?\"<>|".IndexOf(c) >= 0 ? '-' : c).ToArray());
}
