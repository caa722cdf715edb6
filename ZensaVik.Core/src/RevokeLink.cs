/*
 * Supplies the wording for revoking a link and the rules for when revoking is offered, plus a
 * guard that lets only real web or mail links, and existing local files that are not programs,
 * reach the operating system. Allowed judges a transfer summary by its status alone. Offered
 * judges an activity row: either GiveCode.Offered accepts it, or it is a sent row whose status is
 * downloaded or photo_id_failed, whose link still works, and whose expiry, compared in UTC, is
 * still ahead. OpenFirst sorts by Allowed first and then newest first. SafeOpen.Link and
 * FileProblem refuse by returning null or a reason, and never throw.
 */
namespace ZensaVik.Core;

using ZensaVik.Contracts;

/// <summary>
/// Revoking a LINK - the emergency stop. The link stops working at once and
/// the files are deleted; copies the recipient already saved are not affected.
/// </summary>
public static class RevokeLink {
    public const string Tile = "Revoke link";
    public const string TileLine = "Emergency stop and void";
    public const string RowLink = "Revoke";

    public const string Done = "Revoked. The link no longer works.";

    public const string OpenFirstHint = "Links that still work are listed first. Select one, then Revoke.";

    /// <summary>
    /// The date is formatted with the current culture, and the downloaded paragraph appears only
    /// when the caller passes true.
    /// </summary>
    public static string Question(System.DateTime sentLocal, bool downloaded = false) => "Revoke the link sent "
        + sentLocal.ToString("d MMM h:mm tt")
        + "?\n\n"
        + (downloaded ? "The files have already been downloaded. Copies they saved aren't affected.\n\n" : "")
        + "It stops working at once and the files are deleted from ZensaVik. This can't be undone.";

    // Revocable while the link is active or still uploading.
    public static bool Allowed(TransferSummary t) => t.Status is "active" or "uploading";
    // A sent row is also revocable once downloaded, while its link still works
    // and has not expired.
    public static bool Offered(ActivityItem i, System.DateTime nowUtc) => GiveCode.Offered(i, nowUtc)
        || (i.IsSend && i.Status is "downloaded" or "photo_id_failed" && i.LinkWorks && Utc(i.ExpiresAt) > nowUtc);
    /// <summary>
    /// There are two overloads: a row reads its own status, while a summary's status is first
    /// mapped through ActivityJoin.SendStatus.
    /// </summary>
    public static bool Downloaded(ActivityItem i) => i.Status == "downloaded";
    public static bool Downloaded(TransferSummary t) => ActivityJoin.SendStatus(t) == "downloaded";

    /// <summary>
    /// A time with no kind is taken as already UTC rather than converted from local, so such an
    /// expiry is never shifted by the machine's offset.
    /// </summary>
    private static System.DateTime Utc(System.DateTime t)
        => t.Kind != System.DateTimeKind.Unspecified ? t.ToUniversalTime() : System.DateTime.SpecifyKind(t, System.DateTimeKind.Utc);

    // The links that still work come first: that is the one a person means when
    // they reach for this.
    public static System.Collections.Generic.IEnumerable<TransferSummary> OpenFirst(
        System.Collections.Generic.IEnumerable<TransferSummary> links)
        => links.OrderByDescending(Allowed).ThenByDescending(t => t.CreatedAt);
}

/// <summary>
/// Handing a link to the OS, refused unless it really is one.
/// </summary>
public static class SafeOpen {
    /// <summary>
    /// Matched case-insensitively against Uri.Scheme, so any other scheme, file included, is
    /// refused.
    /// </summary>
    static readonly HashSet<string> LinkSchemes = new(StringComparer.OrdinalIgnoreCase) { "https", "http", "mailto" };

    /// <summary>A web address or a mail link, or null. Never a file and never a LAN share.</summary>
    public static string Link(string? target) {
        // A control character anywhere in the text, such as a newline or tab, refuses it before
        // parsing.
        if (string.IsNullOrWhiteSpace(target) || System.Linq.Enumerable.Any(target, char.IsControl)) return null;
        // Only an absolute URI parses here, so a relative or bare path returns null.
        if (!System.Uri.TryCreate(target, System.UriKind.Absolute, out var u)
            || !LinkSchemes.Contains(u.Scheme)) return null;

        // A share address would make Windows connect to that host; a web link
        // with no host is refused too.
        return u.Scheme != "mailto" && (u.IsUnc || string.IsNullOrEmpty(u.Host)) ? null : target;
    }

    /// <summary>
    /// Why a file can't be opened, or null when it can: it must be a full path
    /// to an existing file that is not a program or script.
    /// </summary>
    public static string FileProblem(string? path) {
        if (string.IsNullOrWhiteSpace(path) || System.Linq.Enumerable.Any(path!, char.IsControl)
            || !System.IO.Path.IsPathFullyQualified(path!))
            return "it isn't a full path to a file.";

        // A path that begins with two separators names a share or device, not a file on this computer.
        if (path!.Length > 1 && path[0] is '\\' or '/' && path[1] is '\\' or '/') return "the file isn't on this computer.";

        // The drive colon sits at index 1, so searching from index 2 finds any further colon; for
        // example, a path ending in a.txt:x is refused.
        if (path!.IndexOf(':', 2) >= 0) return "it isn't a full path to a file.";
        // Trailing dots and spaces are stripped first because Windows drops them when resolving a
        // name, so run.exe. is checked as run.exe.
        if (FileTypes.IsProgram(path.TrimEnd('.', ' '))) return "programs and scripts can't be opened from ZensaVik.";
        // Existence is checked last, so a program path is refused as a program even when no such
        // file exists.
        return System.IO.File.Exists(path) ? null : "the file can't be found.";
    }
}
