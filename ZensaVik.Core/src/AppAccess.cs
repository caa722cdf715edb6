/*
 * Works out this PC's Access from its activation and licence. Only an activated PC whose licence
 * SecureLinks.Block lets send may send; there is no trial. A PC that isn't activated is told to
 * activate, gently in its first week and as a warning after that. An activated PC whose licence
 * is missing, expired, ended or without secure links is told why, in SecureLinks' words. A PC
 * removed from the practice may only collect.
 */
namespace ZensaVik.Core;

public static class AppAccess
{
    /// <summary>How long after the first run the reminder to activate stays a plain notice.</summary>
    private static readonly TimeSpan Settling = TimeSpan.FromDays(7);

    /// <param name="activated">Whether this PC holds an activation.</param>
    /// <param name="licence">The licence in force, or null when none could be used.</param>
    /// <param name="problem">Why no licence could be used; empty when there is no reason to give.</param>
    /// <param name="firstRun">When ZensaVik first ran on this PC.</param>
    public static Access Check(bool activated, Licence? licence, string problem, DateTimeOffset firstRun, DateTimeOffset now)
    {
        if (!activated)
        {
            var block = SecureLinks.Block(null, now, activated: false);
            return new Access(false, block!.Why, block.Short, now - firstRun >= Settling);
        }
        if (SecureLinks.Block(licence, now, activated: true) is not { } why) return Access.Open;
        // A licence that couldn't be used says why, when the reason is known.
        string notice = licence is null && !string.IsNullOrWhiteSpace(problem)
            ? $"ZensaVik can't send: {problem.Trim().TrimEnd('.')}. {why.Why}"
            : why.Why;
        return new Access(false, notice, why.Short, true);
    }

    /// <summary>A PC removed from the practice: nothing is sent, and files already sent to it may
    /// be collected until <paramref name="collectUntil"/>.</summary>
    /// <param name="how">How to use the PC again, as in "activate it from Menu > Activate ZensaVik".</param>
    public static Access Retired(DateTimeOffset? collectUntil, string how)
    {
        string collect = collectUntil is { } until
            ? $" Files already sent to it can be collected here until {until.ToLocalTime():d MMM yyyy}."
            : "";
        return new Access(false,
            "This PC was removed from the practice, so it can't send files." + collect + $" To use it again, {how}.",
            "This PC can only collect now", true);
    }
}
