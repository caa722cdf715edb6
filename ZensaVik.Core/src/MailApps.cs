/*
 * Holds fixed settings for sending through a sender's own Microsoft or Google account. It covers
 * client registrations, the permissions explanation shown to senders, and a text check on sign-in
 * failures for the administrator-approval case. AsksForAdminApproval matches the AADSTS codes
 * case-sensitively and the phrases case-insensitively, and returns false for null or empty text.
 */
namespace ZensaVik.Core;

/// <summary>
/// Settings for sending a sender's email through their own Microsoft or Google
/// account: client registrations, the permissions wording, and spotting when an
/// administrator has to approve the app.
/// </summary>
public static class MailApps
{
    /// <summary>Public (no secret) by Microsoft's design.</summary>
    public const string MicrosoftClientId = "YOUR_MICROSOFT_CLIENT_ID";

    public const string GoogleClientId = "";
    public const string GoogleClientSecret = "";

    /// <summary>
    /// Sender-facing wording about what connecting a Microsoft account allows. It names Mail.Send
    /// as the mail permission, so it has to stay in step with what the Microsoft sign-in actually
    /// requests.
    /// </summary>
    public const string MicrosoftPermissionsWhy =
        "ZensaVik asks Microsoft only for permission to send email (Mail.Send), to read your email address, and to keep you signed in. It can't read, search or change your email, contacts or calendar.\n\n" +
        "ZensaVik uses it to send the secure link email from your own address, with a copy in your Sent folder. The email holds the link, never the files: they're encrypted on this PC and uploaded separately.\n\n" +
        "It only works on the signed-in person's own mailbox, and emails go straight from this PC to Microsoft, never through Larkfield Software.\n\n" +
        "Your IT administrator can review this in Microsoft Entra, limit ZensaVik to chosen staff, or switch it off. The permissions are listed at www.larkfield.example/security/, and support@larkfield.example can send IT the full details.\n\n" +
        "Rather not connect an account? Send the link email through Outlook or your email app instead.";

    /// <summary>Microsoft's tenant for personal accounts.</summary>
    public const string MicrosoftPersonalTenant = "9188040d-6c67-4c5b-b112-36a304b66dad";

    /// <summary>
    /// The code and the message a sender sees when an organisation's administrator must approve the
    /// app before anyone there can connect.
    /// </summary>
    public const string AdminApprovalCode = "admin_approval";
    public const string AdminApprovalMessage =
        "Your Microsoft 365 administrator needs to approve ZensaVik once for your organisation.";

    /// <summary>The page where an organisation's administrator approves the app.</summary>
    public static string MicrosoftAdminConsentUrl(string clientId) =>
        "https://login.microsoftonline.com/organizations/adminconsent?client_id=" +
        Uri.EscapeDataString(clientId);

    /// <summary>Spots an administrator approval requirement in a sign-in failure,
    /// whether it came as a mapped code or raw Microsoft text.</summary>
    public static bool AsksForAdminApproval(string? message) =>
        message is { Length: > 0 } m &&
        (m.Contains("AADSTS65001") || m.Contains("AADSTS90094")
         || m.Contains("AADSTS90095") || m.Contains("admin approval",
             StringComparison.OrdinalIgnoreCase)
         || m.Contains("consent_required", StringComparison.OrdinalIgnoreCase)
         || m.Contains(AdminApprovalCode, StringComparison.OrdinalIgnoreCase));

    /// <summary>The app's own API scope for the given client.</summary>
    public static string ZensaVikApiScope(string clientId) =>
        "api://" + clientId + "/access_as_user";
}
