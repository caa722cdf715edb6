/*
 * Three lock states for a file: Free, InUse or NoAccess.
 */
namespace ZensaVik.Core;

public enum FileLock
{
    Free,
    InUse,
    NoAccess,
}
