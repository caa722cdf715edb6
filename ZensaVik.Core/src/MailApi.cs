/*
 * The send half of MailApi: the one request that carries the email itself. It goes through
 * CallAsync once, with its body in a ProgressContent, so that when the connection fails after the
 * whole body went out the failure says the service may have sent it (MaybeSent), and DirectSend
 * asks before sending the same email again.
 */
namespace ZensaVik.Core;

public abstract partial class MailApi
{
    /// <summary>
    /// Sends <paramref name="body"/> in the request <paramref name="build"/> makes around it, and
    /// disposes the answer. A network failure or timeout after the last byte went out is thrown
    /// again with MaybeSent set.
    /// </summary>
    protected async Task SendOnceAsync(Func<HttpContent, HttpRequestMessage> build, byte[] body,
        string contentType, CancellationToken ct)
    {
        ProgressContent? content = null;
        try
        {
            // A fresh content per pass, as CallAsync builds the request again after a 401.
            using var res = await CallAsync(() => build(content = new ProgressContent(body, contentType)), ct);
        }
        catch (MailSendException e) when (e.Status is null && content is { Finished: true })
        {
            Diag.Warn("The email went out but no answer came back; it may have been sent", e);
            throw new MailSendException(
                "The connection dropped just after the email went out, so it may have been sent. Check with the client before sending it again.",
                e.InnerException, e.Detail, e.Status, maybeSent: true, e.Code);
        }
    }
}
