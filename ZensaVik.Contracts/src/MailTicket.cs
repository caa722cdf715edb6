/*
 * Checks the pieces of a signed mail ticket and rebuilds from them the secure link and, for the
 * email kinds, the branded email. Link checks the public id and browser key, then picks a route by
 * ticket kind. Email calls Link first, then checks every address and text field and passes them to
 * the matching LinkEmailText builder. Any failed check returns null, so a caller has nothing to
 * send.
 */
using System.Buffers.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZensaVik.Contracts;

/// <summary>
/// Shared rules for a mail ticket: where tickets are sent, how long one lives, and how the link and the
/// branded email it describes are rebuilt and checked.
/// </summary>
public static class MailTicket
{
    public const string JwsType = "zensavik-mail-ticket+jws";

    // The endpoints that take a ticket: the email send and the SMS send.
    public const string SendUrl = "https://api.zensavik.example/mail/send";
    /// <summary>
    /// Each path is the path part of the URL just above it, so the two must be changed together.
    /// </summary>
    public const string SendPath = "/mail/send";
    public const string SmsUrl = "https://api.zensavik.example/mail/sms";
    public const string SmsPath = "/mail/sms";

    // How long a ticket lives.
    public static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(2);

    /// <summary>
    /// Web defaults write camelCase names and read names case-insensitively; null members are left
    /// out of written JSON, so an unset optional claim is absent rather than written as null.
    /// </summary>
    public static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    public static bool IsKey(string key)
    {
        // 43 unpadded base64url characters carry exactly 32 bytes (43 × 6 = 258 bits, with the
        // last 2 unused). Checking the length first rejects padded or oversized input before
        // decoding.
        if (key == null || key.Length != 43)
            return false;
        try
        {
            // Characters outside the base64url alphabet throw FormatException, which is caught
            // below and reported as not a key.
            return Base64Url.DecodeFromChars(key.AsSpan()).Length == 32;
        }
        catch (FormatException)
        {
            return false;
        }
    }

    public static bool IsPublicId(string id)
    {
        // Same scheme as IsKey: 22 characters decode to a 16-byte id.
        if (id == null || id.Length != 22)
            return false;
        try
        {
            return Base64Url.DecodeFromChars(id.AsSpan()).Length == 16;
        }
        catch (FormatException)
        {
            return false;
        }
    }

    // Rebuild the transfer/request/consent link from the ticket's public id plus the browser fragment key.
    public static string Link(string getHost, MailTicketClaims c, string key)
    {
        // The id and the key are both checked before any URL is formatted, so unchecked text never
        // reaches the link.
        if (!IsPublicId(c.PublicId) || !IsKey(key))
            return null;
        return c.Kind switch
        {
            "transfer" or "transfer_sms" => $"https://{getHost}/d/{c.PublicId}#{key}",
            "records_request" when IsKey(c.KeyHash) => $"https://{getHost}/u/{c.PublicId}#{c.KeyHash}.{key}",
            "records_consent" when IsKey(c.KeyHash) => $"https://{getHost}/c/{c.PublicId}#{c.KeyHash}.{key}",
            _ => null,
        };
    }

    // Free text that may go into an email: blank, or short with no control characters, links, addresses or markup.
    static bool IsPlain(string text, int max) =>
        text == null || text.Trim().Length == 0 ||
        (text.Trim() is var t && t.Length <= max &&
            !t.Any(char.IsControl) && !t.Contains("://") &&
            !t.Contains("www.", StringComparison.OrdinalIgnoreCase) && !t.Contains('@') && !t.Contains('<'));

    public static BrandedEmail Email(string getHost, MailTicketClaims c, string key)
    {
        // transfer_sms gets a link from Link but no email, so it is refused here.
        if (c.Kind is not ("transfer" or "records_request" or "records_consent"))
            return null;

        var link = Link(getHost, c, key);
        if (link is null)
            return null;
        // Every field that reaches the email is checked. A reply-to address on the service's own
        // domain is refused, and the file count must be between 0 and 1000.
        if (!LinkEmailText.IsAddress(c.To) || !LinkEmailText.IsAddress(c.ReplyTo)
            || c.ReplyTo.Trim().EndsWith("@zensavik.example", StringComparison.OrdinalIgnoreCase)
            || !LinkEmailText.IsPracticeName(c.PracticeName)
            || !LinkEmailText.IsPhone(c.PracticePhone) || !LinkEmailText.IsReference(c.Reference)
            || !IsPlain(c.ClinicalSoftware, 60)
            || c.Files is < 0 or > 1000)
            return null;

        var name = c.PracticeName.Trim();
        var phone = c.PracticePhone.Trim();
        var signature = LinkEmailText.Signature(name, phone);
        // Only the transfer email receives Files, Check, Reference and Channel; request and
        // consent emails are built without a file count.
        return c.Kind == "records_consent"
            ? LinkEmailText.RecordsConsent(c.PracticeName, c.PracticePhone, link, c.LocalExpiry, signature, c.Health)
            : c.Kind == "transfer"
                ? LinkEmailText.Link(
                    c.PracticeName, c.PracticePhone, link, c.Files, c.LocalExpiry, c.Check, c.Reference, c.Channel,
                    signature, c.Health)
                : LinkEmailText.RecordsRequest(
                    c.PracticeName, c.PracticePhone, link, c.LocalExpiry, null, c.Summary, c.Urgent,
                    c.ClinicalSoftware, signature, c.Health);
    }
}
