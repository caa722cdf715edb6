/*
 * Wraps one SMS send of a transfer's link. The constructor normalises the mobile, SendAsync asks
 * the cloud to send it, and Sent, Failed and Problem hold the outcome for the page to read.
 */
using ZensaVik.Contracts;

namespace ZensaVik.Core;

// The "Text it" send: sends the link by SMS and keeps what came of it, so the
// page can update when the SMS completes.
public sealed class LinkSmsSend
{
    public const string FailedTitle = "ZensaVik couldn't send the SMS.";
    public const string FailedLine = "The link still works: copy it and send it yourself.";

    readonly CloudClient cloud;
    readonly Guid transferId;
    readonly string link;

    public LinkSmsSend(CloudClient cloud, Guid transferId, string link, string mobile)
    {
        this.cloud = cloud;
        this.transferId = transferId;
        this.link = link;
        // Input that Mobile.Normalise rejects throws here, so every instance holds a normalised
        // mobile.
        Mobile = Core.Mobile.Normalise(mobile)
            ?? throw new ArgumentException("Not an Australian mobile.", nameof(mobile));
    }

    public string Mobile { get; }
    public string Last3 => Core.Mobile.LastThree(Mobile);
    public string Link => link;
    public bool Sent { get; private set; }
    public bool Failed { get; private set; }
    /// <summary>
    /// Stays false until SendAsync finishes one way or the other. Cancellation or any other
    /// exception leaves it false.
    /// </summary>
    public bool Done => Sent || Failed;

    /// <summary>The shortest true name for why it didn't go: the cloud's own code, or else the kind of error.</summary>
    public string? Problem { get; private set; }

    public string SentLine => "Link sent by SMS to the mobile ending " + Last3 + ".";

    public async Task SendAsync(CancellationToken ct)
    {
        try
        {
            LinkEmailResult s = await cloud.SmsLinkAsync(transferId, link, Mobile, ct);
            // A later successful call clears Failed, so Sent and Failed are never both true.
            // Problem keeps its last value.
            Sent = true; Failed = false;
            Diag.Info("Send: ZensaVik's mailer sent the link by SMS (" + s.Status + ").");
        }
        catch (Exception e) when (e is CloudException || e is System.Net.Http.HttpRequestException)
        {
            Failed = true;
            // A cloud error gives its own code, and a network failure gives its type name, such as
            // HttpRequestException.
            Problem = (e as CloudException)?.Code ?? e.GetType().Name;
            Diag.Warn("Send: the link SMS didn't go (" + Problem + ")", e);
        }
    }
}
