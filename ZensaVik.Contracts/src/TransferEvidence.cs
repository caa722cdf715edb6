using System.Collections.Generic;

namespace ZensaVik.Contracts;

/// <summary>
/// The customer's part of a receipt: the signed JWS and where the signing keys are
/// fetchable.
/// </summary>
public sealed record TransferEvidence(string Jws, string KeysUrl);

/// <summary>
/// The request party's part of a request receipt: the signed
/// JWS and where the signing keys are fetchable.
/// </summary>
public sealed record RequestEvidence(string Jws, string KeysUrl);

/// <summary>
/// What gets signed: one delivery as ZensaVik observed it — the link, the files
/// and the events of its timeline.
/// </summary>
public sealed record ReceiptPayload(
    string Type,
    int V,
    string IssuedAt,
    ReceiptLink Link,
    IReadOnlyList<ReceiptFile> Files,
    IReadOnlyList<ReceiptEvent> Events);
