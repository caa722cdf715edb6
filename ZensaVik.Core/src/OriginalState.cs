/*
 * Five original-file states; Offered is the zero default.
 */
namespace ZensaVik.Core;

public enum OriginalState
{
    Offered,
    Missing,
    Changed,
    NetworkDrive,
    Unreadable,
}
