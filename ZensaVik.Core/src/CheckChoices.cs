/*
 * Lowercase string constants for five check choices, from "signin" to "photo_id".
 */
namespace ZensaVik.Core;

public static class CheckChoices
{
    public const string SignIn = "signin";
    public const string Sms = "sms";
    public const string Phone = "phone";
    public const string None = "none";
    public const string PhotoId = "photo_id";
}
