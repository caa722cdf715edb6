/*
 * Keeps one acknowledgement of the privacy guide in a four-line text file and reads it back.
 * Record overwrites the file with the guide version, today's date, the typed name and the Windows
 * account. Current accepts the record only when the version matches and the date is within
 * ValidDays. Name returns the typed name whatever the record's age or version.
 */
namespace ZensaVik.Core;

using System;
using System.Globalization;
using System.IO;

/// <summary>Who has confirmed they have read the privacy guide, and how long ago.</summary>
/// <remarks>
/// This is the program recording that its duties were put where the staff could find them, not a
/// legal undertaking, so it is a date and a name rather than a signature. The name is whatever the
/// practice types in, because on a kiosk profile the Windows sign-in is nobody's name.
///
/// File: line 1 the guide version, line 2 the day read, line 3 the name, line 4 the Windows sign-in.
/// </remarks>
public sealed class PrivacyAck
{
    /// <summary>The guide's version; a record for another version does not count.</summary>
    public const string GuideVersion = "2026.12.07";

    /// <summary>Read this long ago, it counts again: policies turn over and people move on.</summary>
    private const int ValidDays = 365;

    private readonly string filePath;

    public PrivacyAck(string filePath) => this.filePath = filePath;

    /// <summary>Who read the guide and when, or null when it never has been, the record has gone,
    /// is for another version of the guide or is more than a year old.</summary>
    public string? Current(DateTime? today = null)
    {
        try
        {
            // Any failure, such as a missing file or a date that doesn't parse, lands in the catch
            // and gives null.
            var lines = File.ReadAllLines(filePath);
            // Only three lines are needed; the Windows sign-in on line four is never read back.
            if (lines.Length < 3 || lines[0] != GuideVersion) return null;
            var day = DateTime.ParseExact(lines[1], "yyyy-MM-dd", CultureInfo.InvariantCulture);
            // A record read 365 days ago still counts, since 365 is not over 365; at 366 days it
            // gives null.
            if (((today ?? DateTime.Today) - day).TotalDays > ValidDays) return null;
            // The typed name, then the day in the current culture with an abbreviated month.
            return $"{lines[2]}, {day:d MMM yyyy}";
        }
        catch { return null; }
    }

    /// <summary>The name recorded, or null when there is none.</summary>
    public string? Name()
    {
        try
        {
            var lines = File.ReadAllLines(filePath);
            // Unlike Current, no version or age check is made here.
            return lines.Length >= 3 ? lines[2] : null;
        }
        catch { return null; }
    }

    /// <summary>Record that the guide has been read, under this name.</summary>
    public void Record(string name)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(filePath)!);
        // Replaces any earlier record. The date uses the same invariant "yyyy-MM-dd" form that
        // Current parses with ParseExact.
        File.WriteAllLines(filePath, new[]
        {
            GuideVersion,
            DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            name,
            Environment.UserDomainName + "\\" + Environment.UserName,
        });
    }
}
