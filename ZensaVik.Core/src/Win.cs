/*
 * Windows path helpers that behave the same whatever system the code runs on: paths are joined
 * with a backslash, either slash counts as a separator, and names compare without regard to case,
 * as Windows compares them.
 */
namespace ZensaVik.Core;

public static class Win
{
    /// <summary>Whether two paths name the same place. Trailing separators don't count, and null
    /// is never the same as anything.</summary>
    public static bool Same(string? a, string b) =>
        a is not null && string.Equals(Normal(a), Normal(b), StringComparison.OrdinalIgnoreCase);

    /// <summary>A name or relative path inside a folder, joined with one backslash.</summary>
    public static string Join(string folder, string name) =>
        folder.TrimEnd('\\', '/') + @"\" + name.TrimStart('\\', '/');

    /// <summary>The folder a path sits in, or null when it has no separator.</summary>
    public static string? Folder(string path)
    {
        string p = Normal(path);
        int i = p.LastIndexOf('\\');
        return i < 0 ? null : p[..i];
    }

    private static string Normal(string p) => p.Replace('/', '\\').TrimEnd('\\');
}
