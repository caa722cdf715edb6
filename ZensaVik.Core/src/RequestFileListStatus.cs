/*
 * Five request file-list statuses; Bound is the zero default.
 */
namespace ZensaVik.Core;

public enum RequestFileListStatus
{
    Bound,
    Partial,
    CollectingPcOnly,
    NotOnThisPc,
    Mismatch,
}
