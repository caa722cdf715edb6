/*
 * Holds the wording and rules for reissuing a code by phone. Offered decides whether the button
 * appears for a transfer or an activity item, and CanIssue allows issuing only after both ticks
 * and with a number that is either blank or readable. Mask and RecordLine turn the number and the
 * checks into the masked call record line. Every expiry comparison goes through Utc, so a stored
 * time and nowUtc are always compared in UTC. Refused and EmailResult turn server result codes
 * into the sender's wording, and fall back to generic text for unknown codes.
 */
using System;
using System.Globalization;
using ZensaVik.Contracts;

namespace ZensaVik.Core;

/// <summary>
/// Reissuing a code by phone for a send the sender has vouched for: the wording a
/// sender sees, and the offer rules that decide where the button shows up.
/// </summary>
public static class GiveCode
{
    /// <summary>The button's label.</summary>
    public const string Button = "Give them a code";

    /// <summary>The steps shown with the button, wherever it appears.</summary>
    public const string Steps =
        "Never give a code to the person who rang in. First:\r\n"
        + "1. End the call.\r\n"
        + "2. Call them back on a number from your own records, not the one they called from.\r\n"
        + "3. Confirm who they are from their record.";

    public const string CalledBackTick = "I called them back on a number from our records";
    public const string RecordsTick = "I confirmed who they are from our records";

    /// <summary>The email the caller gives, typed in while they're still on the line.</summary>
    public const string EmailLabel = "Email they give (optional, not kept)";

    /// <summary>Checks the typed address against the address the link was sent to.</summary>
    public const string EmailCheck = "Check";

    /// <summary>The number the sender called back on, kept on this PC.</summary>
    public const string NumberLabel = "Number you called (stays on this PC)";
    public const string NumberProblem = "That number doesn't look right. Check it, or leave it empty.";

    public const string Issue = "Issue code";
    public const string Cancel = "Cancel";

    /// <summary>End of the long wording: what the sender does with the code.</summary>
    public const string ReadOut = "Read this to them. It works for 3 hours, once.";

    /// <summary>The practice's own instruction for confirming who the caller is, or a
    /// general one when it has none.</summary>
    public static string RecordsPrompt(string practiceInstruction) =>
        CallerChecks.CleanInstruction(practiceInstruction)
            ?? "Confirm who they are from their record in your practice software (for example name, date of birth and address), as your privacy policy requires.";

    /// <summary>The sender's answer for a "match" or "no_match" result; anything else
    /// means the link has no address to check.</summary>
    public static string EmailResult(string result) => result switch
    {
        "match" => "Matches the address it was sent to.",
        "no_match" => "Doesn't match. Check who they are again before you give a code.",
        _ => "This link has no address to check.",
    };

    /// <summary>The button's rule for a transfer: active, not yet expired, and not one
    /// that needs photo ID.</summary>
    public static bool Offered(TransferSummary t, DateTime nowUtc) =>
        t.Status == "active" && Utc(t.ExpiresAt) > nowUtc && t.IdentityCheck != "photo_id";

    /// <summary>The button's rule for an activity item: a send that is waiting, opened,
    /// or whose email wasn't sent, and not yet expired.</summary>
    public static bool Offered(ActivityItem i, DateTime nowUtc)
    {
        // The or-patterns bind to Status alone, so this reads as IsSend and a Status of one of the
        // three values; any other status, such as a finished one, hides the button.
        var waiting = i.IsSend && i.Status is "waiting" or "opened" or "email_not_sent";
        return waiting && Utc(i.ExpiresAt) > nowUtc;
    }

    /// <summary>Both ticks, and a number only if it reads as one.</summary>
    public static bool CanIssue(bool calledBack, bool recordsChecked, string number) =>
        calledBack && recordsChecked
        && (string.IsNullOrWhiteSpace(number) || Mask(number) != null);

