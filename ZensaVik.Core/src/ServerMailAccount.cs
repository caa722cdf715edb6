/*
 * Sends outgoing mail through the ZensaVik server instead of a practice mail login. SendAsync
 * chooses the server call by link kind and keeps the reported status. A server refusal is turned
 * into a MailSendException.
 */
using ZensaVik.Contracts;

namespace ZensaVik.Core;

/// <summary>
/// ZensaVik sends the email, so the practice needs no mail login of its own.
/// </summary>
public sealed class ServerMailAccount : IMailAccount
{
    private readonly CloudClient cloud;
    private readonly Guid linkId;
    private readonly string link;
    private readonly string reference;
    /// <summary>
    /// When true, SendAsync emails a request link and sends neither link nor reference.
    /// </summary>
    private readonly bool request;

    /// <summary>A response needs the server to know what is being answered, so it is told which link.</summary>
    public ServerMailAccount(CloudClient cloud, Guid linkId, string link, string reference, bool request = false)
    {
        this.cloud = cloud;
        this.linkId = linkId;
        this.link = link;
        this.reference = reference;
        this.request = request;
    }

    public MailProvider Provider => MailProvider.ZensaVik;

    public string Address => "noreply@zensavik.example";

    /// <summary>The last status the server reported, or failed.</summary>
    public string? Status { get; private set; }

    public async Task SendAsync(OutgoingEmail email, CancellationToken ct)
    {
        try
        {
            // Only the recipient list, email.To, reaches the server from the email.
            LinkEmailResult sent = request
                ? await cloud.EmailRequestAsync(linkId, email.To, ct)
                : await cloud.EmailLinkAsync(linkId, link, email.To, reference, ct);

            Status = sent.Status;
            Diag.Info($"ZensaVik sent the link email ({sent.Status}).");
        }
        catch (CloudException e)
        {
            Status = "failed";
            // This refusal also tells the client that server email is switched off before the
            // rethrow.
            if (e.Code == "server_email_off")
                cloud.ServerEmailSwitchedOff();
            // The detail reads, for example, "HTTP 403, server_email_off" when a code came back,
            // and "HTTP 0" when neither a status nor a code came back.
            throw new MailSendException(e.Message, e, e.Code == null ? $"HTTP {e.Status}" : $"HTTP {e.Status}, {e.Code}", e.Status, false, e.Code);
        }
    }
}
