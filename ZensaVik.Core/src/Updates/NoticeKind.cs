/*
 * Three notice severities: Info (zero default), Good and Warning.
 */
namespace ZensaVik.Core.Updates;

public enum NoticeKind
{
    Info,
    Good,
    Warning,
}
