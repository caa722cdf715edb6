/*
 * Sends the records request for one transfer to the old practice's address by the first route that
 * works: the server, then the connected account, then a draft. Unlike the consent sender, it
 * reports each fallback through progress, so the user sees why another route is being used. The
 * message for the account and the draft is built only after the server route is passed over,
 * because the server call takes the raw fields rather than a built message.
 */
namespace PDFCompressor;

using ZensaVik.Core;
using ZensaVik.Contracts;
using ZensaVik.Crypto;
using ZensaVik.Platform.Windows;
using System.Net.Http;

/// <summary>
/// Getting a records request to the old practice: ZensaVik's server emails it when the
/// practice lets it send, else the connected mail account sends it, else this opens a
/// ready draft to send.
/// </summary>
internal static class RecordsEmail
{
    /// <summary>null ⇒ nothing to send here (no link, request or practice address), or no email
    /// could be opened; any other return is what happened.</summary>
    public static async Task<string?> SendAsync(IWin32Window owner, AppSettings settings, CloudClient cloud,
        RecordsTransferLocal local, Action<string> progress)
    {
        // The link, the request id and the old practice's address are all required; the pattern
        // also unwraps the id into rid for the server call.
        if (local.RecordsLink is null || local.RecordsRequestId is not { } rid || local.OldPracticeEmail is null)
            return null;
        var to = local.OldPracticeEmail;

        if (settings.SendBy == "server" && cloud.ServerEmailProblem(request: true) == null)
        {
            progress("ZensaVik is emailing the request...");
            try
            {
                // RecordsLink was checked for null at the top, which is what the ! leans on.
                await cloud.EmailRecordsRequestAsync(rid, to, local.RecordsLink!, local.Summary, local.Urgent, CancellationToken.None);
                return $"ZensaVik emailed it to {to}. Records arrive under Received.";
            }
            catch (CloudException ex) when (ex.Code == "server_email_off")
            {
                // Records on this machine that the practice has turned server sending off, and the
                // message below tells the user before the next route is tried.
                cloud.ServerEmailSwitchedOff();
                progress($"Your practice has switched off \"Let ZensaVik send it\". Send links from your own email. Sending another way.");
            }
            catch (CloudException ex)
            {
                progress($"ZensaVik couldn't email it ({ex.Message}). Sending another way.");
            }
        }

        // When no expiry is stored, the email states thirty days from now; in both cases the time
        // is converted to local before it is shown.
        var email = LinkEmailText.RecordsRequest(settings.PracticeName, settings.PracticePhone,
            local.RecordsLink!, (local.RecordsExpiresAt ?? DateTime.UtcNow.AddDays(30)).ToLocalTime(),
            reference: null, local.Summary, local.Urgent,
            settings.ClinicalSoftware, null, EmailText.IsHealth(settings));

        var account = WindowsMailAccounts.Current(settings);
        if (account is not null)
        {
            progress($"Emailing the request from {account.Address}...");
            try
            {
                await account.SendAsync(EmailText.ForAccount(settings, to, email), CancellationToken.None);
                return $"Emailed to {to}. Records arrive under Received.";
            }
            catch (Exception ex) when (ex is MailSendException or HttpRequestException or TaskCanceledException)
            {
                // Only mail, HTTP and cancellation failures reach here; they are logged and the
                // user is told that a draft comes next.
                Diag.Warn("Emailing the records request through the connected account failed", ex);
                progress($"Couldn't email it from {account.Address}. Opening a draft instead.");
            }
        }

        try
        {
            var result = await NewEmail.OpenAsync(owner, to, email.Subject, email.Text(),
                attachments: null, clipboardCopy: Clipboard.SetText, email);
            // A draft that doesn't open returns null, the same value as having nothing to send, so
            // the caller can't tell the two cases apart.
            return result.Opened ? "Email opened: check it and click Send. Records arrive under Received." : null;
        }
        catch (Exception ex)
        {
            Diag.Warn("Couldn't open an email for the records request", ex);
            return null;
        }
    }
}
