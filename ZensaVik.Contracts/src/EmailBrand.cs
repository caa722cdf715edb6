/*
 * Renders one BrandedEmail description into two carriers: a full designed HTML page and a
 * plain-text body that tells the same message in the same section order. Html builds the page in
 * one StringBuilder through local functions for the facts card, the button and the steps, and
 * chooses their order from the message. BodyHtml cuts the inside of the body out of that page.
 * Text writes the plain version with CRLF line ends. Pictures are loaded once from embedded
 * resources and cached in a dictionary shared by all callers, and ImagesFor pairs them with the
 * ids that the HTML refers to.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace ZensaVik.Contracts;

/// <summary>
/// The one outward face of every email the product sends its practices.
///
/// Pictures go out as bytes, cid:-referenced inside the mail by default; a caller may map the
/// picture ids to other links instead.
/// </summary>
public static class EmailBrand
{
    // The imprint.
    public const string Website = "https://www.zensavik.example";
    /// <summary>
    /// Display text for the footer links whose targets are the full web addresses beside them; Html
    /// shows these as the link text.
    /// </summary>
    public const string WebsiteText = "www.zensavik.example";
    public const string Support = "support@zensavik.example";
    public const string RendabexWebsite = "https://www.harbourline.example";
    public const string RendabexWebsiteText = "www.harbourline.example";
    public const string ProductOf = "ZensaVik, a product of";
    public const string Company = "Harbourline Collective";
    public const string LegalName = "RENDABEX Technologies Pty Ltd";
    public const string IsoCertified = "ISO/IEC 27001:2022";
    public const string IsoUrl = "https://www.iso.org/standard/27001";
    public const string IsoWhat = "Information security, cybersecurity and privacy protection";

    // colours (light only — the reader's theme is not ours to override)
    public const string Navy = "#081b36", Ink = "#081b36", BlueText = "#0663d6", Slate = "#47566a";
    /// <summary>
    /// Only light colours are declared, and the page meta tags and :root style declare a light-only
    /// colour scheme to match.
    /// </summary>
    public const string Line = "#e3e8ef", Page0 = "#eef2f7", BlueSoft = "#f3f8ff", BlueEdge = "#d3e4fb", BlueTint = "#e8f1fe";
    /// <summary>
    /// A font stack repeated in inline styles, because inline styles are applied where a head style
    /// block may be dropped.
    /// </summary>
    private const string Stack = "'Segoe UI',-apple-system,BlinkMacSystemFont,Roboto,Helvetica,Arial,sans-serif";

    /// <summary>
    /// These ids are the keys passed to the src mapper and also the content ids of the two
    /// EmailImage entries, so cid: links in the page resolve to those attachments.
    /// </summary>
    public const string LogoId = "zensavik-logo", IconId = "zensavik-icon";
    /// <summary>
    /// A cache shared by all threads, keyed by picture name; Picture guards every read and write
    /// with a lock on this dictionary.
    /// </summary>
    static readonly Dictionary<string, byte[]> Pictures = new();

    /// <summary>
    /// Reads a PNG from an assembly resource named after the picture and caches its bytes. Every
    /// later call with the same name returns the same array instance. A missing resource throws
    /// InvalidOperationException, and nothing is cached for that name.
    /// </summary>
    public static byte[] Picture(string name)
    {
        lock (Pictures)
        {
            if (Pictures.TryGetValue(name, out var d)) return d;
            using var s = typeof(EmailBrand).Assembly.GetManifestResourceStream($"ZensaVik.Email.{name}.png")
                          ?? throw new InvalidOperationException($"No email picture {name}");
            using var m = new MemoryStream();
            s.CopyTo(m);
            return Pictures[name] = m.ToArray();
        }
    }

    /// <summary>
    /// Always returns two images, the logo and the icon. The logo resource depends on Health. The
    /// icon keeps its resource name but drops "icon-" from its file name, so an Icon of icon-key
    /// gives key.png.
    /// </summary>
    public static IReadOnlyList<EmailImage> ImagesFor(BrandedEmail email) => new[]
    {
        new EmailImage(LogoId, "zensavik.png", "image/png", Picture(email.Health ? "logo-health" : "logo")),
        new EmailImage(IconId, email.Icon.Replace("icon-", "") + ".png", "image/png", Picture(email.Icon)),
    };

    // ── one message, two carriers ───────────────────────────────────────────
    // The HTML is what the reader sees; the plain part is what a screen reader, a phone's
    // first paragraph, and a spam filter read.

    static string E(string s) => System.Net.WebUtility.HtmlEncode(s);

    /// <summary>Turns web and mail addresses in a line into links — a bare mail address gets its mailto: scheme.</summary>
    public static string Linked(string line, string colour = BlueText)
        => System.Text.RegularExpressions.Regex.Replace(E(line),
            @"https?://(?:(?!&quot;|&gt;|&lt;|&#39;)[^\s<])+|[A-Za-z0-9._%+-]+@[A-Za-z0-9.-]+\.[A-Za-z]{2,}",
            m => { var url = m.Value.TrimEnd('.', ',', ';', ':', '!', '?', ')');
                   // After the trim, a match that has no :// can only have come from the mail half
                   // of the pattern, so it gets mailto: in front.
                   var href = url.Contains("://") ? url : $"mailto:{url}";
                   // The line is HTML-encoded before matching, so the link text is already
                   // escaped. Trailing punctuation cut off by the trim is added back after the
                   // closing tag, so a match ending in ")." links without those two characters and
                   // keeps them as plain text.
                   return $"<a href=\"{href}\" class=\"sr-link\" style=\"color:{colour};text-decoration:underline\">{url}</a>"
                        + m.Value[url.Length..]; });

    /// <summary>
    /// Maps a status tone to a background and text colour pair; any tone other than Green or Amber
    /// falls back to the blue tint pair.
    /// </summary>
    static (string Fill, string Ink) Tone(EmailTone t) => t switch
    { EmailTone.Green => ("#e7f6ee", "#146c43"), EmailTone.Amber => ("#fff4e5", "#8a3b00"), _ => (BlueTint, "#0552b4") };

    /// <summary>full designed page; src maps a picture id to its link (cid: by default)</summary>
    public static string Html(BrandedEmail m, Func<string, string>? src = null)
    {
        // The default mapper turns a picture id into a cid: reference that points at the
        // attachments from ImagesFor.
        src ??= id => "cid:" + id;
        var sb = new StringBuilder();
        // The hidden preview text falls back to the lead, and then to the headline, when no
        // preheader is given.
        var preheader = m.Preheader ?? m.Lead ?? m.Headline;
        sb.Append($"<!DOCTYPE html><html lang=\"en-AU\"><head><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width,initial-scale=1\">");
        sb.Append("<meta name=\"x-apple-disable-message-reformatting\"><meta name=\"color-scheme\" content=\"light only\"><meta name=\"supported-color-schemes\" content=\"light only\">");
        // Below 520px wide, the media query narrows the side padding, stacks each fact label above
        // its value, hides the icon and drops the hero indent. Those rules reach only elements
        // that carry the matching sr- classes.
        sb.Append($"<title>{E(m.Subject)}</title><style>:root{{color-scheme:light only;supported-color-schemes:light only}}" +
                  $"@media (max-width:520px){{.sr-pad{{padding-left:20px!important;padding-right:20px!important}}" +
                  $".sr-label{{display:block!important;width:auto!important;padding:12px 0 0!important}}.sr-value{{display:block!important;padding:2px 0 12px!important;border:0!important}}" +
                  $".sr-h1{{font-size:20px!important}}.sr-icon{{display:none!important}}.sr-hero{{padding-left:0!important}}}}" +
                  $"</style><!--[if mso]><style>body,table,td,p,a,li,h1,span{{font-family:'Segoe UI',Arial,sans-serif!important}}</style><![endif]-->");
        // The page background is set both on the body and on the outer table, since either one
        // alone may be ignored.
        sb.Append($"</head><body class=\"sr-bg\" style=\"margin:0;padding:0;background:{Page0};-webkit-text-size-adjust:100%\">");
        // The preheader sits in a div hidden by display:none and zero height, followed by forty
        // repeats of an entity pair, so it never shows in the body.
        sb.Append($"<div style=\"display:none;max-height:0;overflow:hidden;mso-hide:all\">{E(preheader)}{string.Concat(Enumerable.Repeat("&#8199;&#847;", 40))}</div>");
        sb.Append($"<table role=\"presentation\" class=\"sr-bg\" width=\"100%\" cellpadding=\"0\" cellspacing=\"0\" border=\"0\" style=\"background:{Page0}\"><tr><td align=\"center\" style=\"padding:24px 10px\">");
        sb.Append("<!--[if mso]><table role=\"presentation\" width=\"600\" align=\"center\" cellpadding=\"0\" cellspacing=\"0\" border=\"0\"><tr><td><![endif]-->");
        sb.Append($"<table role=\"presentation\" class=\"sr-sheet\" width=\"100%\" cellpadding=\"0\" cellspacing=\"0\" border=\"0\" style=\"max-width:600px;background:#ffffff;border:1px solid {Line};border-radius:12px;font-family:{Stack};color:{Ink}\">");

        // ── brand bar — the logo picture, linked to the website
        var zensaVikLogoWidth = m.Health ? 330 : 196;
        // The logo width depends on Health, 330 against 196. The height attribute is 51, but the
        // inline style sets height:auto so the picture scales with max-width:100%.
        sb.Append($"<tr><td class=\"sr-pad\" style=\"padding:22px 32px 0\"><a href=\"{Website}\" style=\"text-decoration:none\">" +
                  $"<img src=\"{src(LogoId)}\" width=\"{zensaVikLogoWidth}\" height=\"51\" alt=\"{(m.Health ? "ZensaVik Health Edition" : "ZensaVik")}\" " +
                  $"style=\"display:block;border:0;outline:none;width:{zensaVikLogoWidth}px;max-width:100%;height:auto;font-family:{Stack};font-size:22px;font-weight:700;color:{Navy};text-decoration:none\"></a></td></tr>");

        // ── header: icon + the practice and headline, then lead and status pill
        sb.Append("<tr><td class=\"sr-pad\" style=\"padding:20px 32px 0\"><table role=\"presentation\" width=\"100%\" cellpadding=\"0\" cellspacing=\"0\" border=\"0\"><tr>" +
                  $"<td class=\"sr-icon\" width=\"44\" valign=\"top\" style=\"width:44px;padding-top:2px\"><img src=\"{src(IconId)}\" width=\"44\" height=\"44\" alt=\"\" style=\"display:block;border:0\"></td>" +
                  $"<td class=\"sr-hero\" valign=\"top\" style=\"padding-left:16px\">" +
                  (m.Practice is { Length: > 0 }
                      ? $"<p class=\"sr-h1 sr-ink\" style=\"margin:0;font-family:{Stack};font-size:22px;line-height:28px;font-weight:700;color:{Ink}\">{E(m.Practice)}</p>" +
                        $"<h1 class=\"sr-ink\" style=\"margin:2px 0 0;font-family:{Stack};font-size:17px;line-height:24px;font-weight:600;color:{Ink}\">{E(m.Headline)}</h1>"
                      : $"<h1 class=\"sr-h1 sr-ink\" style=\"margin:0;font-family:{Stack};font-size:22px;line-height:28px;font-weight:700;color:{Ink}\">{E(m.Headline)}</h1>"));
        // The lead and the pill go into the same hero cell that the header table opened, beneath
        // the practice name and headline.
        if (m.Lead is { Length: > 0 })
            sb.Append($"<p class=\"sr-muted\" style=\"margin:6px 0 0;font-size:15px;line-height:22px;color:{Slate}\">{Linked(m.Lead)}</p>");
        if (m.Pill is { } p)
        {
            // The pill's colours come from Tone, and its text is encoded but never linked.
            var (fill, ink) = Tone(p.Tone);
            sb.Append($"<p style=\"margin:10px 0 0;font-size:13px;line-height:18px\"><span style=\"display:inline-block;background:{fill};color:{ink};font-weight:600;" +
                      $"padding:3px 12px;border-radius:999px;mso-padding-alt:3px 12px\">&#9679;&nbsp;{E(p.Text)}</span></p>");
        }
        // Closes the hero cell and the inner header table, so the sections that follow start as
        // new rows of the sheet.
        sb.Append("</td></tr></table></td></tr>");

        // ── a practice's mail without a code leads with the steps; everything else with the facts
        if (m.Practice is { Length: > 0 } && m.Code is null) { StepsBody(); ButtonBody(); FactsBody(); }
        else { FactsBody(); ButtonBody(); StepsBody(); }
        // Every tip answer except the last gets a 12px bottom margin, so the card's bottom padding
        // alone ends the block. Answers are linked, and questions are only encoded.
        if (m.Tips.Count > 0)
        {
            sb.Append("<tr><td class=\"sr-pad\" style=\"padding:24px 32px 0\"><table role=\"presentation\" class=\"sr-card\" width=\"100%\" cellpadding=\"0\" cellspacing=\"0\" border=\"0\" style=\"background:#f3f8ff;border:1px solid #d3e4fb;border-radius:10px\"><tr>" +
                      $"<td class=\"sr-ink\" style=\"padding:18px 20px;font-size:14px;line-height:21px;color:{Ink}\"><p style=\"margin:0 0 10px;font-size:15px;font-weight:700\">Need help?</p>");
            for (var i = 0; i < m.Tips.Count; i++)
                sb.Append($"<p style=\"margin:0 0 {(i == m.Tips.Count - 1 ? 0 : 12)}px\"><b>{E(m.Tips[i].Question)}</b><br>" +
                          $"<span class=\"sr-muted\" style=\"color:{Slate}\">{Linked(m.Tips[i].Answer)}</span></p>");
            sb.Append("</td></tr></table></td></tr>");
        }

        // ── notes, then the signature
        if (m.Notes.Count > 0)
            sb.Append($"<tr><td class=\"sr-pad sr-muted\" style=\"padding:22px 32px 0;font-size:14px;line-height:21px;color:{Slate}\">{string.Concat(m.Notes.Select((n, i) => $"<p style=\"margin:0 0 {(i == m.Notes.Count - 1 ? 0 : 8)}px\">{Linked(n)}</p>"))}</td></tr>");
        // Signature lines are normalised from CRLF, trimmed one by one, linked, and joined with
        // <br>.
        if (m.Signature is { Length: > 0 } sig)
            sb.Append($"<tr><td class=\"sr-pad sr-ink\" style=\"padding:22px 32px 0;font-size:15px;line-height:22px;color:{Ink}\"><p style=\"margin:0\">" +
                      $"{string.Join("<br>", sig.Replace("\r\n", "\n").Split('\n').Select(l => Linked(l.Trim())))}</p></td></tr>");

        // ── footer — the imprint
        string Link(string href, string text) => $"<a href=\"{href}\" class=\"sr-link\" style=\"color:{BlueText};text-decoration:none;white-space:nowrap\">{E(text)}</a>";
        // The footer imprint is written out literally here rather than built from the constants
        // above, except for the ISO and website links. The support mail link appears only when
        // SupportLink is set, and the footer note is encoded without linking.
        sb.Append($"<tr><td style=\"padding:28px 0 0;font-size:0;line-height:0\">&nbsp;</td></tr><tr><td class=\"sr-pad\" bgcolor=\"#e8f1fe\" style=\"background:#e8f1fe;padding:22px 32px 24px;border-radius:0 0 11px 11px\">" +
                  $"<table role=\"presentation\" width=\"100%\" cellpadding=\"0\" cellspacing=\"0\" border=\"0\"><tr><td class=\"sr-muted\" style=\"font-family:{Stack};font-size:13px;line-height:20px;color:{Slate}\">" +
                  $"ZensaVik, a product of<br><b class=\"sr-ink\" style=\"color:{Ink}\">Harbourline Collective</b> (RENDABEX Technologies Pty Ltd)</td></tr>" +
                  $"<tr><td class=\"sr-muted\" style=\"padding-top:14px;font-family:{Stack};font-size:13px;line-height:20px;color:{Slate}\">{Link(IsoUrl, IsoCertified)} certified company." +
                        $"<br><span style=\"font-size:12px;line-height:18px;color:#5f6d7e\">({IsoWhat})</span></td></tr>" +
                  $"<tr><td style=\"padding-top:14px;font-family:{Stack};font-size:13px;line-height:20px\">{Link(Website, WebsiteText)} &nbsp;&nbsp; {Link(RendabexWebsite, RendabexWebsiteText)}" +
                        $"{(m.SupportLink ? $" &nbsp;&nbsp; {Link($"mailto:{Support}", Support)}" : "")}</td></tr>" +
                  (m.FooterNote is { Length: > 0 } note ? $"<tr><td class=\"sr-muted\" style=\"padding-top:14px;font-family:{Stack};font-size:12px;line-height:18px;color:#5f6d7e\">{E(m.FooterNote)}</td></tr>" : "") +
                  "</table></td></tr></table>");
        // The Why text is placed after the card table closes, so it sits below the sheet on the
        // page background and not inside the card.
        if (m.Why is { Length: > 0 }) sb.Append($"<p class=\"sr-muted\" style=\"margin:14px 0 0;font-family:{Stack};font-size:12px;line-height:18px;color:#6b7a8c;max-width:600px\">{E(m.Why)}</p>");
        sb.Append("<!--[if mso]></td></tr></table><![endif]--></td></tr></table></body></html>");
        return sb.ToString();

        // Writes nothing when there are no facts and no code. Otherwise it puts the code in large
        // monospace, followed by a table of facts.
        void FactsBody()
        {
            // the code, then the details
            if (m.Facts.Count == 0 && m.Code is null) return;
            sb.Append($"<tr><td class=\"sr-pad\" style=\"padding:20px 32px 0\"><table role=\"presentation\" class=\"sr-card\" width=\"100%\" cellpadding=\"0\" cellspacing=\"0\" border=\"0\" style=\"background:#f3f8ff;border:1px solid #d3e4fb;border-radius:10px\"><tr><td style=\"padding:4px 20px\">");
            if (m.Code is not null)
                sb.Append($"<p class=\"sr-ink\" style=\"margin:14px 0;font-family:Consolas,'SF Mono',Menlo,monospace;font-size:32px;line-height:40px;font-weight:700;" +
                          $"letter-spacing:6px;color:{Ink}\">{E(m.Code)}</p>");
            if (m.Facts.Count > 0)
            {
                sb.Append("<table role=\"presentation\" width=\"100%\" cellpadding=\"0\" cellspacing=\"0\" border=\"0\">");
                for (var i = 0; i < m.Facts.Count; i++)
                {
                    // Every fact row gets a top rule except the first when no code is shown. With
                    // no code and three facts, only rows two and three get one; with a code, all
                    // three do, which separates them from the code.
                    var border = i == 0 && m.Code is null ? "" : "border-top:1px solid #d3e4fb;";
                    sb.Append($"<tr><td class=\"sr-label sr-muted sr-line\" width=\"34%\" valign=\"top\" style=\"width:34%;padding:12px 12px 12px 0;{border}font-size:13px;line-height:20px;color:{Slate}\">{E(m.Facts[i].Label)}</td>" +
                              $"<td class=\"sr-value sr-ink sr-line\" valign=\"top\" style=\"padding:12px 0;{border}font-size:15px;line-height:20px;font-weight:600;color:{Ink}\">{Linked(m.Facts[i].Value)}</td></tr>");
                }
                sb.Append("</table>");
            }
            sb.Append("</td></tr></table></td></tr>");
        }

        // Both a URL and a label are needed, or no button is drawn. The URL is encoded for the
        // attribute.
        void ButtonBody()
        {
            if (m.ButtonUrl is not { Length: > 0 } || m.ButtonLabel is not { Length: > 0 }) return;
            // a table button, padded for Outlook desktop as well
            sb.Append($"<tr><td class=\"sr-pad\" style=\"padding:22px 32px 0\"><table role=\"presentation\" cellpadding=\"0\" cellspacing=\"0\" border=\"0\"><tr>" +
                      $"<td bgcolor=\"{BlueText}\" style=\"background:{BlueText};border-radius:8px;mso-padding-alt:13px 30px\">" +
                      $"<a href=\"{E(m.ButtonUrl)}\" style=\"display:inline-block;padding:13px 30px;font-family:{Stack};font-size:16px;line-height:20px;font-weight:600;" +
                      $"color:#ffffff;text-decoration:none;border-radius:8px\">{E(m.ButtonLabel)}</a></td></tr></table></td></tr>");
        }

        // Steps are linked one by one inside an ordered list. The heading is only encoded, while
        // the closing note is linked.
        void StepsBody()
        {
            // numbered steps, with an optional heading and closing note
            if (m.Steps.Count == 0) return;
            sb.Append($"<tr><td class=\"sr-pad sr-ink\" style=\"padding:26px 32px 0;font-size:15px;line-height:22px;color:{Ink}\">");
            if (m.StepsHeading is not null) sb.Append($"<p style=\"margin:0 0 8px;font-size:16px;font-weight:700\">{E(m.StepsHeading)}</p>");
            sb.Append($"<ol style=\"margin:0 0 0 22px;padding:0\">{string.Concat(m.Steps.Select(s => $"<li style=\"margin:0 0 6px;padding-left:4px\">{Linked(s)}</li>"))}</ol>");
            if (m.StepsNote is not null) sb.Append($"<p class=\"sr-muted\" style=\"margin:6px 0 0;color:{Slate}\">{Linked(m.StepsNote)}</p>");
            sb.Append("</td></tr>");
        }
    }

    /// <summary>the same design without the document scaffolding</summary>
    public static string BodyHtml(BrandedEmail m, Func<string, string>? src = null)
    {
        // Builds the full page first, then keeps everything between the end of the opening body
        // tag and the last closing body tag. The preheader div and the Why paragraph are kept
        // because they are inside the body.
        var h = Html(m, src);
        var open = h.IndexOf("<body", StringComparison.Ordinal);
        var start = h.IndexOf('>', open) + 1;
        return h[start..h.LastIndexOf("</body>", StringComparison.Ordinal)];
    }

    /// <summary>
    /// Builds the plain version with CRLF line ends and no encoding. It follows the same section
    /// order as Html.
    /// </summary>
    public static string Text(BrandedEmail m)
    {
        var sb = new StringBuilder();
        if (m.Practice is { Length: > 0 }) sb.Append($"{m.Practice}\r\n");
        sb.Append($"{m.Headline}\r\n");
        if (m.Lead is { Length: > 0 }) sb.Append($"{m.Lead}\r\n");
        // Steps come first only for a practice's mail without a code, which matches the branch in
        // Html.
        var hero = m.Practice is { Length: > 0 } && m.Code is null;
        // A pill appears here only as a "Status:" line, with no tone.
        if (m.Pill is not null) sb.Append($"Status: {m.Pill.Text}\r\n");
        if (m.Code is not null) sb.Append($"\r\n{m.Code}\r\n");
        var facts = m.Facts.Count > 0 ? $"\r\n{string.Concat(m.Facts.Select(f => $"{f.Label}: {f.Value}\r\n"))}" : "";
        // Unlike Html, this needs only the URL. A missing label reads as "Open", so a URL with no
        // label gets a link in the text but no button on the page.
        var button = m.ButtonUrl is { Length: > 0 } ? $"\r\n{m.ButtonLabel ?? "Open"}:\r\n{m.ButtonUrl}\r\n" : "";
        var steps = m.Steps.Count > 0 ? $"\r\n{(m.StepsHeading is not null ? m.StepsHeading + "\r\n" : "")}{string.Concat(m.Steps.Select((s, i) => $"{i + 1}. {s}{"\r\n"}"))}{(m.StepsNote is not null ? m.StepsNote + "\r\n" : "")}" : "";
        sb.Append(hero && m.Code is null ? steps + button + facts : facts + button + steps);
        // Each tip is written on one line, the question followed by its answer.
        if (m.Tips.Count > 0) sb.Append($"\r\nNeed help?\r\n{string.Concat(m.Tips.Select(t => $"{t.Question} {t.Answer}\r\n"))}");
        if (m.Notes.Count > 0) sb.Append($"\r\n{string.Concat(m.Notes.Select(n => $"{n}\r\n"))}");
        // The whole signature is trimmed once at its ends, while Html trims each of its lines.
        if (m.Signature is { Length: > 0 } txt) sb.Append($"\r\n{m.Signature.Trim()}\r\n");
        // A "--" line comes before the imprint, and the support address is added only when
        // SupportLink is set, as in the HTML footer.
        sb.Append($"\r\n--\r\nZensaVik, a product of\r\nHarbourline Collective (RENDABEX Technologies Pty Ltd)\r\n\r\n" +
                  $"ISO/IEC 27001:2022 certified company: https://www.iso.org/standard/27001\r\n(Information security, cybersecurity and privacy protection)\r\n\r\n" +
                  $"www.zensavik.example  www.harbourline.example{(m.SupportLink ? "  support@zensavik.example" : "")}\r\n");
        if (m.FooterNote is { Length: > 0 }) sb.Append($"\r\n{m.FooterNote}\r\n");
        if (m.Why is { Length: > 0 }) sb.Append($"\r\n{m.Why}\r\n");
        return sb.ToString();
    }
}
