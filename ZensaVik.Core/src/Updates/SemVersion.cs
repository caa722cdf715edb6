/*
 * A release version as the manifest and the update state write it: three numbers and an optional
 * pre-release part, "1.4.2" or "1.5.0-beta.2" (build metadata after "+" is read and dropped).
 * Versions order as semantic versioning orders them: numbers numerically, a pre-release below its
 * release, and pre-release parts one by one, numeric parts below words. ToString writes the form
 * Parse reads, so a stored version reads back equal.
 */
namespace ZensaVik.Core.Updates;

public sealed class SemVersion : IComparable<SemVersion>, IEquatable<SemVersion>
{
    private readonly string[] pre;

    private SemVersion(Version core, string[] pre)
    {
        Core = core;
        this.pre = pre;
    }

    /// <summary>The three numbers, as a three-part Version.</summary>
    public Version Core { get; }

    public bool IsPreRelease => pre.Length > 0;

    /// <summary>"1.2.3" or "1.2.3-rc.1", with an optional leading "v"; null for anything else.</summary>
    public static SemVersion? Parse(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        string s = text!.Trim();
        if (s[0] is 'v' or 'V') s = s[1..];
        int plus = s.IndexOf('+');
        if (plus >= 0)
        {
            if (!Identifiers(s[(plus + 1)..], out _)) return null;
            s = s[..plus];
        }
        int dash = s.IndexOf('-');
        string[] pre = [];
        if (dash >= 0)
        {
            if (!Identifiers(s[(dash + 1)..], out pre)) return null;
            // A numeric part with a leading zero is not a number semantic versioning allows.
            if (pre.Any(p => p.All(char.IsDigit) && p.Length > 1 && p[0] == '0')) return null;
            s = s[..dash];
        }
        var parts = s.Split('.');
        if (parts.Length != 3) return null;
        var numbers = new int[3];
        for (int i = 0; i < 3; i++)
        {
            if (parts[i].Length == 0 || !parts[i].All(c => c is >= '0' and <= '9') || (parts[i].Length > 1 && parts[i][0] == '0')
                || !int.TryParse(parts[i], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out numbers[i]))
                return null;
        }
        return new SemVersion(new Version(numbers[0], numbers[1], numbers[2]), pre);
    }

    /// <summary>A release version from a file or assembly version; a fourth part is dropped.</summary>
    public static SemVersion From(Version version) =>
        new(new Version(Math.Max(0, version.Major), Math.Max(0, version.Minor), Math.Max(0, version.Build)), []);

    /// <summary>Dot-separated parts of letters, digits and hyphens, none empty.</summary>
    private static bool Identifiers(string text, out string[] parts)
    {
        parts = text.Split('.');
        return parts.All(p => p.Length > 0 && p.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'z' or >= 'A' and <= 'Z' or '-'));
    }

    public int CompareTo(SemVersion? other)
    {
        if (other is null) return 1;
        int core = Core.CompareTo(other.Core);
        if (core != 0) return core;
        // A release is above any of its pre-releases.
        if (pre.Length == 0 || other.pre.Length == 0) return other.pre.Length.CompareTo(pre.Length);
        for (int i = 0; i < Math.Min(pre.Length, other.pre.Length); i++)
        {
            int c = ComparePart(pre[i], other.pre[i]);
            if (c != 0) return c;
        }
        return pre.Length.CompareTo(other.pre.Length);
    }

    /// <summary>Numbers by value and below words; words by their characters.</summary>
    private static int ComparePart(string a, string b)
    {
        bool an = a.All(char.IsDigit), bn = b.All(char.IsDigit);
        if (an && bn) return a.Length != b.Length ? a.Length.CompareTo(b.Length) : string.CompareOrdinal(a, b);
        if (an != bn) return an ? -1 : 1;
        return string.CompareOrdinal(a, b);
    }

    public bool Equals(SemVersion? other) => other is not null && CompareTo(other) == 0;
    public override bool Equals(object? obj) => Equals(obj as SemVersion);
    public override int GetHashCode() => Core.GetHashCode() ^ string.Join(".", pre).GetHashCode();

    public override string ToString() => Core.ToString(3) + (pre.Length > 0 ? "-" + string.Join(".", pre) : "");

    public static bool operator ==(SemVersion? a, SemVersion? b) => a is null ? b is null : a.Equals(b);
    public static bool operator !=(SemVersion? a, SemVersion? b) => !(a == b);
    public static bool operator <(SemVersion a, SemVersion b) => a.CompareTo(b) < 0;
    public static bool operator >(SemVersion a, SemVersion b) => a.CompareTo(b) > 0;
}
