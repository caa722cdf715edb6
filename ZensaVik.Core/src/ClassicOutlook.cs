/*
 * Holds the decisions for driving classic Outlook over COM without touching COM itself. It maps
 * HRESULTs to reason codes, reasons to user wording and log lines, and packs them into a NotSent
 * EmailOpenResult through Problem. Callers check Unavailable before trying. After a COM failure
 * they pass the HRESULT through ReasonFor and then Problem. ReasonFor never returns NotStarted, so
 * a caller has to choose that reason itself. WaitFor takes its sleep as a delegate, so it can be
 * tested without a real clock.
 */
namespace ZensaVik.Core;

/// <summary>
/// What we know about driving classic Outlook through COM, without needing Windows or
/// Outlook to be here. Nothing in this class touches a COM object.
/// </summary>
public static class ClassicOutlook
{
    // COM HRESULT values.
    public const int CallRejected = unchecked((int)0x80010001);
    public const int RetryLater = unchecked((int)0x8001010A);
    public const int ServerExecFailure = unchecked((int)0x80080005);
    public const int ClassNotRegistered = unchecked((int)0x80040154);
    public const int RpcUnavailable = unchecked((int)0x800706BA);
    public const int RpcCallFailed = unchecked((int)0x800706BE);
    public const int Disconnected = unchecked((int)0x80010108);
    public const int AccessDenied = unchecked((int)0x80070005);

    // The reasons we return.
    public const string NotInstalled = "not_installed";
    public const string NewOutlook = "new_outlook";
    public const string NotStarted = "not_started";
    public const string Elevation = "elevation";
    public const string Busy = "busy";
    public const string Closed = "closed";
    public const string Failed = "failed";

    /// <summary>
    /// These are time budgets in the shape WaitFor takes. Polling at Poll, StartWait allows 90
    /// sleeps and BusyWait allows 40.
    /// </summary>
    public static readonly TimeSpan StartWait = TimeSpan.FromSeconds(45);
    public static readonly TimeSpan BusyWait = TimeSpan.FromSeconds(20);
    public static readonly TimeSpan Poll = TimeSpan.FromMilliseconds(500);

    /// <summary>
    /// Whether either the ProgID or the AppUserModelID belongs to the new Outlook.
    /// </summary>
    public static bool IsNewOutlook(string? progId, string? appUserModelId) =>
        new[] { progId, appUserModelId }.Any(s =>
            s != null
            && (s.Contains("OutlookForWindows", StringComparison.OrdinalIgnoreCase)
                || s.Contains("olk.exe", StringComparison.OrdinalIgnoreCase)));

    /// <summary>
    /// Matches exactly the two HRESULTs that ReasonFor maps to Busy, so the two stay in step.
    /// </summary>
    public static bool IsBusy(int hresult) =>
        hresult == CallRejected || hresult == RetryLater;

    /// <summary>
    /// ServerExecFailure is grouped with AccessDenied as an elevation mismatch. Any HRESULT not
    /// listed becomes Failed.
    /// </summary>
    public static string ReasonFor(int hresult) => hresult switch
    {
        ClassNotRegistered => NotInstalled,
        AccessDenied or ServerExecFailure => Elevation,
        CallRejected or RetryLater => Busy,
        RpcUnavailable or Disconnected or RpcCallFailed => Closed,
        _ => Failed,
    };

    /// <summary>
    /// Whether classic Outlook can be reached at all. New Outlook and classic Outlook are
    /// alternatives on one computer, so new Outlook wins and we say so rather than trying.
    /// </summary>
    public static string? Unavailable(bool classicInstalled, bool newOutlookInUse) =>
        newOutlookInUse ? NewOutlook : classicInstalled ? null : NotInstalled;

    /// <summary>What to tell the user when the email couldn't be opened.</summary>
    public static string Message(string reason) =>
        Why(reason) + " Open it in your email app instead, or copy the email and paste it into a new one.";

    /// <summary>
    /// Failed, and any reason not listed, gets the "didn't respond" wording.
    /// </summary>
    public static string Why(string reason) => reason switch
    {
        NotInstalled => "Classic Outlook isn't installed on this PC.",
        NewOutlook => "This PC uses the new Outlook, which other apps can't fill in.",
        NotStarted => "Classic Outlook didn't start in time.",
        Elevation => "Classic Outlook and ZensaVik are running as different Windows users (or one as administrator), so they can't talk to each other.",
        Busy => "Classic Outlook is busy, perhaps with a message or sign-in box open.",
        Closed => "Classic Outlook closed while ZensaVik was using it.",
        _ => "Classic Outlook didn't respond.",
    };

    /// <returns>A line for the log. Contains no addresses, names or files.</returns>
    public static string LogLine(string reason, int? hresult) =>
        $"Classic Outlook couldn't open the email ({reason}{(hresult is { } h ? $", 0x{h:X8}" : "")})";

    /// <summary>
    /// Attached is always false and Way is NotSent, so Opened is false. For example,
    /// Problem(Busy, RetryLater) logs "(busy, 0x8001010A)", because X8 prints a negative int as its
    /// eight-digit two's-complement hex.
    /// </summary>
    public static EmailOpenResult Problem(string reason, int? hresult = null) =>
        new(EmailWay.NotSent, false, Message(reason), LogLine(reason, hresult));

    /// <summary>
    /// Polls <paramref name="ready"/> until it says yes or <paramref name="wait"/> runs out.
    /// Returns whether it ended ready.
    /// </summary>
    public static bool WaitFor(Func<bool> ready, Action<TimeSpan> sleep, TimeSpan wait)
    {
        // Ready is checked before the first sleep, so something already ready returns at once
        // without sleeping.
        if (ready()) return true;
        var elapsed = TimeSpan.Zero;
        // Elapsed counts Poll steps and not real time, so slow ready calls stretch the wait. A
        // zero wait makes one check only. A 1.2 s wait sleeps three times (to 0.5, 1.0 and 1.5)
        // because the last step overshoots.
        while (elapsed < wait)
        {
            sleep(Poll);
            elapsed += Poll;
            if (ready()) return true;
        }
        return false;
    }

    /// <summary>
    /// Runs <paramref name="call"/>, and while it fails with a busy HRESULT (as
    /// <paramref name="hresult"/> reads it from the exception) sleeps a Poll and tries again,
    /// until <paramref name="wait"/> runs out. Any other failure, or the last busy one, is thrown.
    /// </summary>
    public static T Retry<T>(Func<T> call, Func<Exception, int?> hresult, Action<TimeSpan> sleep, TimeSpan wait)
    {
        var elapsed = TimeSpan.Zero;
        while (true)
        {
            try { return call(); }
            catch (Exception ex) when (elapsed < wait && hresult(ex) is { } hr && IsBusy(hr))
            {
                sleep(Poll);
                elapsed += Poll;
            }
        }
    }
}
