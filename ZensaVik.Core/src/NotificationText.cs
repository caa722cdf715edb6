/*
 * Builds the title and body text of each tray notification from a count, and decides whether a
 * received-document or link-opened notification should appear at all. Every builder uses singular
 * wording when the count is exactly 1 and puts the number into plural wording otherwise.
 */
using ZensaVik.Contracts;
namespace ZensaVik.Core;
public static class NotificationText
{
    /// <summary>
    /// The title is chosen by count: 1 gives the singular text, and any other value, 0 included,
    /// goes into the plural text, so 3 gives "3 records requests from other practices".
    /// </summary>
    public static Note RecordsOut(int count) =>
        new(count == 1 ? "1 records request from another practice" : $"{count} records requests from other practices", "Click to open.");
    public static Note RecordsSent(int count) =>
        new(count == 1 ? "Records sent" : $"{count} records transfers sent", "The patient approved, so ZensaVik sent them. Click to open.");
    public static Note RecordsNotSent(int count) =>
        new(count == 1 ? "Records not sent" : $"{count} records transfers not sent", "Nothing was sent. Click to see why.");
    public static Note PatientAnswered(int count) =>
        new(count == 1 ? "A patient answered" : $"{count} patients answered", "Click to carry on under Status.");
    public static Note Received(int count) =>
        new(count == 1 ? "1 document received" : $"{count} documents received", "Click to open.");
    public static Note LinksOpened(int count) =>
        new(count == 1 ? "Your secure link was opened" : $"{count} secure links opened", "Click to open.");
    public static Note PhotoIdChecks(int count) =>
        new(count == 1 ? "1 ID check to approve" : $"{count} ID checks to approve", "Click to open.");
    public static Note PhotoIdFailed(int count) =>
        new(count == 1 ? "A photo ID check failed" : $"{count} photo ID checks failed", "Nothing was released. Click to open.");
    public static Note LinkEmailsFailed(int count) =>
        new(count == 1 ? "Link email couldn't be sent" : $"{count} link emails couldn't be sent", "Check Menu > Sent links.");
    /// <summary>
    /// Notifies only when notifications are on, the window isn't in front and the count rose. A
    /// change from 5 to 7 notifies, while 5 to 5 or 5 to 3 stays quiet.
    /// </summary>
    public static bool ShouldNotifyReceived(int before, int now, bool enabled, bool windowInFront) => enabled && !windowInFront && now > before;
    /// <summary>
    /// Takes the number of newly opened links directly rather than two totals, so any positive
    /// number notifies under the same on and not-in-front conditions.
    /// </summary>
    public static bool ShouldNotifyOpened(int newlyOpened, bool enabled, bool windowInFront) => enabled && !windowInFront && newlyOpened > 0;
    /// <summary>
    /// A fixed note that is not built from a count.
    /// </summary>
    public static readonly Note StillRunning = new("ZensaVik is still running",
        "It's by the clock. To exit, right-click its icon and choose Exit.");
    /// <summary>
    /// Title and body of one notification; as a record, two notes with equal texts compare equal.
    /// </summary>
    public sealed record Note(string Title, string Body);
}
