/*
 * String constants for the two activity kinds, "send" and "request".
 */
namespace ZensaVik.Core;

public static class ActivityKinds
{
    public const string Send = "send";
    public const string Request = "request";
}
