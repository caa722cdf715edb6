/*
 * Five link-fix actions; Activate is the zero default value.
 */
namespace ZensaVik.Core;

public enum LinkFix
{
    Activate,
    Connect,
    Renew,
    Upgrade,
    Support,
}
