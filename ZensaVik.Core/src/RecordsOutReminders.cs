/*
 * Builds a practice's reminder text and short counts for records requests from other practices.
 * Notice counts four conditions over the requests whose status is new, opened or preparing, plus
 * local approval state, and returns the message for the first non-zero one, or null. Detail and
 * Waiting give the open or urgent summary and the count of new requests.
 */
namespace ZensaVik.Core;

public static class RecordsOutReminders
{
    public const int WaitingDays = 5;
    public const int UrgentWaitingDays = 2;
    public const int ApprovalDays = 2;
    public const int ClosingDays = 3;

    public static string? Notice(
        IReadOnlyList<Contracts.RecordsOutSummary> requests,
        IReadOnlyList<RecordsOutLocal> local,
        DateTime nowUtc)
    {
        var open = requests.Where(r => r.Status is "new" or "opened" or "preparing").ToList();
        // Compares local calendar dates, so an urgent request trips at 2 working days instead of
        // 5.
        var waiting = open.Count(r => RecordsReminder.WorkingDaysBetween(r.CreatedAt.ToLocalTime().Date, nowUtc.ToLocalTime().Date) >= (r.Urgent ? UrgentWaitingDays : WaitingDays));
        // An already expired request gives a negative span, so it counts as closing too.
        var closing = open.Count(r => r.ExpiresAt - nowUtc <= TimeSpan.FromDays(ClosingDays));
        // Only reminders from the last 24 hours count.
        var reminded = open.Count(r => r.RemindedAt is { } at && nowUtc - at < TimeSpan.FromDays(1));
        // Reads every local entry, not just open requests; answering, overriding or sending clears
        // it.
        var unresponsive = local.Count(l => l.ApprovalAskedAt is { } asked && l.ApprovalAnswer is null && l.Override is null && l.SentAt is null
            && RecordsReminder.WorkingDaysBetween(asked.ToLocalTime().Date, nowUtc.ToLocalTime().Date) >= ApprovalDays);
        // Order sets priority: only the first matching message is shown.
        if (unresponsive > 0) return unresponsive == 1
            ? "No reply from the patient: call them."
            : $"No reply from {unresponsive} patients: call them.";
        if (reminded > 0) return reminded == 1
            ? "A practice has reminded you about a records request."
            : $"{reminded} practices have reminded you about records requests.";
        if (closing > 0) return closing == 1
            ? $"A records request closes in {ClosingDays} days."
            : $"{closing} records requests close in {ClosingDays} days.";
        if (waiting > 0) return waiting == 1
            ? "A records request has been waiting a while."
            : $"{waiting} records requests have been waiting a while.";
        return null;
    }

    public static string Detail(IReadOnlyList<Contracts.RecordsOutSummary> requests)
    {
        var open = requests.Where(r => r.Status is "new" or "opened" or "preparing").ToList();
        if (open.Count == 0) return "Requests from other practices";
        var urgent = open.Count(r => r.Urgent);
        // Four open with one urgent gives "4 waiting, 1 urgent".
        return $"{open.Count} waiting" + (urgent > 0 ? $", {urgent} urgent" : "");
    }

    /// <summary>
    /// Counts only "new", unlike the open set used above.
    /// </summary>
    public static int Waiting(IReadOnlyList<Contracts.RecordsOutSummary> requests)
        => requests.Count(r => r.Status == "new");
}
