/*
 * Four file-list statuses; Bound is the zero default value.
 */
namespace ZensaVik.Core;

public enum FileListStatus
{
    Bound,
    ThisPcOnly,
    NotOnThisPc,
    Mismatch,
}
