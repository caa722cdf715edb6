/*
 * Carries a company's plan, billing period, use of each allowance and largest file size in bytes;
 * identity checks may be absent.
 */
using System.Text.Json.Serialization;

namespace ZensaVik.Contracts;

public sealed record UsageResponse(
    string Plan,
    DateTime PeriodStart,
    DateTime PeriodEnd,
    UsageItem Sms,
    UsageItem Storage,
    UsageItem Pcs,
    long MaxFileBytes,
    UsageItem? IdChecks = null
);
