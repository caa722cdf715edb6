/*
 * Packs files and a data record into a version-2 package and reads the data record back out. Build
 * base64url-encodes each file's bytes and serializes the data record to a JSON element. Data
 * checks the version and shape before deserializing with the same options. Answers re-serializes
 * the consent element and hands it to the consent parser. RecordsDeclineText turns decline reason
 * codes into short phrases.
 */
using System.Buffers.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using ZensaVik.Crypto;

namespace ZensaVik.Core;

/// <summary>
/// What the receiving practice checked and approved an outward clinical
/// upload as, carried in the version-2 package's <c>data</c> block.
///
/// <b>The wire shape is the contract.</b> Field names go on the wire in
/// camelCase, fixed by the property attributes below.
/// </summary>
public sealed record RecordsPackageRequest(
    [property: JsonPropertyName("practice")] string Practice,
    [property: JsonPropertyName("practitioner")] string Practitioner,
    [property: JsonPropertyName("providerNumber")] string ProviderNumber,
    [property: JsonPropertyName("phone")] string Phone,
    [property: JsonPropertyName("checkWords")] string CheckWords,
    [property: JsonPropertyName("reviewedBy")] string? ReviewedBy,
    [property: JsonPropertyName("reviewedAt")] DateTime? ReviewedAt,
    [property: JsonPropertyName("scope")] string Scope,
    [property: JsonPropertyName("urgent")] bool Urgent,
    [property: JsonPropertyName("paperConsent")] bool PaperConsent = false,
    [property: JsonPropertyName("software")] string? Software = null,
    [property: JsonPropertyName("patient")] RecordsPackagePatient? Patient = null);

/// <summary>
/// Patient demographics carried with the request. Optional.
/// </summary>
public sealed record RecordsPackagePatient(
    [property: JsonPropertyName("firstName")] string? FirstName,
    [property: JsonPropertyName("surname")] string? Surname,
    [property: JsonPropertyName("dateOfBirth")] string? DateOfBirth);

/// <summary>The records package's data block: the consent answers, the
/// receipt and the request.</summary>
public sealed record RecordsPackageData(
    [property: JsonPropertyName("consent")] JsonElement? Consent,
    [property: JsonPropertyName("receipt")] string Receipt,
    [property: JsonPropertyName("request")] RecordsPackageRequest Request);

/// <summary>
/// Builds and reads version-2 records packages: the body files plus the
/// receiving practice's data block, in one payload.
/// </summary>
public static class RecordsPackage
{
    /// <summary>2: the receiving practice's data block rides inside.</summary>
    public const int Version = 2;

    /// <summary>
    /// Build and Data share these web-default options, so writing and reading use the same naming
    /// and case-insensitive matching. The explicit property names on the records take precedence
    /// over the camelCase policy.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Files keep their input order, and ToList builds the list before returning. The package
    /// version is always 2, whatever the caller's data holds.
    /// </summary>
    public static PackageContent Build(
        IReadOnlyList<(string Name, string MediaType, byte[] Bytes)> files,
        RecordsPackageData data) =>
        new(Version,
            files.Select(f => new PackageFile(
                f.Name,
                f.MediaType,
                Base64Url.EncodeToString(f.Bytes))).ToList(),
            JsonSerializer.SerializeToElement(data, Json));

    /// <summary>The embedded data, or null for a version-1 package or a
    /// record the tool doesn't recognise.</summary>
    public static RecordsPackageData? Data(PackageContent content)
    {
        // A version-1 package, a missing data block, or a data block that is not a JSON object
        // yields null. Versions above 2 still get through.
        if (content.Version < Version || content.Data is not { ValueKind: JsonValueKind.Object } element)
            return null;
        try
        {
            // A field of the wrong JSON type, such as "urgent":"yes", throws here and is caught
            // below.
            var data = JsonSerializer.Deserialize<RecordsPackageData>(element, Json);
            // A missing request or an empty practice counts as an unrecognised record. For
            // example, {"request":{"practice":""}} returns null.
            return string.IsNullOrEmpty(data?.Request?.Practice) ? null : data;
        }
        catch (JsonException)
        {
            // A malformed block returns the same null as a version-1 package, so callers have only
            // one "no data" case to handle.
            return null;
        }
    }

    /// <summary>The consent answers inside the data, or null when there are none.</summary>
    public static RecordsConsentAnswers? Answers(RecordsPackageData data)
    {
        // Consent that is absent, JSON null, or anything but an object returns null without
        // calling the parser.
        if (data.Consent is not { ValueKind: JsonValueKind.Object } element) return null;
        // The element is turned back into UTF-8 bytes for the parser, and only its Answers are
        // returned, which can themselves be null.
        return RecordsConsentAnswers.Parse(JsonSerializer.SerializeToUtf8Bytes(element)).file;
    }
}

/// <summary>Human-readable reasons for a declined package consent: not_our_patient,
/// details_differ, patient_declined, already_sent, anything else.</summary>
public static class RecordsDeclineText
{
    /// <summary>
    /// Matching is exact and case-sensitive. A null, unknown or differently cased code, such as
    /// "Already_Sent", falls through to "call them".
    /// </summary>
    public static string For(string? reason) => reason switch
    {
        "not_our_patient" => "not their patient",
        "details_differ" => "the details don't match theirs",
        "patient_declined" => "the patient didn't approve",
        "already_sent" => "already sent",
        _ => "call them",
    };
}

/// <summary>
/// The consent record's address.
/// </summary>
public sealed record ConsentAddress(string Street = "", string Suburb = "", string State = "", string Postcode = "");
