/*
 * Describes one email as an immutable record of layout parts: subject, headline, practice name,
 * lead text, pill, fact rows, code box, button, numbered steps, tips, notes, signature and footer.
 * Its text, HTML and attachment images all come from handing the whole record to EmailBrand, so
 * the record only carries values and does no rendering. A caller fills the two required fields and
 * any optional ones, then calls Text, Html or Images in any order. Html's optional src turns an
 * image's ContentId into the URL the markup loads it from. The images come back as EmailImage
 * records carrying the bytes and content type to attach.
 */
namespace ZensaVik.Contracts;

/// <summary>
/// The one design for every email ZensaVik sends.
///
/// Every template in the system builds one of these — a subject, a headline, the facts, the
/// way forward — and gets back its wording plus a finished HTML body.
/// </summary>
public sealed record BrandedEmail
{
    /// <summary>The subject line.</summary>
    public required string Subject { get; init; }

    /// <summary>The main message.</summary>
    public required string Headline { get; init; }

    /// <summary>Shown above the headline.</summary>
    public string Practice { get; init; } = "";

    /// <summary>Shown under the headline; may hold <c>\n\n</c> breaks.</summary>
    public string Lead { get; init; } = "";

    /// <summary>A website icon name.</summary>
    public string Icon { get; init; } = "icon-document";

    /// <summary>The status pill.</summary>
    public EmailPill? Pill { get; init; }

    /// <summary>The rows of the fact list.</summary>
    public IReadOnlyList<EmailFact> Facts { get; init; } = Array.Empty<EmailFact>();

    /// <summary>The code to show in the highlight box.</summary>
    public string? Code { get; init; }

    /// <summary>The call-to-action button (together with <see cref="ButtonUrl"/>).</summary>
    public string? ButtonLabel { get; init; }

    /// <summary>The call-to-action target (together with <see cref="ButtonLabel"/>).</summary>
    public string? ButtonUrl { get; init; }

    /// <summary>The heading above the numbered steps.</summary>
    public string StepsHeading { get; init; } = "What to do";

    /// <summary>The steps, in order; empty means none are shown.</summary>
    public IReadOnlyList<string> Steps { get; init; } = Array.Empty<string>();

    /// <summary>Shown under the steps.</summary>
    public string StepsNote { get; init; } = "";

    /// <summary>The how-to boxes.</summary>
    public IReadOnlyList<EmailTip> Tips { get; init; } = Array.Empty<EmailTip>();

    /// <summary>The "What you can expect" bullets.</summary>
    public IReadOnlyList<string> Notes { get; init; } = Array.Empty<string>();

    /// <summary>The signature block.</summary>
    public string? Signature { get; init; }

    /// <summary>Extra footer text.</summary>
    public string? FooterNote { get; init; }

    /// <summary>Whether to add the practice's support line.</summary>
    public bool SupportLink { get; init; } = true;

    /// <summary>Whether the email is styled as health-service mail.</summary>
    public bool Health { get; init; } = true;

    /// <summary>A line of links under the footer; <see langword="null"/> when there is none.</summary>
    public string? Why { get; init; }

    /// <summary>The preview text shown by mail clients next to the subject.</summary>
    public string? Preheader { get; init; }

    /// <summary>The plain-text wording.</summary>
    public string Text() => EmailBrand.Text(this);

    /// <summary>
    /// The finished HTML body. Its <c>src</c> maps an image's <see cref="EmailImage.ContentId"/>
    /// to the URL it loads from.
    /// </summary>
    public string Html(Func<string, string>? src = null)
        => EmailBrand.Html(this, src);

    /// <summary>The images to attach.</summary>
    public IReadOnlyList<EmailImage> Images() => EmailBrand.ImagesFor(this);

    /// <summary>The subject and the plain-text wording.</summary>
    /// <param name="subject">The exact subject that accompanies the body.</param>
    /// <param name="text">The plain-text wording.</param>
    public void Deconstruct(out string subject, out string text)
    {
        // Deconstruct supports `var (subject, text) = email;`, giving the subject first, matching
        // the order of the out parameters.
        subject = Subject;
        // The wording is rendered again on every call rather than cached, so a copy made with
        // `with` always deconstructs to text built from its own values.
        text = Text();
    }
}

/// <summary>An inline image an email's HTML points at as <c>cid:…</c>.</summary>
public sealed record EmailImage(string ContentId, string FileName, string ContentType, byte[] Data);
