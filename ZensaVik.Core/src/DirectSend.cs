/*
 * Wraps one account-and-email pair with two flags that gate SendAsync. Once Done is set, SendAsync
 * does nothing, and while Unconfirmed is set it refuses until MarkSent or SendAgain settles the
 * doubt. The code never sets both flags at once.
 */
namespace ZensaVik.Core;

// Sends one email, once.  This exists because a network error can arrive
// AFTER the email service took the message: resending it then would send the
// same client two identical emails.  So when a delivery is in doubt the caller
// keeps this object and offers SendAgain() / MarkSent(), instead of throwing
// it away.
public sealed class DirectSend
{
    public DirectSend(IMailAccount account, OutgoingEmail email, string label)
        => (Account, Email, Label) = (account, email, label);

    public IMailAccount Account { get; }
    public OutgoingEmail Email { get; }
    public string To => Email.To;
    public string Label { get; }
    public bool Done { get; private set; }
    public bool Unconfirmed { get; private set; }

    // Sends it.  On a definite error nothing was taken and this can be called
    // again to retry.  When the service may have taken it, Unconfirmed is left
    // set: call MarkSent() (they got it) or SendAgain() (they didn't) before
    // calling this again.
    public async Task SendAsync(CancellationToken ct)
    {
        if (Done) return;
        if (Unconfirmed)
            throw new InvalidOperationException("Check whether the unconfirmed email was sent first.");
        try
        {
            await Account.SendAsync(Email, ct);
        }
        catch (MailSendException e) when (e.MaybeSent)
        {
            // Only a MailSendException with MaybeSent reaches here, so any other failure,
            // including cancellation, leaves both flags false and a plain retry is allowed.
            Unconfirmed = true;
            throw;
        }
        Done = true;
    }

    // the client confirmed it arrived
    public void MarkSent()
    {
        // Calling MarkSent with nothing in doubt changes nothing, so it can't mark an unsent email
        // as Done.
        if (!Unconfirmed) return;
        Unconfirmed = false;
        Done = true;
    }

    // the client says it didn't arrive: it's safe to send it again
    public void SendAgain() => Unconfirmed = false;
}
