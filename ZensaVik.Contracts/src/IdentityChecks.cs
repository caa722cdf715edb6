/*
 * Holds the identity-check codes as string constants; UsesSignIn treats both the current and the
 * retired combined sign-in code as the re-sign-in path.
 */
namespace ZensaVik.Contracts;

/// <summary>The identity check choices for a run: "signin" signs the staff account back in,
/// "sms" records a text/voice-call check, "phone" records the phone channels, "none" does no
/// check, and "photo_id" records that the resident showed photo ID.</summary>
public static class IdentityChecks
{
    /// <summary>
    /// UsesSignIn compares by exact, case-sensitive value, so "SignIn" would not match.
    /// </summary>
    public const string SignIn = "signin";
    public const string Sms = "sms";
    public const string Phone = "phone";
    /// <summary>Back-compat: the retired combined check, treated as SignIn.</summary>
    public const string SignInAndSms = "signin_sms";
    public const string None = "none";
    /// <summary>
    /// Same text as ReleaseMethods.OnlyPhotoId, not ReleaseMethods.PhotoId.
    /// </summary>
    public const string PhotoId = "photo_id";

    /// <summary>True when this check (incl. the retired combined value) does the staff
    /// re-sign-in.</summary>
    public static bool UsesSignIn(string? check) => check is SignIn or SignInAndSms;
}