    /// <summary>What the call record keeps of a number: the first digits and the last
    /// three, the rest as x. Null when the text doesn't read as a number (letters, too
    /// few or too many digits, a + anywhere but first): the call record keeps nothing
    /// rather than a guess.</summary>
    public static string? Mask(string number)
    {
        // Null becomes empty and surrounding spaces are dropped first, so a null, blank or
        // over-30-character input returns null before any digit counting.
        var raw = (number ?? "").Trim();
        if (raw.Length == 0 || raw.Length > 30)
            return null;

        // 8-15 digits, with at most a leading + and the spaces, brackets, dashes
        // and dots people type. Anything else keeps nothing.
        var digits = raw.Count(char.IsAsciiDigit);
        // The 8 to 15 digit count includes the country code. For example, "12345" has too few
        // digits and returns null.
        if (digits is < 8 or > 15)
            return null;
        for (var i = 0; i < raw.Length; i++)
        {
            // Only digits and space, bracket, dash and dot pass untouched. A '+' passes only at
            // index 0, which is the first character after the trim, so "61+412..." is rejected.
            if (!char.IsAsciiDigit(raw[i]) && raw[i] is not (' ' or '(' or ')' or '-' or '.'))
            {
                if (raw[i] != '+' || i != 0)
                    return null;
            }
        }

        // A number starting with + shows 3 digits at the front, anything else 2,
        // and the last 3 always.
        var front = raw[0] == '+' ? 3 : 2;
        // The mask has the same length as the input, and separators keep their places. For
        // example, "+61 412 345 678" has 11 digits and front 3, so digits 1-3 and 9-11 stay and
        // the result is "+61 4xx xxx 678". "0412 345 678" gives "04xx xxx 678".
        var masked = new char[raw.Length];
        var seen = 0;
        for (var i = 0; i < raw.Length; i++)
        {
            if (!char.IsAsciiDigit(raw[i]))
            {
                masked[i] = raw[i];
                continue;
            }
            seen++;
            // A digit shows if it is among the first front digits or the last three (seen > digits
            // - 3). With 8 digits and front 3, only digits 4 and 5 become x.
            masked[i] = seen <= front || seen > digits - 3 ? raw[i] : 'x';
        }
        return new string(masked);
    }

    /// <summary>The code as the sender reads it: a six-character code in two halves.</summary>
    public static string Show(string code) =>
        code.Length == 6 ? code[..3] + " " + code[3..] : code;

    /// <summary>The countdown as words. Below an hour it's minutes and seconds.</summary>
    public static string Countdown(DateTime expiresAtUtc, DateTime nowUtc)
    {
        var left = Utc(expiresAtUtc) - nowUtc;
        // Exactly zero left also counts as run out.
        if (left <= TimeSpan.Zero)
            return "This code has run out. Give them a new one if they still need it.";
        // For example, 1h 5m 3s left gives "Works for 1:05:03 more." and 45m 7s gives "Works for
        // 45:07 more." Below an hour, TotalMinutes carries all the minutes.
        return left.TotalHours >= 1
            ? $"Works for {(int)left.TotalHours}:{left.Minutes:00}:{left.Seconds:00} more."
            : $"Works for {(int)left.TotalMinutes}:{left.Seconds:00} more.";
    }

    /// <summary>The call record's line: when the code was given, in Australian
    /// d/MM/yyyy h:mm tt on the device's local clock, and what was confirmed. The
    /// email result shows only alongside the records check.</summary>
    public static string RecordLine(
        DateTime givenAt, string? numberCalled = null,
        bool recordsChecked = false, bool? emailMatched = null)
    {
        // Only a UTC time is converted to local. Local and Unspecified values are formatted as
        // they stand, unlike the Utc helper, which treats Unspecified as UTC.
        var time = (givenAt.Kind == DateTimeKind.Utc ? givenAt.ToLocalTime() : givenAt)
            .ToString("d/MM/yyyy h:mm tt", CultureInfo.GetCultureInfo("en-AU"));
        // A blank or unreadable number masks to null, so the line falls back to the general
        // callback wording rather than showing what was typed.
        var masked = Mask(numberCalled);
        var how = masked != null ? " after calling back " + masked
            : " after calling them back on a number from our records";
        var records = recordsChecked ? " and confirming who they are from our records" : "";
        // The email result appears only when recordsChecked is true. With no email check (null),
        // nothing is added. For example, a checked record with emailMatched false ends "(email did
        // not match)".
        var email = recordsChecked && emailMatched == true ? " (email matched)"
            : recordsChecked && emailMatched == false ? " (email did not match)"
            : "";
        return $"Code given by phone at {time}{how}{records}{email}";
    }

    /// <summary>What a refusal means, one sentence per code the server can send;
    /// anything else keeps the server's own message.</summary>
    public static string Refused(CloudException ex) => ex.Code switch
    {
        "codes_issued" => "This link has had its 5 codes. Send a new link if they still can't open it.",
        "link_ended" => "This link has ended, so a code can't open it. Send a new link.",
        "read_only" => "Your practice's subscription has ended, so codes can't be given.",
        "callback_required" => "Call them back on a number from your own records, then tick the box.",
        "records_check_required" => "Confirm who they are from your records, then tick the box.",
        "email_check_unknown" => "Check their email again, or clear it and give the code without it.",
        "email_checks_used" => "This link has had its 5 email checks. Give the code without it if you've confirmed who they are.",
        _ => ex.Message,
    };

    /// <summary>
    /// Unspecified times are labelled UTC without shifting. Local times are converted, and UTC
    /// times are left unchanged. This keeps expiry checks from drifting by the device's time zone
    /// offset.
    /// </summary>
    private static DateTime Utc(DateTime t) =>
        t.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(t, DateTimeKind.Utc) : t.ToUniversalTime();
}
