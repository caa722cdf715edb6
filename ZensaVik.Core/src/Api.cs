/*
 * Sends an OutgoingEmail through either Microsoft Graph or the Gmail API, and both share one
 * request path in MailApi. Each account class builds its own service's request and hands it to
 * CallAsync or SendOnceAsync. CallAsync adds the bearer token from the AccessToken delegate and
 * retries once after a 401 with a fresh token. It turns network failures, timeouts and refused
 * answers into a MailSendException that carries a client-facing message plus a log-facing Detail.
 * Graph takes a JSON message in one POST, while Gmail needs a full MIME message built with MimeKit
 * and sent by a two-step resumable upload.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ZensaVik.Core;

// one email to send in plain words; each service builds its own shape
// out of this when the email is actually sent.
public sealed record OutgoingEmail(
    string To, string Subject, string TextBody, string HtmlBody,
    IReadOnlyList<Contracts.EmailImage>? Images = null);

/// <summary>
/// Label only joins Address with MailProviders.Name(Provider) in brackets, so it works the same for
/// any IMailAccount implementation.
/// </summary>
public static class MailAccount
{
    // how the account shows up in a list: the address, and which service it is.
    public static string Label(this IMailAccount a) => a.Address + " (" + MailProviders.Name(a.Provider) + ")";
}

// The email service answered, but with a refusal: account needs signing in,
// email too big, service busy.  Spoken in the client's own words — the raw
// answer goes to the log.
public sealed class MailSendException : Exception
{
    /// <summary>
    /// Every field after message is optional, so the two network-failure throws in CallAsync carry
    /// only the message and the inner exception, with Status left null because no answer arrived.
    /// </summary>
    public MailSendException(string message,
                             Exception? inner = null,
                             string? detail = null,
                             int? status = null,
                             bool maybeSent = false,
                             string? code = null)
        : base(message, inner)
    {
        Detail = detail;
        Status = status;
        MaybeSent = maybeSent;
        Code = code;
    }

    /// <summary>
    /// Detail is the log line built by ProblemAsync, for example "HTTP 413 Payload Too Large,
    /// request-id x, POST /v1.0/me/sendMail", and Status is the numeric HTTP status.
    /// </summary>
    public string? Detail { get; }
    public int? Status { get; }
    // the service may have sent it already, even though the answer got lost:
    // don't send the same client an identical email a second time.
    public bool MaybeSent { get; }
    // the service's error code, e.g. "RecipientNotPermitted".
    public string? Code { get; }
}

// what an email service needs to provide: an HTTP client for its own API and
// a way to get the account's sign-in token.  Nothing about accounts, providers
// or picking the sender lives here.
public abstract partial class MailApi
{
    private readonly HttpClient _http;
    /// <summary>
    /// The delegate takes a force-refresh flag and the cancellation token and returns the bearer
    /// token string.
    /// </summary>
    private readonly AccessToken _token;

    protected MailApi(HttpClient http, AccessToken token) => (_http, _token) = (http, token);

    protected HttpClient Http => _http;

    // Sends a request to the service with the right token, then checks the
    // answer.  An expired or revoked token makes it try once more with a fresh
    // one, and then look like "needs signing in".
    protected async Task<HttpResponseMessage> CallAsync(
        Func<HttpRequestMessage> request, CancellationToken ct, bool authorise = true)
    {
        // The loop ends only by return or throw, and only attempt 0 may continue, so there are at
        // most two passes.
        for (var attempt = 0; ; attempt++)
        {
            // A new request is built on every pass because HttpClient won't send the same
            // HttpRequestMessage twice, and the using disposes each pass's request and its
            // content.
            using var req = request();
            if (authorise)
            {
                // asks for the token again when the service refused the old one
                var token = await _token(attempt > 0, ct);
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            }

            HttpResponseMessage res;
            try
            {
                res = await _http.SendAsync(req, ct);
            }
            catch (HttpRequestException e)
            {
                Diag.Warn($"Email service unreachable ({req.Method} {req.RequestUri?.Host})", e);
                throw new MailSendException(
                    "Couldn't reach the email service. Check the internet connection and try again.", e);
            }
            catch (TaskCanceledException e) when (!ct.IsCancellationRequested)
            {
                Diag.Warn($"Email service timed out ({req.Method} {req.RequestUri?.Host})", e);
                throw new MailSendException("The email service took too long to answer. Try again.", e);
            }

            // Only the first pass of an authorised call retries, so a second 401 falls through to
            // ProblemAsync and becomes the "needs signing in again" message.
            if (res.StatusCode == HttpStatusCode.Unauthorized && authorise && attempt == 0)
            {
                Diag.Info("Email service refused the sign-in token (" + req.RequestUri?.Host + "); getting a new one");
                // The refused response is disposed before retrying so its connection is released.
                res.Dispose();
                continue;
            }

            // On success the open response goes to the caller, who must dispose it; the callers
            // here wrap it in using.
            if (res.IsSuccessStatusCode) return res;
            // The exception is built while the body can still be read, and only then is the
            // response disposed and the exception thrown.
            var problem = await ProblemAsync(res, req, ct);
            res.Dispose();
            throw problem;
        }
    }

    // Turns a refused answer into something worth showing: what to try next
    // (client words), and the full answer (log words).
    private static async Task<MailSendException> ProblemAsync(
        HttpResponseMessage res, HttpRequestMessage req, CancellationToken ct)
    {
        string? message = null, error = null;
        try
        {
            // the common shape is { "error": { "code": "...", "message": "..." } };
            // JSON nulls read as null.
            var err = JsonNode.Parse(await res.Content.ReadAsStringAsync(ct))?["error"];
            // GetValue<string> throws when "message" isn't a JSON string, and the empty catch
            // below swallows that and any body that isn't JSON, leaving message and error null so
            // only the status shapes the text.
            message = err?["message"]?.GetValue<string>();
            error = err?["code"]?.ToString();
        }
        catch { }

        var code = (int)res.StatusCode;
        // Statuses without their own case split by range: for example 400 gives "refused the
        // email" and 503 gives "had a problem".
        var nice = res.StatusCode switch
        {
            HttpStatusCode.Unauthorized =>
                "The email account needs signing in again (Settings > Email account).",
            HttpStatusCode.Forbidden =>
                "The email account isn't allowed to send this way. " +
                "Your IT administrator may need to approve ZensaVik.",
            HttpStatusCode.RequestEntityTooLarge =>
                "The email is too big for the email service.",
            (HttpStatusCode)429 =>
                "The email service is busy. Wait a minute and try again.",
            _ => code >= 500
                ? "The email service had a problem. Try again."
                : "The email service refused the email.",
        };

        // Only the first request-id value is kept, and when the header is absent it is left out of
        // the detail.
        var requestId = res.Headers.TryGetValues("request-id", out var ids) ? ids.FirstOrDefault() : null;
        // Traced: 429 "Too Many Requests", code "busy", request-id "r1" on a POST to
        // /v1.0/me/sendMail gives "HTTP 429 Too Many Requests, error busy, request-id r1, POST
        // /v1.0/me/sendMail".
        var detail = $"HTTP {code} {res.ReasonPhrase}"
                   + (string.IsNullOrWhiteSpace(error) ? "" : ", error " + error)
                   + (requestId is null ? "" : ", request-id " + requestId)
                   + $", {req.Method} {req.RequestUri?.AbsolutePath}";
        Diag.Warn("Email service error: " + detail
                  + (string.IsNullOrWhiteSpace(message) ? "" : ": " + message));
        // The service's own message reaches the client too, for example "The email is too big for
        // the email service. (413: body too large)", or just "(413)" when it gave none.
        return new MailSendException(
            nice + " (" + code + (string.IsNullOrWhiteSpace(message) ? "" : ": " + message) + ")",
            detail: detail, status: code);
    }

    /// <summary>
    /// A body that parses to JSON null becomes the "empty answer" refusal, so callers always get a
    /// node to index.
    /// </summary>
    protected static async Task<JsonNode> JsonAsync(HttpResponseMessage res, CancellationToken ct) =>
        JsonNode.Parse(await res.Content.ReadAsStringAsync(ct))
        ?? throw new MailSendException("The email service gave an empty answer.");

    /// <summary>
    /// Default serializer options are used, so property names go out exactly as written in the
    /// anonymous type.
    /// </summary>
    protected static StringContent Json(object body) =>
        new(JsonSerializer.Serialize(body), System.Text.Encoding.UTF8, "application/json");
}

// One connected Microsoft mailbox, sending through Microsoft Graph.
public sealed class GraphMailAccount : MailApi, IMailAccount
{
    private readonly string address;
    private readonly MailProvider provider;

    /// <summary>
    /// All Graph calls here are made as the signed-in user through this base.
    /// </summary>
    internal const string Me = "https://graph.microsoft.com/v1.0/me";

    /// <summary>
    /// Provider is only reported back and never changes how requests are built.
    /// </summary>
    public GraphMailAccount(HttpClient http, string address, AccessToken token, MailProvider provider = MailProvider.Microsoft365)
        : base(http, token) => (this.address, this.provider) = (address, provider);

    public MailProvider Provider => provider;
    public string Address => address;

    public static async Task<string> AddressAsync(HttpClient http, AccessToken token, CancellationToken ct)
    {
        // A throwaway instance with an empty address exists only to reuse CallAsync's token
        // handling and error mapping.
        var g = new GraphMailAccount(http, "", token);           // no target address yet
        using var res = await g.CallAsync(
            () => new HttpRequestMessage(HttpMethod.Get, Me + "?$select=mail,userPrincipalName"), ct);
        var json = await JsonAsync(res, ct);
        // mail is preferred unless it is null or blank; otherwise userPrincipalName is used, and
        // "" when both are missing.
        return json["mail"]?.GetValue<string>() is { } mail && !string.IsNullOrWhiteSpace(mail)
            ? mail : json["userPrincipalName"]?.GetValue<string>() ?? "";
    }

    public async Task SendAsync(OutgoingEmail email, CancellationToken ct)
    {
        // A dictionary is used because keys such as "@odata.type" can't be anonymous-type property
        // names, and because attachments is added only when there are images.
        var msg = new Dictionary<string, object?>
        {
            ["subject"] = email.Subject,
            ["body"] = new { contentType = "HTML", content = email.HtmlBody },
            ["toRecipients"] = new object[]
                { new { emailAddress = new { address = email.To } } },
        };

        // A null Images list and an empty one both skip attachments.
        if (email.Images is { Count: > 0 } images)
        {
            // the images go straight into the message as inline attachments
            msg["attachments"] = images.Select(i => new Dictionary<string, object?>
            {
                ["@odata.type"] = "#microsoft.graph.fileAttachment",
                ["name"] = i.FileName,
                ["contentType"] = i.ContentType,
                ["contentBytes"] = Convert.ToBase64String(i.Data),
                ["isInline"] = true,
                ["contentId"] = i.ContentId,
            }).ToArray();
        }

        // saveToSentItems keeps a copy in the sender's Sent Items, and the payload is serialised
        // once to bytes that are handed to SendOnceAsync with a factory building the POST around
        // whatever content it passes in.
        var body = JsonSerializer.SerializeToUtf8Bytes(new { message = msg, saveToSentItems = true });
        await SendOnceAsync(content =>
            new HttpRequestMessage(HttpMethod.Post, Me + "/sendMail") { Content = content },
            body, "application/json", ct);
    }
}

// One Gmail or Google Workspace account, by its API.  Gmail sends raw mail:
// it wants the whole message — headers, text, HTML part — not a structured
// object, so this builds it in MIME.
public sealed class GmailAccount : MailApi, IMailAccount
{
    private readonly string address;
    public GmailAccount(HttpClient http, string address, AccessToken token)
        : base(http, token) => this.address = address;

    public MailProvider Provider => MailProvider.Google;
    public string Address => address;

    // Gmail's send is a resumable upload: a POST starts the session, saying in
    // the headers what type of content follows and how long it is; the answer's
    // Location is where the message itself goes.
    internal const string Upload = "https://gmail.googleapis.com/upload/gmail/v1/users/me/messages/send?uploadType=resumable";

    public async Task SendAsync(OutgoingEmail email, CancellationToken ct)
    {
        // The MIME bytes are built before the session starts because their length must be promised
        // in the start request's headers.
        var raw = Mime(email, address);

        string session;
        // The session start goes through CallAsync, so token refresh and error mapping apply to
        // it, and its "{}" body is empty JSON metadata.
        using (var start = await CallAsync(() => new HttpRequestMessage(HttpMethod.Post, Upload)
        {
            Content = new StringContent("{}", System.Text.Encoding.UTF8, "application/json"),
            Headers = { { "X-Upload-Content-Type", "message/rfc822" },
                        { "X-Upload-Content-Length", raw.Length.ToString() } },
        }, ct))
            session = start.Headers.Location?.ToString()
                      ?? throw new MailSendException("The email service didn't start the upload.");

        // the message itself goes to the session's address.
        await SendOnceAsync(content => new HttpRequestMessage(HttpMethod.Put, session) { Content = content },
                            raw, "message/rfc822", ct);
    }

    // A real MIME message: headers, then a multipart/alternative with text and
    // HTML parts, and the images as linked resources.
    internal static byte[] Mime(OutgoingEmail email, string from)
    {
        var msg = new MimeKit.MimeMessage();
        // MailboxAddress.Parse throws on a malformed address, so a bad From or To fails here
        // before any network call.
        msg.From.Add(MimeKit.MailboxAddress.Parse(from));
        msg.To.Add(MimeKit.MailboxAddress.Parse(email.To));
        msg.Subject = email.Subject;
        // With both bodies set, BodyBuilder makes a multipart/alternative, and any linked
        // resources put the HTML part inside a multipart/related.
        var b = new MimeKit.BodyBuilder { TextBody = email.TextBody, HtmlBody = email.HtmlBody };
        foreach (var img in email.Images ?? Array.Empty<Contracts.EmailImage>())
            b.LinkedResources.Add(img.FileName, img.Data, MimeKit.ContentType.Parse(img.ContentType)).ContentId = img.ContentId;
        msg.Body = b.ToMessageBody();
        using var raw = new MemoryStream();
        // The whole message, images included, is written into memory and returned as one array.
        msg.WriteTo(raw);
        return raw.ToArray();
    }
}

// The request body, with a flag for whether it was actually written out to
// the end.
internal sealed class ProgressContent : HttpContent
{
    /// <summary>
    /// The caller's array is kept by reference and written as is.
    /// </summary>
    private readonly byte[] data;
    public bool Finished { get; private set; }

    public ProgressContent(byte[] data, string type)
    {
        this.data = data;
        Headers.ContentType = new MediaTypeHeaderValue(type);
    }

    protected override async Task SerializeToStreamAsync(Stream stream, TransportContext? context)
    {
        await stream.WriteAsync(data);
        // If WriteAsync throws or is cancelled part-way, Finished stays false.
        Finished = true;    // only once the whole body has gone out
    }

    protected override bool TryComputeLength(out long length)
    {
        // must match the number promised in the X-Upload-Content-Length header
        length = data.Length;
        // Returning true gives the request a known Content-Length instead of chunked transfer.
        return true;
    }
}
