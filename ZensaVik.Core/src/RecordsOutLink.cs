using System;
using System.Buffers.Text;
using System.Linq;

namespace ZensaVik.Core;

/// <summary>
///     A link to a package of records sent out: the public id in the path, and the
///     key hash and the package key in the fragment.
///     `zensavik:records-out/…` for the app, or the https URL on the get host.
/// </summary>
public sealed record RecordsOutLink(string PublicId, string KeyHash, string PackageKey)
{
    public const string Verb = "records-out";

    public byte[] KeyHashBytes => Base64Url.DecodeFromChars(KeyHash.AsSpan());
    public byte[] PackageKeyBytes => Base64Url.DecodeFromChars(PackageKey.AsSpan());

    /// <summary>The web form of the link.</summary>
    public string Https(string getUrl) => $"{getUrl.TrimEnd('/')}/u/{PublicId}#{KeyHash}.{PackageKey}";

    /// <summary>The app form of the link, with the app's own scheme.</summary>
    public string App() => $"zensavik:{Verb}/{PublicId}#{KeyHash}.{PackageKey}";

    /// <summary>
    ///     Accepts either form. Null when anything is wrong with it: each half of the key
    ///     must be exactly 32 bytes and the id must be in the fixed alphabet.
    /// </summary>
    public static RecordsOutLink? Parse(string? text, string getHost = "get.records-portal.example")
    {
        var raw = (text ?? "").Trim();
        string path;
        if (raw.StartsWith($"zensavik:{Verb}/", StringComparison.OrdinalIgnoreCase))
        {
            // zensavik: is opaque, so `zensavik:records-out//p/x` has
            // authority "/p", not a domain.
            path = raw[("zensavik".Length + Verb.Length + 2)..];
        }
        else if (Uri.TryCreate(raw, UriKind.Absolute, out var u)
                 && u.Scheme == Uri.UriSchemeHttps
                 && string.Equals(u.Host, getHost, StringComparison.OrdinalIgnoreCase)
                 && u.AbsolutePath.StartsWith("/u/", StringComparison.Ordinal))
        {
            path = u.AbsolutePath[3..] + u.Fragment;
        }
        else
        {
            return null;
        }

        var hash = path.IndexOf('#');
        if (hash < 0)
            return null;
        var id = path[..hash];
        var two = path[(hash + 1)..].Split('.');
        if (id.Length != 22 || !id.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_')
            || two.Length != 2 || !Is32(two[0]) || !Is32(two[1]))
            return null;
        return new RecordsOutLink(id, two[0], two[1]);
    }

    private static bool Is32(string s)
    {
        // The cheap check before the decode: a string of the wrong length is not worth a buffer.
        if (s.Length != 43)
            return false;
        try
        {
            return Base64Url.DecodeFromChars(s.AsSpan()).Length == 32;
        }
        catch (FormatException)
        {
            return false;
        }
    }
}
