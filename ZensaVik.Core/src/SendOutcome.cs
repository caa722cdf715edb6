/*
 * Four send results, including PartlyUploaded; Sent is the default.
 */
namespace ZensaVik.Core;

public enum SendOutcome
{
    Sent,
    Failed,
    Cancelled,
    PartlyUploaded,
}
