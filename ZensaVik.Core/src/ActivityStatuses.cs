/*
 * The status words ActivityJoin gives a send or request (waiting, opened, downloaded, received,
 * revoked, expired, email_not_sent, photo_id, photo_id_name, photo_id_failed): which mean the link
 * was opened, which mean the item is closed, and how each reads in the list.
 */
namespace ZensaVik.Core;

public static class ActivityStatuses
{
    /// <summary>Whether the recipient has opened the link: opened, downloaded, or at the photo-ID
    /// check that follows an opening.</summary>
    public static bool Opened(string status) =>
        status is "opened" or "downloaded" or "photo_id" or "photo_id_name" or "photo_id_failed";

    /// <summary>Whether nothing more will happen to it: delivered, revoked or run out.</summary>
    public static bool Closed(string status) =>
        status is "downloaded" or "received" or "revoked" or "expired";

    /// <summary>The status as the list shows it. An unknown word reads as waiting.</summary>
    public static string Label(string status) => status switch
    {
        "opened" => "Opened",
        "downloaded" => "Downloaded",
        "received" => "Received",
        "revoked" => "Revoked",
        "expired" => "Expired",
        "email_not_sent" => "Email not sent",
        "photo_id" => "Check photo ID",
        "photo_id_name" => "Photo ID: name differs",
        "photo_id_failed" => "Photo ID failed",
        _ => "Waiting",
    };

    /// <summary>Whether something from this time still belongs with today's rows rather than the
    /// history: less than a day old. Both times are UTC.</summary>
    public static bool Recent(DateTime whenUtc, DateTime nowUtc) => nowUtc - whenUtc < TimeSpan.FromDays(1);
}
