/*
 * One link email handed to the person's mail app to send. Classic Outlook gets the designed email
 * whole. Any other email app is opened with the address and subject, and the designed email goes on
 * the clipboard (with a plain copy) to paste in, since a mailto link carries plain text only. What
 * happened is kept for the disclosure record: whether it opened, in what, and the note to show.
 */
using ZensaVik.Contracts;
using ZensaVik.Core;
using ZensaVik.Platform.Windows;

namespace PDFCompressor;

/// <summary>The link email, opened in Outlook or the email app for the sender to send.</summary>
internal sealed class LinkEmail : IOpenedEmail
{
    private readonly string sendBy;
    private readonly BrandedEmail email;
    private readonly Action<string> copyText;
    private readonly Action<string, string> copyRich;

    /// <param name="sendBy">"outlook" for classic Outlook; anything else is the email app.</param>
    /// <param name="copyRich">Puts an HTML clipboard block and its plain text on the clipboard.</param>
    public LinkEmail(string sendBy, string? to, BrandedEmail email, Action<string> copyText, Action<string, string> copyRich)
    {
        this.sendBy = sendBy;
        Recipient = to;
        this.email = email;
        this.copyText = copyText;
        this.copyRich = copyRich;
    }

    public bool Opened { get; private set; }
    public string? Recipient { get; }
    public bool Prefilled { get; private set; }
    public string? AppLabel { get; private set; }
    public string? LastNote { get; private set; }
    public string? Problem { get; private set; }

    /// <summary>Only classic Outlook takes the designed email as it is; everywhere else it is pasted.</summary>
    public bool PasteFirst => sendBy != "outlook";

    public async Task OpenAsync()
    {
        if (PasteFirst) { await UseEmailAppAsync(); return; }
        var result = await WindowsEmail.OpenInOutlookAsync(Recipient ?? "", email.Subject, email.Text(), null, email);
        // A failure leaves Problem for the panel to show beside the way to the email app.
        Problem = result.Problem;
        if (!result.Opened) return;
        Opened = Prefilled = true;
        AppLabel = "Outlook (classic)";
        LastNote = "The email is open in Outlook. Check it, then click Send.";
    }

    public Task UseEmailAppAsync()
    {
        try
        {
            // The designed email with its pictures inlined, for pasting over the empty body.
            copyRich(ClipboardHtml.Format(ClipboardHtml.EmailBody(email)), email.Text());
        }
        catch (Exception ex) when (ex is System.Runtime.InteropServices.ExternalException or InvalidOperationException)
        {
            // The clipboard can be held by another program; the plain text is tried once more.
            Diag.Warn("Couldn't copy the designed link email", ex);
            try { copyText(email.Text()); } catch (Exception again) { Problem = "Couldn't copy the email: " + again.Message; return Task.CompletedTask; }
        }
        try { Shell.OpenUrl(Mailto.Paste(Recipient ?? "", email.Subject)); }
        catch (Exception ex)
        {
            Diag.Warn("Couldn't open the email app for the link email", ex);
            Problem = "Your email app didn't open (" + ex.Message + "). The email is copied: paste it into a new email.";
            return Task.CompletedTask;
        }
        Opened = true;
        Prefilled = false;
        Problem = null;
        AppLabel = EmailApp.Detect() == "new" ? "the new Outlook" : "Email app";
        LastNote = "Your email app is open. Paste the email into it (Ctrl+V), check it, then click Send.";
        return Task.CompletedTask;
    }
}
