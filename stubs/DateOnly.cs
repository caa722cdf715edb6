/*
 * Stand-in for .NET 6's System.DateOnly, which net48 lacks and no served package gives: a calendar
 * date kept as a DateTime at midnight, with the members the given code calls.
 */
using System.Globalization;

namespace System;

public readonly struct DateOnly : IComparable<DateOnly>, IEquatable<DateOnly>
{
    private readonly DateTime date;

    public DateOnly(int year, int month, int day) => date = new DateTime(year, month, day);

    private DateOnly(DateTime d) => date = d.Date;

    public static DateOnly FromDateTime(DateTime dateTime) => new(dateTime);

    public int Year => date.Year;
    public int Month => date.Month;
    public int Day => date.Day;
    public DayOfWeek DayOfWeek => date.DayOfWeek;
    public int DayNumber => (int)(date.Ticks / TimeSpan.TicksPerDay);

    public DateOnly AddDays(int days) => new(date.AddDays(days));
    public DateOnly AddMonths(int months) => new(date.AddMonths(months));
    public DateOnly AddYears(int years) => new(date.AddYears(years));

    public DateTime ToDateTime(TimeSpan time) => date + time;

    public static DateOnly ParseExact(string s, string format, IFormatProvider? provider) =>
        new(DateTime.ParseExact(s, format, provider));

    public static bool TryParseExact(string? s, string? format, IFormatProvider? provider, DateTimeStyles style, out DateOnly result) =>
        TryParseExact(s, format is null ? [] : [format], provider, style, out result);

    public static bool TryParseExact(string? s, string?[]? formats, IFormatProvider? provider, DateTimeStyles style, out DateOnly result)
    {
        result = default;
        if (s is null || formats is null || formats.Length == 0) return false;
        if (!DateTime.TryParseExact(s, formats!, provider, style, out var d) || d.TimeOfDay != TimeSpan.Zero) return false;
        result = new(d);
        return true;
    }

    /// <summary>
    /// .NET's DateOnly treats "o" and "r" as date-only formats and rejects time specifiers; this
    /// stub hands any format to DateTime, so "o" prints a midnight time and a time specifier prints
    /// zeros.
    /// </summary>
    public string ToString(string? format, IFormatProvider? provider) => date.ToString(format ?? "d", provider);
    public string ToString(string? format) => date.ToString(format ?? "d", CultureInfo.CurrentCulture);
    public override string ToString() => date.ToString("d", CultureInfo.CurrentCulture);

    public int CompareTo(DateOnly other) => date.CompareTo(other.date);
    public bool Equals(DateOnly other) => date == other.date;
    public override bool Equals(object? obj) => obj is DateOnly d && Equals(d);
    public override int GetHashCode() => date.GetHashCode();

    public static bool operator ==(DateOnly a, DateOnly b) => a.date == b.date;
    public static bool operator !=(DateOnly a, DateOnly b) => a.date != b.date;
    public static bool operator <(DateOnly a, DateOnly b) => a.date < b.date;
    public static bool operator >(DateOnly a, DateOnly b) => a.date > b.date;
    public static bool operator <=(DateOnly a, DateOnly b) => a.date <= b.date;
    public static bool operator >=(DateOnly a, DateOnly b) => a.date >= b.date;
}
