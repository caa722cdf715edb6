/*
 * Turns typed date-of-birth text into a DateOnly and back into forms for display. Parse collapses
 * spaces, tries each fixed format in turn and takes the first that reads, then fixes the century
 * of a two-digit year against today. Mask puts slashes into digit-only input as it is typed.
 */
using System.Globalization;

namespace ZensaVik.Core;

/// <summary>
/// Reading and writing a date of birth: what someone types into the sender's form,
/// and what a receiving match program settles on. Nothing else. Anything it cannot read
/// is none at all rather than a guess, because a wrong date is worse than a missing
/// one in a matching program.
/// </summary>
public static class DateOfBirth
{
    // Tried in this order, so Australian dates (day first) win over US ones.
    private static readonly string[] Formats =
    [
        "d/M/yyyy", "d/M/yy", "d-M-yyyy", "d-M-yy", "d.M.yyyy", "d.M.yy", "d M yyyy", "d M yy",
        "ddMMyyyy", "ddMMyy", "d MMM yyyy", "d MMMM yyyy", "d MMM yy", "d-MMM-yyyy", "yyyy-MM-dd"
    ];

    public static DateOnly? Parse(string? text, DateOnly today)
    {
        // Runs of spaces become one, so "12  March 1968" still matches "d MMMM yyyy".
        var t = string.Join(" ", (text ?? "").Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries));
        if (t.Length == 0) return null;
        foreach (var f in Formats)
        {
            if (!DateOnly.TryParseExact(t, f, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)) continue;
            if (!f.Contains("yyyy"))
            {
                // The century comes from today, not from the parser: for "12/3/68", 2068 is later
                // than today's year, so it becomes 1968, and the day is kept within that month's
                // length in the chosen year.
                var year = 2000 + d.Year % 100;
                d = new DateOnly(year > today.Year ? year - 100 : year, d.Month,
                    Math.Min(d.Day, DateTime.DaysInMonth(year > today.Year ? year - 100 : year, d.Month)));
            }
            // A future date or one before 1900 gives null straight away rather than trying a later
            // format.
            return d > today || d.Year < 1900 ? null : d;
        }
        return null;
    }

    /// <summary>"12 March 1968". For a form or a card written by hand, where nobody mistakes it for the other way around.</summary>
    public static string Text(DateOnly d) => d.ToString("d MMMM yyyy", CultureInfo.InvariantCulture);

    /// <summary>
    /// As it is typed, so the slashes that go with it. What is there is kept as it
    /// is; a slash is only put in where a date needs one, and not when it has one.
    /// "11081968" becomes "11/08/1968".
    /// </summary>
    public static string Mask(string? text)
    {
        var t = text ?? "";
        if (t.Length == 0 || !t.All(c => char.IsDigit(c) || c == '/')) return t;
        for (var i = 0; i < t.Length; i++)
            if (t[i] == '/' && i != 2 && i != 5) return t;
        var digits = new string(t.Where(char.IsDigit).ToArray());
        if (digits.Length > 8) return t; // too long to be one date, so it stays as typed
        // "110819" becomes "11/08/19"; two digits or fewer get no slash.
        return digits.Length <= 2 ? digits
            : digits.Length <= 4 ? $"{digits[..2]}/{digits[2..]}"
            : $"{digits[..2]}/{digits[2..4]}/{digits[4..]}";
    }
}
