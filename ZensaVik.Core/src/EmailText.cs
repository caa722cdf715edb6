/*
 * Turns practice settings into the link, request and consent emails by passing the practice name,
 * phone and wording choice to LinkEmailText. Each expiry marked UTC is shifted to local time
 * first, so recipients see the office's day. Signed and ForAccount then apply the configured
 * signature and turn the result into an OutgoingEmail for the sending account. IOpenedEmail
 * describes a handoff to a mail app, and its Opened and AppLabel values are what
 * DisclosureRecord.SentBy reads.
 */
using ZensaVik.Contracts;
using System;
using System.Threading.Tasks;

namespace ZensaVik.Core;

/// <summary>The wording of a secured-link email, so updates are made in one place.</summary>
public static class EmailText
{
    /// <summary>The link email, for whatever account is sending it.</summary>
    public static BrandedEmail BuildLink(AppSettings s, string link, int fileCount, DateTime expiresAt,
        string? check, string? reference = null, string? channel = null) =>
        LinkEmailText.Link(s.PracticeName, s.PracticePhone, link, fileCount,
            expiresAt.Kind == DateTimeKind.Utc ? expiresAt.ToLocalTime() : expiresAt, check, reference,
            channel, health: IsHealth(s));

    /// <summary>The records request email.</summary>
    public static BrandedEmail BuildRequest(AppSettings s, string documentType, string link, DateTime expires,
        string? check = null) =>
        LinkEmailText.Request(s.PracticeName, s.PracticePhone, documentType, link,
            expires.Kind == DateTimeKind.Utc ? expires.ToLocalTime() : expires, check, health: IsHealth(s));

    /// <summary>The records consent email.</summary>
    public static BrandedEmail BuildConsent(AppSettings s, string link, DateTime expires) =>
        LinkEmailText.RecordsConsent(s.PracticeName, s.PracticePhone, link,
            expires.Kind == DateTimeKind.Utc ? expires.ToLocalTime() : expires, health: IsHealth(s));

    /// <summary>Whether the practice uses healthcare wording.</summary>
    public static bool IsHealth(AppSettings s) => s.Words.Key == "health";

    /// <summary>The signature to add to an email; empty when the server adds its own.</summary>
    public static string Signature(AppSettings s)
        => s.ServerAddsSignature ? ""
        : (s.EmailSignature ?? DefaultSignature(s)).Trim();

    /// <summary>The name, practice and phone used when no signature has been set.</summary>
    public static string DefaultSignature(AppSettings s)
        => LinkEmailText.Signature(s.PracticeName, s.PracticePhone);

    /// <summary>A copy of this email carrying the configured signature, or none when it is empty.</summary>
    public static BrandedEmail Signed(AppSettings s, BrandedEmail email)
    {
        // Using `with` on a record makes a new instance, so setting the signature below leaves the
        // caller's email unchanged.
        var sig = Signature(s);
        // A blank result becomes null, which covers the case where the server adds its own
        // signature and an empty signature has been set.
        return email with { Signature = string.IsNullOrWhiteSpace(sig) ? null : sig };
    }

    /// <summary>The email to send from the working account, with the configured signature.</summary>
    public static OutgoingEmail ForAccount(AppSettings s, string to, BrandedEmail email)
    {
        // The subject, text, HTML and images are all taken from the signed copy, not from the
        // email passed in.
        var signed = Signed(s, email);
        return new(to, signed.Subject, signed.Text(),
            signed.Html(), signed.Images());
    }
}

/// <summary>One email handed to a mail app to send. Opening it fills these in; until then there is
/// nothing to record beyond that a link was sent.</summary>
public interface IOpenedEmail
{
    /// <summary>
    /// SentBy reads AppLabel only when this is true; otherwise the record shows the unknown-method
    /// placeholder.
    /// </summary>
    bool Opened { get; }
    string? Recipient { get; }
    bool Prefilled { get; }
    /// <summary>
    /// SentBy gives two app labels their own wording and records any other label simply as "Email".
    /// </summary>
    string? AppLabel { get; }
    string? LastNote { get; }
    string? Problem { get; }
    Task OpenAsync();

    /// <summary>Hand off to the user's own mail app.</summary>
    Task UseEmailAppAsync();

    /// <summary>Whether the prefilled body is better pasted by hand.</summary>
    bool PasteFirst { get; }
}
