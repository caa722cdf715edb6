/*
 * Decides whether a records transfer is overdue for a reminder and words a notice that counts the
 * overdue ones. Due turns both instants into local calendar dates and compares the gap with the
 * limit, counting weekdays normally and calendar days when urgent; Notice runs Due over the
 * sender's own transfers.
 */
using ZensaVik.Contracts;
namespace ZensaVik.Core;

/// <summary>
/// When a patient is moving and a records request hasn't been met. Ten working
/// days, five more if the practice says it's preparing the records, so a record
/// that takes a while to pull together isn't chased before it has had the time it
/// was promised. Seven days once it has gone urgent.
/// </summary>
public static class RecordsReminder
{
    public const int WorkingDays = 10;
    public const int UrgentDays = 7;
    public const int PreparingGrace = 5;

    public static bool Due(RecordsTransferSummary t, DateTime nowUtc, bool urgent = false)
    {
        // Only a transfer still waiting on records that has a request time can be due, and the
        // pattern also binds that time to from.
        if (t.Status != "waiting_records" || t.RequestedAt is not { } from) return false;
        var now = nowUtc.ToLocalTime().Date;
        from = from.ToLocalTime().Date;
        var grace = t.Preparing ? PreparingGrace : 0;
        // Not preparing and requested on a Friday, it becomes due on the second Friday after, once
        // ten weekdays have passed.
        return urgent
            ? (now - from).TotalDays >= UrgentDays + grace
            : WorkingDaysBetween(from, now) >= WorkingDays + grace;
    }

    public static int WorkingDaysBetween(DateTime from, DateTime to)
    {
        var n = 0;
        // Counting starts the day after from and includes to, skipping only Saturday and Sunday,
        // so Friday to Monday gives 1.
        for (var d = from.AddDays(1); d <= to; d = d.AddDays(1))
            if (d.DayOfWeek is not (DayOfWeek.Saturday or DayOfWeek.Sunday)) n++;
        return n;
    }

    /// <summary>
    /// How many of a sender's moves are waiting on records. The word is about the
    /// practice, not the moving: "a previous practice hasn't sent records in time"
    /// rather than "some records are waiting", so a sender who is still receiving
    /// records can tell the difference.
    /// </summary>
    public static string? Notice(IEnumerable<RecordsTransferSummary> transfers, DateTime nowUtc,
        ISet<Guid>? urgent = null)
    {
        // Only the sender's own transfers count, and one is urgent only when its id is in the set;
        // with no set, none are urgent.
        var waiting = transfers.Count(t => t.IsMine && Due(t, nowUtc, urgent?.Contains(t.TransferId) ?? false));
        return waiting switch
        {
            0 => null,
            1 => "A previous practice hasn't sent records in time. Remind them under Status.",
            _ => $"{waiting} previous practices haven't sent records in time. Remind them under Status."
        };
    }
}
