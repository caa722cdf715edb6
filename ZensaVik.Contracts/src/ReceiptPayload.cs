using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ZensaVik.Contracts;

/// <summary>
/// What the customer is handed as `receipt.json`.
/// </summary>
public sealed record RequestReceiptPayload(
    string Type, // "receipt_request.v1"
    int V, // format version
    string IssuedAt, // ISO-8601 UTC
    ReceiptRequest Request,
    IReadOnlyList<ReceiptRequestFile> Files,
    IReadOnlyList<ReceiptEvent> Events);

/// <summary>
/// One entry in a request's event log, included in `receipt.json`.
///
/// Types: "call", "released_to_customer", "revoked", "file_received",
/// "code_given", "file_downloaded", "ke_entry_{started,completed,
/// abandoned}", "tax_credit_{started,submitted,accepted,rejected}",
/// "receipt_requested".
/// </summary>
public sealed record ReceiptEvent(
    string At, // hour-rounded ISO-8601 UTC
    string Type,
    int? File = null, // file index (file_received/file_downloaded)
    int? Release = null, // release number (released_*)
    string Method = null, // "in_person" / "phone" (call)
    string Country = null, // 2-letter (call)
    string IpPrefix = null, // /64 for IPv6, first two octets /16 for v4 (call)
    string Browser = null, // "Chrome 138 on Windows" (call)
    string Account = null, // email (call)
    IReadOnlyList<int> Saved = null, // tax_credit_accepted

    string Result = null, // tax_credit_accepted/rejected, KE r718a/r718b
    string Sha256 = null, // per-line running digest
    bool? DeviceSigned = null, // tax_credit_*
    string Reason = null, // revoked
    string By = null, // revoked (operator email)
    string Device = null, // per-device pseudonym
    string Staff = null, // operator key
    long? Bytes = null, // file_received/downloaded
    bool? StaffSigned = null,
    string CodeGivenAt = null, // released_to_customer
    bool? CalledBack = null, // released_to_customer
    bool? RecordsChecked = null, // released_to_customer
    bool? EmailMatched = null, // released_to_customer
    string Document = null, // ke_* / tax_credit_* — "NY-DTF-STB18-R718A", etc.
    string Issuer = null, // ke_* / tax_credit_*
    string Verified = null, // ke_completed / tax_credit_accepted — stage flags, e.g. "ssn,dob"
    string Matched = null, // ke_* / tax_credit_* — stage flags, e.g. "identity,detail_1"
    string StripeRef = null); // payment handoff reference
