/*
 * Four join types; None is the zero default value.
 */
namespace ZensaVik.Core;

public enum JoinType
{
    None,
    Domain,
    Entra,
    Hybrid,
}
