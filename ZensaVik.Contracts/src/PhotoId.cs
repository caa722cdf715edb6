/*
 * Strings for photo ID results: which detail mismatched, whether a check belongs to a link or a
 * request, and waiting states.
 */
namespace ZensaVik.Contracts;

public static class PhotoIdMismatch
{
    public const string Name = "name";
    public const string Dob = "dob";
    public const string Both = "both";
}

public static class PhotoIdTargets
{
    public const string Link = "link";
    public const string Request = "request";
}

public static class PhotoIdWaitingStatuses
{
    /// <summary>
    /// The name differs from the wire value, which is "verified".
    /// </summary>
    public const string ToApprove = "verified";
    public const string NameDiffers = "name_differs";
    public const string Failed = "failed";
}
