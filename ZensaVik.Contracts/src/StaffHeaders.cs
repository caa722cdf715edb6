/*
 * Names the request header carrying a staff member's own session token.
 */
namespace ZensaVik.Contracts;

/// A company staff member's own session.
public static class StaffHeaders
{
    public const string StaffToken = "ZensaVik-Staff-Token";
}
