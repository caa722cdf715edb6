/*
 * Four drive categories; Local is the zero default value.
 */
namespace ZensaVik.Core;

public enum DriveKind
{
    Local,
    Network,
    Removable,
    Unknown,
}
