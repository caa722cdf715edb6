/*
 * Receipts holds the shared receipt vocabulary and the one byte form that signatures are checked
 * against. Canonical serialises a link or request payload with JsonOptions, so the signed bytes
 * and a mirror's re-serialisation come out the same. Read, ReadRequest and TypeOf turn incoming
 * bytes back into values and return null on malformed JSON instead of throwing. TypeOf reads only
 * the type discriminator, so a caller can compare it with Type, LegacyLinkType or RequestType
 * before choosing Read or ReadRequest. Time and ParseTime fix the second-precision UTC wire
 * format, and AccountRef derives the truncated hashed account reference. The event and closure
 * constants are plain strings, and some share a value, such as Collected and CollectedFile.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZensaVik.Contracts;

/// <summary>
/// The handoff receipt: a signed, tamper-evident record of what was released
/// through a one-time link, when, and to whom it was delivered. The payload is
/// the timeline's source of truth — the practice's mirror stores a copy of it,
/// verifies the signature against it, and presents it as a timeline.
/// </summary>
public static class Receipts
{
    /// <summary>The payload's <c>type</c> value.</summary>
    public const string Type = "link";

    /// <summary>The <c>type</c> value when the signed payload is for a request handoff.</summary>
    public const string RequestType = "request";

    /// <summary>
    /// The payload's <c>type</c> in the original wire contract.
    /// <see cref="Type"/> is the current value.
    /// </summary>
    public const string LegacyLinkType = "zensavik-delivery-receipt";

    /// <summary>
    /// The payload version.
    /// </summary>
    public const int Version = 1;

    /// <summary>The <c>typ</c> header of the JWS in which a receipt payload travels.</summary>
    public const string JwsType = "zensavik-receipt+jws";

    /// <summary>Where the ZensaVik signing keys are published.</summary>
    public const string KeysPath = "/.well-known/zensavik-receipt-keys";

    /// <summary>
    /// <see cref="KeysPath"/>'s absolute form — the default location of the signing keys.
    /// </summary>
    public const string KeysUrl = "https://api.receipts.example/.well-known/zensavik-receipt-keys";

    // --- The lifecycle. ---

    /// <summary>The link or request was created.</summary>
    public const string Created = "created";
    /// <summary>The ready page was readied for the recipient — files and the per-recipient statement.</summary>
    public const string Ready = "ready";
    /// <summary>The files left for the recipient — the customer's confirmation.</summary>
    public const string Release = "release";
    /// <summary>A download completed (a signed claim, not proof of receipt).</summary>
    public const string Download = "download";
    /// <summary>The recipient resumed a download after an interruption.</summary>
    public const string DownloadResumed = "download-resumed";
    /// <summary>The client judged the downloaded bytes unreadable — a claim, verifiable against the <c>files[]</c> hashes.</summary>
    public const string Integrity = "integrity";
    /// <summary>A copy of the receipt was emailed — proof of the send, not of the reader.</summary>
    public const string ReceiptEmail = "receipt-email";
    /// <summary>A terminal event.</summary>
    public const string Ended = "ended";
    /// <summary>The practice removed the sealed files.</summary>
    public const string Deleted = "deleted";
    /// <summary>The ready page was emailed to the recipient — proof of the send, not of the reader.</summary>
    public const string LinkEmailed = "link-emailed";
    /// <summary>The ready page was texted to the recipient — same kind of claim as <see cref="LinkEmailed"/>.</summary>
    public const string LinkSms = "link-sms";
    /// <summary>A photo ID was recorded — in a file timeline or a request timeline.</summary>
    public const string PhotoId = "photo-id";

    // --- The photo ID decision record. ---

    /// <summary>The photo ID decision record: the document was accepted.</summary>
    public const string PhotoIdApproved = "approved";
    /// <summary>The photo ID decision record: the document was not accepted.</summary>
    public const string PhotoIdRejected = "rejected";
    /// <summary>The applicant's file(s) were transferred to the branch (<c>files[]</c>).</summary>
    public const string Upload = "upload";
    /// <summary>The request was collected.</summary>
    public const string Collected = "collected";

    // --- The recipient's collection results. ---

    /// <summary>The recipient collected the transfer after the checks passed.</summary>
    public const string Match = "match";
    /// <summary>The recipient collected though the reference didn't match the request — an audit row, not an identity control.</summary>
    public const string Mismatch = "mismatch";
    /// <summary>The recipient collected though the request has no reference to match — an audit row, not an identity control.</summary>
    public const string NoReference = "no-reference";

    // --- Closure reasons (note data; an ended event's note carries one when known). ---
    /// <summary>The link reached its time limit.</summary>
    public const string ByExpiry = "expired";
    /// <summary>The practice ended the link by hand.</summary>
    public const string ByPractice = "revoked";
    /// <summary>The recipient deleted the link's record.</summary>
    public const string ByRecipient = "recipient-deleted";
    /// <summary>Verification attempts ran out.</summary>
    public const string ByWrongCodes = "locked";
    /// <summary>An upload attempt failed its checks.</summary>
    public const string ByUploadChecks = "upload-checks";
    /// <summary>The single view-once share was viewed — the ordinary close.</summary>
    public const string UsedUp = "used-up";
    /// <summary>One recipient account ended other exchanges as a whole.</summary>
    public const string AccountClosed = "account-closed";
    /// <summary>The practice ended its exchanges (as distinct from <see cref="ByPractice"/>, which ends one share).</summary>
    public const string ClosedByPractice = "closed";
    /// <summary>The practice's signing key was revoked.</summary>
    public const string KeyRevoked = "key-revoked";
    /// <summary>Request closes only: the transfer was collected. The share-exchange equivalent is <see cref="UsedUp"/>.</summary>
    public const string CollectedFile = "collected";

    /// <summary>The request closed with nothing collected.</summary>
    public const string NotCollected = "not-collected";

    /// <summary>
    /// The request was abandoned.
    /// </summary>
    public const string Abandoned = "abandoned";
    /// <summary>An acknowledgment control was declined — nothing was released.</summary>
    public const string ClosedByDecline = "declined";
    /// <summary>A required answer was given.</summary>
    public const string ClosedByAnswer = "answered";
    /// <summary>The practice's answer upload stood in for the customer's.</summary>
    public const string ClosedByOverride = "overridden";

    // --- Who closed a request other than the applicant. ---
    /// <summary>A request sweeper closed a request it gave up on.</summary>
    public const string Sweeper = "sweeper";
    /// <summary>The at-once path closed the request.</summary>
    public const string AtOnce = "at-once";

    /// <summary>
    /// The canonical serialisation — property order exactly as
    /// <see cref="ReceiptPayload"/> declares it. The signature is over these bytes.
    /// </summary>
    public static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        WriteIndented = false,
    };

    /// <summary>The file events in their canonical order.</summary>
    public static readonly string[] EventOrder =
    [
        Created, Ready, PhotoId, Release, Download, DownloadResumed, Integrity, ReceiptEmail, Ended, Deleted,
    ];

    /// <summary>
    /// The request events in their canonical order.
    /// </summary>
    public static readonly string[] RequestEventOrder =
    [
        Created, PhotoId, Release, Upload, Collected, Ended, Deleted,
    ];

    /// <summary>The canonical UTF-8 bytes of <paramref name="payload"/> — what's signed and what a mirror verifies against.</summary>
    public static byte[] Canonical(ReceiptPayload payload) =>
        JsonSerializer.SerializeToUtf8Bytes(payload, JsonOptions);

    /// <summary>Canonical UTF-8 bytes of a request-receipt payload.</summary>
    public static byte[] Canonical(RequestReceiptPayload payload) =>
        JsonSerializer.SerializeToUtf8Bytes(payload, JsonOptions);

    /// <summary>Parse a receipt payload's JSON; <c>null</c> if it isn't one.</summary>
    public static ReceiptPayload? Read(ReadOnlySpan<byte> json)
    {
        // Only JsonException is caught. Malformed JSON, or JSON that cannot bind to
        // ReceiptPayload, returns null instead of throwing, while any other exception type still
        // reaches the caller.
        try
        {
            // The Web defaults in JsonOptions match property names case-insensitively, so a "Type"
            // or "TYPE" key binds the same as "type". The literal JSON null also deserialises to
            // null. The call checks neither Type nor V, so any payload whose members bind will
            // parse, whatever its type string. A caller that needs a link receipt compares Type
            // with Type or LegacyLinkType, and V with Version.
            return JsonSerializer.Deserialize<ReceiptPayload>(json, JsonOptions);
        }
        catch (JsonException)
        {
            // A null here means the bytes were not JSON of this shape. The same null comes back
            // for the JSON literal null, so a caller cannot tell the two cases apart.
            return null;
        }
    }

    /// <summary>Parse a request-receipt payload's JSON; <c>null</c> if it isn't one.</summary>
    public static RequestReceiptPayload? ReadRequest(ReadOnlySpan<byte> json)
    {
        // This uses the same pattern as Read, for RequestReceiptPayload: only JsonException is
        // turned into null.
        try
        {
            // As in Read, nothing here confirms the bytes are a request payload rather than
            // another shape that happens to bind, so TypeOf is the way to tell which shape arrived
            // before acting on the result.
            return JsonSerializer.Deserialize<RequestReceiptPayload>(json, JsonOptions);
        }
        catch (JsonException)
        {
            // As in Read, null covers both malformed JSON and JSON that does not fit this shape.
            return null;
        }
    }

    /// <summary>
    /// The payload's <c>type</c> discriminator, read without committing to
    /// either shape. <c>null</c> when there's no string <c>type</c>.
    /// </summary>
    public static string? TypeOf(ReadOnlySpan<byte> json)
    {
        // Malformed JSON makes JsonDocument.Parse throw JsonException. That is mapped to null, the
        // same result as a missing or non-string type.
        try
        {
            // JsonDocument.Parse has no ReadOnlySpan overload, so the bytes are copied into an
            // array first. The using statement releases the document's pooled buffers when the
            // method returns, which is fine because GetString has already produced a separate
            // string.
            using var doc = JsonDocument.Parse(json.ToArray());
            // The lookup is exact and case-sensitive, unlike the binding in Read. For example,
            // {"type":"request"} yields "request", while {"Type":"request"}, {"type":1}, a
            // top-level array or an object without type all yield null.
            return doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("type", out var t)
                && t.ValueKind == JsonValueKind.String
                    ? t.GetString()
                    : null;
        }
        catch (JsonException)
        {
            // Unparseable input gives the same null as a non-object root or a non-string type, so
            // null alone does not say which of these happened.
            return null;
        }
    }

    /// <summary>A DateTime as the receipts wire time: <c>yyyy-MM-dd'T'HH:mm:ss'Z'</c>, always UTC.</summary>
    public static string Time(DateTime t) =>
        (t.Kind == DateTimeKind.Local ? t.ToUniversalTime() : t)
            .ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);

    /// <summary>Parse the receipts wire time (a UTC <see cref="DateTime"/>), or <c>null</c>.</summary>
    public static DateTime? ParseTime(string s) =>
        DateTime.TryParseExact(s, "yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var t) ? t : null;

    /// <summary>
    /// The account reference the key log speaks:
    /// the first thirty-two hex digits of SHA-256 over <c>"ZensaVik-account-v1\n" + subject</c>.
    /// </summary>
    public static string AccountRef(string subject) =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes("ZensaVik-account-v1\n" + subject))).Substring(0, 32);
}
