/*
 * Four pin comparison results; Unpinned is the zero default.
 */
namespace ZensaVik.Core;

public enum PinCheck
{
    Unpinned,
    Same,
    Rotated,
    Changed,
}
