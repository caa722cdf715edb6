/*
 * Names the request kinds as the fixed strings that are stored and sent, and tells whether a kind
 * is one of the two records kinds.
 */
namespace ZensaVik.Contracts;

/// <summary>
/// The kinds of request the service carries, as the text values stored and
/// sent for each flow.
/// </summary>
public static class RequestKinds
{
    /// <summary>Migrate documents.</summary>
    public const string Documents = "documents";

    /// <summary>Transfer from another practice: records sent with the patient's consent.</summary>
    public const string RecordsConsent = "records_consent";

    /// <summary>A request for records from another practice.</summary>
    public const string RecordsRequest = "records_request";

    /// <summary>A confirmation of a records request.</summary>
    public const string RecordsConfirm = "records_confirm";

    /// <summary>
    /// The match is exact and case-sensitive: only records_consent and records_request count, so
    /// records_confirm and documents give false.
    /// </summary>
    public static bool IsRecords(string kind) =>
        kind == RecordsConsent || kind == RecordsRequest;
}
