/*
 * Builds mailto: URLs that open a draft in the default mail app. Build gives up past a length
 * limit so the caller can use Paste instead, which asks the sender to paste the email from the
 * clipboard. Empty opens a draft with no body. All three share one escaping routine.
 */
namespace ZensaVik.Core;

/// <summary>The mailto: URL for opening a ready email in the default mail app
/// (classic Outlook, the new Outlook, Mail, ...). Pure so tests can pin the length
/// edge: the ~2048-character practical URL cap.</summary>
public static class Mailto
{
    /// <summary>Kept under the ~2,000-character practical cap, with room to spare.</summary>
    public const int MaxLength = 1800;

    /// <summary>The mailto: URL, or null when it is longer than <see cref="MaxLength"/>
    /// and the caller should offer the paste fallback instead.</summary>
    public static string Build(string to, string subject, string body)
    {
        // The length is measured after escaping, so accented letters and line breaks count several
        // characters each.
        string url = Url(to, subject, body);
        // Null tells the caller to switch to Paste, which has a short fixed body.
        return url.Length <= MaxLength ? url : null;
    }

    /// <summary>The fallback mailto: To and Subject filled, body a line asking the
    /// sender to paste the email from the clipboard.</summary>
    public static string Paste(string to, string subject)
        => Url(to, subject, "[Press Ctrl+V here to paste the email]");

    /// <summary>To and Subject filled, body empty, for opening a draft to drag a
    /// saved file onto.</summary>
    public static string Empty(string to, string subject) => Url(to, subject, "");

    /// <summary>
    /// Every part is percent-escaped, so spaces become %20 and line breaks survive. Only "@" in the
    /// address is turned back from %40 so the recipient reads normally.
    /// </summary>
    private static string Url(string to, string subject, string body)
        => "mailto:" + Uri.EscapeDataString(to ?? "").Replace("%40", "@")
           + "?subject=" + Uri.EscapeDataString(subject)
           + "&body=" + Uri.EscapeDataString(body);
}
