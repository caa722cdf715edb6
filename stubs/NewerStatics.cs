/*
 * Stand-in for two static members newer .NET adds and net48 lacks, called by the given code
 * unchanged through C# 14 static extensions: DateTime.UnixEpoch and Path.IsPathFullyQualified
 * (Windows rules on Windows, a leading '/' elsewhere, as .NET decides it per platform).
 */
namespace System.IO
{
    public static class NewerPathStatics
    {
        extension(Path)
        {
            public static bool IsPathFullyQualified(string path)
            {
                if (path is null) throw new ArgumentNullException(nameof(path));
                if (Path.DirectorySeparatorChar == '/') return path.StartsWith("/", StringComparison.Ordinal);
                static bool Sep(char c) => c is '\\' or '/';
                // "\\server\share" and "\\?\..." are full paths; so is a drive letter, colon and separator.
                if (path.Length >= 2 && Sep(path[0]) && Sep(path[1])) return true;
                return path.Length >= 3 && path[1] == ':' && Sep(path[2])
                       && ((path[0] | 0x20) is >= 'a' and <= 'z');
            }
        }
    }
}

namespace System
{
    public static class NewerDateTimeStatics
    {
        extension(DateTime)
        {
            public static DateTime UnixEpoch => new(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        }
    }
}
