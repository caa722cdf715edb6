/*
 * Opens a new email for the person to check and send, with an owner window to speak over. The
 * email goes the way the PC's mail app allows (classic Outlook, else a mailto link); when classic
 * Outlook was tried and couldn't, the person is told why and the email app opens it instead.
 */
using ZensaVik.Contracts;
using ZensaVik.Core;
using ZensaVik.Platform.Windows;

namespace PDFCompressor;

/// <summary>A new email in the person's own email program.</summary>
internal static class NewEmail
{
    /// <summary>
    /// Opened says whether an email window came up, and Attached whether the attachment went in
    /// with it. clipboardCopy takes the body when it is too long for a mailto link; signOff is the
    /// designed email classic Outlook shows in place of the plain body.
    /// </summary>
    internal static async Task<EmailOpenResult> OpenAsync(IWin32Window? owner, string to, string subject, string body,
        string? attachments = null, Action<string>? clipboardCopy = null, BrandedEmail? signOff = null)
    {
        var result = await WindowsEmail.OpenNewEmailAsync(to, subject, body, attachments, clipboardCopy, signOff);
        if (result.Opened || result.Problem is null) return result;
        MessageBox.Show(owner, result.Problem + " Opening your email app instead.", "ZensaVik",
            MessageBoxButtons.OK, MessageBoxIcon.Information);
        return WindowsEmail.OpenInEmailApp(to, subject, body, clipboardCopy);
    }
}
