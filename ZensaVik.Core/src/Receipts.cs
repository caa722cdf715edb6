/*
 * Turns a compact three-part signed receipt string into typed delivery or request receipts and
 * checks their signatures against a key set. TypeOf, Parse and ParseRequest all go through Split,
 * which decodes the header, payload and signature and keeps the exact signed bytes. The payload is
 * then read and sorted by its type field. The Verify overloads pass only the algorithm, key id,
 * signed bytes and signature on to the key check.
 */
namespace ZensaVik.Core;

using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ZensaVik.Contracts;

/// <summary>A parsed delivery receipt: the exact bytes that were signed, the text it was signed as, and what it says.</summary>
public sealed record SignedReceipt(
    string Jws, string Alg, string Typ, string Kid,
    byte[] SignedBytes, byte[] PayloadBytes,
    ReceiptPayload Payload, byte[] Signature)
{
    /// <summary>The receipt's payload digest: what links the delivery to the ciphertext.</summary>
    public string PayloadSha256 => Convert.ToHexStringLower(SHA256.HashData(PayloadBytes));
    /// <summary>The third part of the compact string — the base64url signature.</summary>
    public string SignatureText { get { var i = Jws.LastIndexOf('.'); return i >= 0 ? Jws[(i + 1)..] : ""; } }
}

/// <summary>A parsed request receipt: the exact bytes that were signed, the text it was signed as, and what it says.</summary>
public sealed record SignedRequestReceipt(
    string Jws, string Alg, string Typ, string Kid,
    byte[] SignedBytes, byte[] PayloadBytes,
    RequestReceiptPayload Payload, byte[] Signature)
{
    /// <summary>The receipt's payload digest.</summary>
    public string PayloadSha256 => Convert.ToHexStringLower(SHA256.HashData(PayloadBytes));
    /// <summary>The third part of the compact string — the base64url signature.</summary>
    public string SignatureText => Jws[(Jws.LastIndexOf('.') + 1)..];
}

public static partial class ReceiptVerifier
{
    /// <summary>
    /// Returns "link" for both the "link" and "zensavik-delivery-receipt" payload types, "request"
    /// for request receipts, and null for any other type or for a string that Split rejects.
    /// </summary>
    public static string? TypeOf(string? jws)
    {
        var p = Split(jws);
        return p is null ? null : Contracts.Receipts.TypeOf(p.PayloadBytes) switch
        {
            Contracts.Receipts.Type or Contracts.Receipts.LegacyLinkType => Contracts.Receipts.Type,
            Contracts.Receipts.RequestType => Contracts.Receipts.RequestType,
            _ => null,
        };
    }

    /// <summary>
    /// Accepts the same two payload types that TypeOf maps to "link", and also requires a non-null
    /// Link, so a payload of the right type without one still gives null.
    /// </summary>
    public static SignedReceipt? Parse(string? jws)
    {
        var p = Split(jws);
        if (p is null) return null;
        var payload = Contracts.Receipts.Read(p.PayloadBytes);
        return payload is { Type: Contracts.Receipts.Type or Contracts.Receipts.LegacyLinkType, Link: not null }
            ? new SignedReceipt(p.Jws, p.Alg, p.Typ, p.Kid, p.SignedBytes, p.PayloadBytes, payload, p.Signature)
            : null;
    }

    /// <summary>
    /// Mirrors Parse but needs type "request" with a non-null Request.
    /// </summary>
    public static SignedRequestReceipt? ParseRequest(string? jws)
    {
        var p = Split(jws);
        if (p is null) return null;
        var payload = Contracts.Receipts.ReadRequest(p.PayloadBytes);
        return payload is { Type: Contracts.Receipts.RequestType, Request: not null }
            ? new SignedRequestReceipt(p.Jws, p.Alg, p.Typ, p.Kid, p.SignedBytes, p.PayloadBytes, payload, p.Signature)
            : null;
    }

    /// <summary>Read a key-set document; null if it won't parse.</summary>
    public static ReceiptKeySet? ReadKeys(string json)
    {
        // Only JSON errors are caught.
        try { return JsonSerializer.Deserialize<ReceiptKeySet>(json, Contracts.Receipts.JsonOptions); }
        catch (JsonException) { return null; }
    }

    /// <summary>Does one of the carried keys verify this receipt?</summary>
    public static bool Verify(SignedReceipt r, ReceiptKeySet keys) =>
        Verify(r.Alg, r.Kid, r.SignedBytes, r.Signature, keys);

    /// <summary>Same check for a request receipt.</summary>
    public static bool Verify(SignedRequestReceipt r, ReceiptKeySet keys) =>
        Verify(r.Alg, r.Kid, r.SignedBytes, r.Signature, keys);

    /// <summary>
    /// Yields null both when the property is missing and when it is not a string, so a header with
    /// "alg": 5 counts as having no alg.
    /// </summary>
    private static string? S(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    private sealed record Parts(string Jws, string Alg, string? Typ, string Kid,
                                byte[] SignedBytes, byte[] PayloadBytes, byte[] Signature);

    private static Parts? Split(string? jws)
    {
        // Null input becomes an empty string. Surrounding whitespace is trimmed before splitting,
        // so "a.b.c.d" or "a.b" gives null here.
        var parts = (jws ?? "").Trim().Split('.');
        if (parts.Length != 3) return null;
        try
        {
            // Bad base64url and bad header JSON throw, and the catch below turns both into null.
            using var header = JsonDocument.Parse(Base64Url.DecodeFromChars(parts[0]));
            var alg = S(header.RootElement, "alg");
            // alg and kid must both be strings. typ may be missing.
            if (alg is null || S(header.RootElement, "kid") is not { } kid) return null;
            // SignedBytes is the ASCII text "header.payload" exactly as received, not re-encoded,
            // because that is the input the signature was computed over.
            return new Parts(jws!.Trim(), alg, S(header.RootElement, "typ"), kid,
                Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]),
                Base64Url.DecodeFromChars(parts[1]),
                Base64Url.DecodeFromChars(parts[2]));
        }
        catch (Exception ex) when (ex is FormatException or JsonException) { return null; }
    }
}
