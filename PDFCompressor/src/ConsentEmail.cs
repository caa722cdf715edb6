/*
 * Tries three ways in turn to get a consent link to a recipient and returns a line saying which
 * one worked, or null when none did. The server route runs only when the settings choose it and
 * the cloud client reports no problem. Any CloudException drops through to the connected account,
 * and a mail or network failure there drops through to a draft. The message is built once at the
 * start and reused by the account and draft routes.
 */
namespace PDFCompressor;

using ZensaVik.Core;
using ZensaVik.Contracts;
using ZensaVik.Crypto;
using ZensaVik.Platform.Windows;
using System.Net.Http;

/// <summary>
/// Getting the consent link to the patient's practice: through ZensaVik's server when the
/// practice lets it send, else through the connected mail account, else opening a draft in
/// their email program.
/// </summary>
internal static class ConsentEmail
{
    /// <summary>
    /// Returns null only when the draft route fails to open a draft or throws; progress gets a line
    /// before the server and account attempts.
    /// </summary>
    public static async Task<string?> SendAsync(IWin32Window owner, AppSettings settings, CloudClient cloud,
        Guid requestId, string to, string link, DateTime expires, Action<string> progress)
    {
        var email = EmailText.BuildConsent(settings, link, expires);
        if (settings.SendBy == "server" && cloud.ServerEmailProblem(request: true) == null)
        {
            progress("ZensaVik is emailing the consent link...");
            try
            {
                await cloud.EmailConsentAsync(requestId, to, link, CancellationToken.None);
                return $"Consent link emailed to {to} (server-sent).";
            }
            catch (CloudException ex) when (ex.Code == "server_email_off")
            {
                cloud.ServerEmailSwitchedOff();   // this machine believed it; stop asking until the next account read
            }
            catch (CloudException ex)
            {
                // Any other server refusal is logged, and the connected account is tried next.
                Diag.Warn("ZensaVik couldn't email the consent link", ex);
            }
        }

        var account = WindowsMailAccounts.Current(settings);
        if (account is not null)
        {
            progress($"Emailing the consent link from {account.Address}...");
            try
            {
                await account.SendAsync(EmailText.ForAccount(settings, to, email), CancellationToken.None);
                return $"Consent link emailed to {to}.";
            }
            catch (Exception ex) when (ex is MailSendException or HttpRequestException or TaskCanceledException)
            {
                Diag.Warn("Emailing the consent link through the connected account failed", ex);
            }
        }

        try
        {
            var result = await NewEmail.OpenAsync(owner, to, email.Subject, email.Text(), null, Clipboard.SetText, email);
            // When no draft opened, Opened is false and the caller gets null.
            return result.Opened ? $"An email to {to} with the consent link is ready to send." : null;
        }
        catch (Exception ex)
        {
            Diag.Warn("Couldn't open an email for the consent link", ex);
            return null;
        }
    }
}
