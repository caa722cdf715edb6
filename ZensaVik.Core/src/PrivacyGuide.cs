/*
 * Reads the guide HTML embedded in the assembly and swaps two marker comments for this practice's
 * details. Every text from settings goes through Esc, so it is HTML-encoded before being inserted.
 */
namespace ZensaVik.Core;

using System;
using System.IO;
using System.Net;

/// <summary>
/// The plain-language privacy guide, filled in for one practice.
/// </summary>
public static class PrivacyGuide
{
    /// <summary>The guide with this practice's details in it, for opening or emailing.</summary>
    public static string Html(AppSettings settings)
    {
        // Throws when the resource is not in the assembly, rather than returning an empty guide.
        using var s = typeof(PrivacyGuide).Assembly.GetManifestResourceStream("PrivacyGuide.html")
            ?? throw new InvalidOperationException("the privacy guide is missing");
        using var r = new StreamReader(s);
        var html = r.ReadToEnd();
        // the privacy officer, or the practice manager when none is set
        var officer = settings.PrivacyOfficer.Trim().Length > 0
            ? Esc(settings.PrivacyOfficer) + (settings.PrivacyOfficerContact.Trim().Length > 0 ? " (" + Esc(settings.PrivacyOfficerContact) + ")" : "")
            : "your practice manager";
        // Without setup the details are empty, so the marker is simply removed.
        var details = settings.IsSetUp
            ? $"<div class=\"note\"><b>Your practice:</b> {Esc(settings.PracticeName)}, {Esc(settings.PracticePhone)}<br>" +
              $"<b>Privacy officer / report breaches to:</b> {officer}</div>"
            : "";
        // The note is added even when the practice is not set up, ahead of any details.
        if (!settings.Words.HealthGuides)
            // the guide is written for health practices, so other practices are told how to read it
            details = $"<div class=\"note\"><b>Written for health practices.</b> The checklist (3), the data breach steps (5) and Using ZensaVik safely (7) apply to any practice: read \"patient\" as your {settings.Words.Person}. For the rest, follow your own privacy policy and professional rules.</div>"
                + details;
        // Replace swaps every occurrence of each marker; the officer text fills the second marker
        // as well as going inside the details.
        return html.Replace("<!--PRACTICE-->", details).Replace("<!--PRIVACY_OFFICER-->", officer);
    }

    /// <summary>
    /// The value is trimmed before encoding, so stray spaces never reach the page.
    /// </summary>
    internal static string Esc(string v) => WebUtility.HtmlEncode(v.Trim());
}
