namespace ZensaVik.Contracts;

/// <summary>
/// Portable file-type codes the portal advertises per document type and
/// per request.
///
/// <c>Video</c> is a grouped code: <see cref="Expand" /> fans it out to the
/// full <see cref="VideoTypes" /> extension set, so the receiving agent
/// never has to know the group. <c>Xml</c> is a separate code that passes
/// through unchanged.
/// </summary>
public static class RequestFileTypeCodes
{
    /// <summary>The grouped video code (expands to
    /// <see cref="VideoTypes" />).</summary>
    public const string Video = "video";

    /// <summary>The <c>.xml</c> document code. Separate from
    /// <see cref="Video" />; it is not expanded.</summary>
    public const string Xml = "xml";

    /// <summary>The video extension set that <see cref="Video" />
    /// expands to.</summary>
    public static readonly IReadOnlyList<string> VideoTypes =
    [
        "mp4", "mov", "3gp", "avi", "mkv", "webm", "wmv", "mpeg", "ts",
        "m2ts", "flv", "ogv", "dav", "h264"
    ];

    /// <summary>
    /// Expands a requested type-code set to its extension set.
    /// <see cref="Video" /> fans out to <see cref="VideoTypes" />; every
    /// other code passes through verbatim. Duplicates are removed.
    /// </summary>
    public static string[] Expand(IEnumerable<string> types) =>
        types
            .SelectMany(t => t == Video ? VideoTypes : [t])
            .Distinct()
            .ToArray();
}
