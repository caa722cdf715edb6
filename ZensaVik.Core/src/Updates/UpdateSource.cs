/*
 * Confines where the updater may read its manifest and fetch packages from. From turns an optional
 * override into either the shared Production instance or a test source, and reports through
 * problem when it rejects an override. Allowed is the scheme check that both From and UrlProblem
 * apply first. UrlProblem then accepts a package only on the default HTTPS port of DownloadsHost
 * under /windows/, or, for a test source, on the manifest's own host and port. Anything else gets
 * a short reason that callers prefix and report.
 */
namespace ZensaVik.Core.Updates;

/// <summary>
/// Where updates are allowed to come from, and the blessed test hook for them.
///
/// Everything the app downloads is verified against a SHA-256 hash, but the hash arrives in the
/// SAME file as the address. A compromised download account could therefore point the manifest
/// at anything - `file://`, a UNC path, another site - with a matching hash, and a naive updater
/// would run it. So the updater is confined to fetching from ONE host, and treats anything else as
/// malformed. That allow-list is a security boundary, not just config: the test hook can never
/// widen it for production, only retarget the manifest URL, and only to https or a loopback host.
/// </summary>
public sealed class UpdateSource
{
    /// <summary>The only host any update package or manifest may point at.</summary>
    public const string DownloadsHost = "downloads.vendor.example";

    /// <summary>Where the app asks for the file that names the newest version.</summary>
    public const string DefaultManifestUrl = "https://downloads.vendor.example/windows/latest.json";

    /// <summary>The download page.</summary>
    public const string DownloadPage = "https://www.vendor.example/download/";

    /// <summary>
    /// Private, so Production and From are the only ways to get an instance.
    /// </summary>
    private UpdateSource(Uri manifest, bool test)
    {
        ManifestUrl = manifest;
        IsTest = test;
    }

    public static readonly UpdateSource Production = new(new Uri(DefaultManifestUrl), false);

    /// <summary>The URL the app reads its update list from.</summary>
    public Uri ManifestUrl { get; }

    /// <summary>True when a test override is in use, not the real download host.</summary>
    public bool IsTest { get; }

    /// <summary>
    /// Builds the source for a run. A blank override means production; a parseable but
    /// disallowed one is ignored the same way, so a typo can't silently point updates anywhere.
    /// </summary>
    public static UpdateSource From(string? testUrl, out string? problem)
    {
        problem = null;
        // A null, empty or all-whitespace override gives Production with problem left null, so
        // callers see nothing to report.
        if (string.IsNullOrWhiteSpace(testUrl)) return Production;

        // Text that parses but fails Allowed, such as an ftp address or http to a remote host,
        // falls back to Production just like unparseable text.
        if (!Uri.TryCreate(testUrl.Trim(), UriKind.Absolute, out var url) || !Allowed(url))
        {
            problem = "the test update address isn't https (or http to this PC), so it's ignored";
            return Production;
        }
        return new UpdateSource(url, true);
    }

    /// <summary>
    /// https anywhere, or plain http only on this machine. No credentials embedded, so a URL
    /// can't smuggle a fake host name in front of an "@" past the host check.
    /// </summary>
    private static bool Allowed(Uri u) =>
        string.IsNullOrEmpty(u.UserInfo) &&
        (u.Scheme == Uri.UriSchemeHttps || (u.Scheme == Uri.UriSchemeHttp && u.IsLoopback));

    /// <summary>
    /// Why a download URL is unacceptable, or null if it's ours to fetch.
    /// Production: only exact HTTPS on-host paths under /windows/. The test hook may additionally
    /// point its package at the SAME host/port as its manifest, so the whole download path can run.
    /// </summary>
    public string? UrlProblem(Uri url, string extension = ".exe")
    {
        if (!Allowed(url)) return "isn't https";
        if (!url.AbsolutePath.EndsWith(extension, StringComparison.OrdinalIgnoreCase))
            return extension == ".msi" ? "isn't an MSI" : "isn't an exe";

        // The path test is ordinal and case-sensitive, so "/Windows/" is refused, and a port such
        // as 8443 is refused even on the right host.
        if (url.Scheme == Uri.UriSchemeHttps && url.IsDefaultPort &&
            string.Equals(url.Host, DownloadsHost, StringComparison.OrdinalIgnoreCase) &&
            url.AbsolutePath.StartsWith("/windows/", StringComparison.Ordinal))
        {
            return null;
        }

        if (IsTest && string.Equals(url.Host, ManifestUrl.Host, StringComparison.OrdinalIgnoreCase) &&
            url.Port == ManifestUrl.Port)
        {
            return null;
        }

        return "isn't on downloads.vendor.example";
    }
}
