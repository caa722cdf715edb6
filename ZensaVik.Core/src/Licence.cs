/*
 * Turns a licence string into a Licence only after checking its header, its signature against a
 * carried public key, its binding to this computer's key, and its dates. Read is the entry point.
 * It wraps Parse and turns any exception from malformed input into the one problem "not a
 * licence", so bad data yields a reason rather than an exception. Parse uses KeyFor to find the
 * signing key, Thumbprint to match the device, and Str, Flag and Time to pull payload fields.
 * VerifyKeyLogHead uses the same key table for a different signed message.
 */
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ZensaVik.Core;

// Reads the licence this machine holds, and decides whether it's genuine.
//
// A licence is one string, "header.payload.signature", each part base64url. The
// header says which kind it is and which key signed it. The payload
// is the licence: which features are on, which device it's for, when it was
// issued, and when it runs out. The signature is ECDSA P-256 over the first two
// parts, exactly as they appear in the string.
public sealed record Licence(
    string Raw,
    Guid DeviceId,
    Guid OrganisationId,
    string OrganisationName,
    string Edition,
    string Plan,
    string State,
    DateTimeOffset? GraceUntil,
    bool Core,
    bool Sms,
    bool SecureLinks,
    bool Requests,
    long MaxFileBytes,
    int EntitlementsVersion,
    DateTimeOffset IssuedAt,
    DateTimeOffset RefreshAfter,
    DateTimeOffset Expires,
    bool CheckFiles = false,
    bool Provenance = false)
{
    // A licence ages by its own dates, against this machine's clock. A few
    // minutes' slop either way so a clock that has drifted doesn't make a fresh
    // licence look broken.
    static readonly TimeSpan Skew = TimeSpan.FromMinutes(5);

    // Tests set their own keys here, in place of the shipped ones.
    internal static Dictionary<string, byte[]>? TestKeys;
    /// <summary>
    /// Lists every key id this build can name, with test keys replacing the shipped ones when set.
    /// A shipped id with an empty value is still listed here, even though KeyFor refuses it.
    /// </summary>
    public static IReadOnlyCollection<string> CarriedKids => (IReadOnlyCollection<string>?)TestKeys?.Keys ?? LicenceKeys.All.Keys;

    // Out of date, or too far from this machine's clock.
    public bool Expired(DateTimeOffset now) => now > Expires + Skew;

    /// Reads a licence and says whether to trust it. The device key it carries must
    /// be the computer this is, and a licence with an expiry must not have run out.
    public static Licence? Read(string jws, byte[] devicePublicKey,
        DateTimeOffset newestIssuedAt, DateTimeOffset now,
        out string problem)
    {
        problem = "";
        // Bad base64, a malformed GUID, a missing required member, a wrong JSON kind and
        // unreadable key bytes all throw one of the caught types. Any other exception still
        // propagates.
        try { return Parse(jws, devicePublicKey, newestIssuedAt, now, out problem); }
        catch (Exception e) when (e is FormatException or JsonException
                               or KeyNotFoundException or InvalidOperationException
                               or CryptographicException)
        {
            problem = "not a licence";
            return null;
        }
    }

    static Licence? Parse(string jws, byte[] devicePublicKey, DateTimeOffset newestIssuedAt, DateTimeOffset now, out string problem)
    {
        var jwsParts = jws.Split('.');
        // Anything other than exactly two dots is refused before any decoding.
        if (jwsParts.Length != 3) { problem = "not a licence"; return null; }

        using var header = JsonDocument.Parse(Base64Url.DecodeFromChars(jwsParts[0]));
        var h = header.RootElement;
        // Only this exact algorithm and type pass, so a token with any other typ is refused even
        // if a known key signed it.
        if (Str(h, "alg") != "ES256" || Str(h, "typ") != "zensavik-licence+jwt")
        { problem = "not a licence"; return null; }

        // An unknown id, or one whose value is empty, gives null. That produces a message asking
        // for an update rather than one calling the signature wrong.
        using var key = KeyFor(Str(h, "kid"));
        if (key is null)
        { problem = "signed with a key this version of ZensaVik doesn't know; update ZensaVik"; return null; }

        // The signed bytes are the first two parts exactly as received, not re-encoded JSON, so
        // any change to either part breaks the signature.
        var signed = Encoding.ASCII.GetBytes(jwsParts[0] + "." + jwsParts[1]);
        // IEEE P1363 format means the signature is the raw 64-byte r and s pair used by JWS ES256,
        // not DER.
        if (!key.VerifyData(signed, Base64Url.DecodeFromChars(jwsParts[2]),
                HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
        { problem = "the signature doesn't match"; return null; }

        // The payload is only read once the signature holds, so none of its values is relied on
        // before then.
        using var payload = JsonDocument.Parse(Base64Url.DecodeFromChars(jwsParts[1]));
        var p = payload.RootElement;

        // The key this licence was issued for has to be the key this computer has.
        if (Str(p, "cnf.jkt") != Thumbprint(devicePublicKey))
        { problem = "it was issued to another computer"; return null; }

        var features = p.GetProperty("features");
        // Optional fields fall back: GraceUntil is null unless it is a number, MaxFileBytes and
        // EntitlementsVersion are 0 when missing, and each flag is false unless it is literally
        // true. The fields sub, org, iat, refreshAfter and exp are required, and an empty or
        // malformed sub or org fails Guid.Parse.
        var licence = new Licence(
            Raw: jws,
            DeviceId: Guid.Parse(Str(p, "sub")),
            OrganisationId: Guid.Parse(Str(p, "org")),
            OrganisationName: Str(p, "orgName"),
            Edition: Str(p, "edition"),
            Plan: Str(p, "plan"),
            State: Str(p, "state"),
            GraceUntil: p.TryGetProperty("graceUntil", out var grace) && grace.ValueKind == JsonValueKind.Number
                ? DateTimeOffset.FromUnixTimeSeconds(grace.GetInt64())
                : null,
            Core: Flag(features, "core"),
            Sms: Flag(features, "sms"),
            SecureLinks: Flag(features, "secureLinks"),
            Requests: Flag(features, "requests"),
            MaxFileBytes: p.TryGetProperty("limits", out var limits) && limits.TryGetProperty("maxFileBytes", out var cap)
                ? cap.GetInt64() : 0,
            EntitlementsVersion: p.TryGetProperty("ev", out var ev) ? ev.GetInt32() : 0,
            IssuedAt: Time(p, "iat"),
            RefreshAfter: Time(p, "refreshAfter"),
            Expires: Time(p, "exp"),
            // Off unless the licence explicitly carries them: a licence that
            // doesn't mention them never switches them on.
            CheckFiles: Flag(features, "checkFiles"),
            Provenance: Flag(features, "provenance"));

        // Two clock checks share one message. With exp at 12:00, a now of 12:04 passes and 12:06
        // fails. If newestIssuedAt is 12:00, a now of 11:50 fails because 11:55 is still before
        // it.
        if (licence.Expired(now) || now + Skew < newestIssuedAt)
        { problem = "it has expired"; return null; }

        problem = "";
        return licence;
    }

    /// Checks a signature over a key log head with the licence key of that id.
    public static bool VerifyKeyLogHead(string kid, string message, byte[] signature)
    {
        // A P-256 signature in P1363 form is always 64 bytes, so any other length is refused
        // without loading a key.
        if (signature.Length != 64) return false;
        try
        {
            using var key = KeyFor(kid);
            return key != null && key.VerifyData(Encoding.UTF8.GetBytes(message), signature,
                HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        }
        catch (CryptographicException)
        {
            // Key bytes that won't import come back as false rather than as an exception.
            return false;
        }
    }

    static ECDsa? KeyFor(string kid)
    {
        // When TestKeys is set, it replaces the shipped table entirely. A shipped entry with an
        // empty value counts as absent.
        byte[]? der =
            TestKeys != null ? TestKeys.GetValueOrDefault(kid)
            : LicenceKeys.All.TryGetValue(kid, out var b64) && b64.Length > 0
                ? Convert.FromBase64String(b64) : null;
        if (der is null) return null;
        // The caller owns the returned key and disposes it.
        var ec = ECDsa.Create();
        ec.ImportSubjectPublicKeyInfo(der, out _);
        return ec;
    }

    /// The thumbprint of a device's public key: the base64url SHA-256 of its
    /// canonical JWK form.
    public static string Thumbprint(byte[] spki)
    {
        using var ec = ECDsa.Create();
        ec.ImportSubjectPublicKeyInfo(spki, out _);
        var p = ec.ExportParameters(false);
        // This is the RFC 7638 JWK thumbprint: members in alphabetical order with no whitespace,
        // so the same key always gives the same string.
        var canonical = $"{{\"crv\":\"P-256\",\"kty\":\"EC\",\"x\":\"{Base64Url.EncodeToString(p.Q.X!)}\",\"y\":\"{Base64Url.EncodeToString(p.Q.Y!)}\"}}";
        return Base64Url.EncodeToString(SHA256.HashData(Encoding.UTF8.GetBytes(canonical)));
    }

    static string Str(JsonElement element, string path)
    {
        foreach (var name in path.Split('.'))
            element = element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var child) ? child : default;
        // Anything that isn't a string at the end reads as empty, so a missing cnf.jkt never
        // equals a thumbprint.
        return element.ValueKind == JsonValueKind.String ? element.GetString() ?? "" : "";
    }

    static bool Flag(JsonElement element, string name) =>
        element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.True;

    static DateTimeOffset Time(JsonElement element, string name) =>
        DateTimeOffset.FromUnixTimeSeconds(element.GetProperty(name).GetInt64());
}
