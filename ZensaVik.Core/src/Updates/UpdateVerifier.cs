/*
 * Decides whether a downloaded update may run, stopping at the first failed check: file length and
 * SHA-256 against the announced values, then an IAuthenticode report that must be trusted,
 * timestamped and signed by a subject whose single CN and single O both equal Publisher, then the
 * file's own version against the announced one. Each failure becomes a VerifyResult with one
 * readable reason.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace ZensaVik.Core.Updates;

/// <summary>Whether a downloaded update is really the file RENDABEX put up — Authenticode aside, its size and hash too.</summary>
public static class UpdateVerifier
{
    /// <summary>Whose signature counts: <c>CN == O</c> together, and that name exactly.</summary>
    public const string Publisher = "RENDABEX Technologies Pty Ltd";

    /// <summary>
    /// Hashing runs first, so the IAuthenticode only sees a file already matching the announced
    /// size and hash; its exceptions become failures naming just the type.
    /// </summary>
    public static VerifyResult Verify(string path, SemVersion version, long size, string sha256, IAuthenticode authenticode)
    {
        string? sized = SizeAndHash(path, size, sha256);
        if (sized is not null) return VerifyResult.Fail(sized);

        AuthenticodeResult sig;
        try { sig = authenticode.Check(path); }
        catch (Exception e) { return VerifyResult.Fail("the signature couldn't be checked: " + e.GetType().Name); }

        string? signed = SignatureProblem(sig);
        if (signed is not null) return VerifyResult.Fail(signed);
        return VersionCheck(sig.FileVersion, version);
    }

    public static VerifyResult Verify(string path, UpdateManifest m, IAuthenticode authenticode) =>
        Verify(path, m.Version, m.Size, m.Sha256, authenticode);

    /// <summary>
    /// Public so a SizeAndHash result can be compared with the missing-file reason.
    /// </summary>
    public const string Missing = "the download is missing";

    /// <summary>Its size and hash match what <paramref name="sha256"/> vouches for — null if they do, else why not.</summary>
    public static string? SizeAndHash(string path, long size, string sha256)
    {
        try
        {
            var info = new FileInfo(path);
            if (!info.Exists) return Missing;
            // Comparing length first means a wrongly sized file is never hashed.
            if (info.Length != size) return $"its size is {info.Length} bytes, not {size}";

            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 65536);
            string got = Convert.ToHexStringLower(SHA256.HashData(stream));
            // The hex is lowercase but compared ignoring case, so an upper-case manifest hash
            // still matches.
            return string.Equals(got, sha256, StringComparison.OrdinalIgnoreCase) ? null : "its SHA-256 doesn't match the manifest";
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // A file deleted after the Exists check lands here as FileNotFoundException; other
            // exception types propagate.
            return "the download couldn't be read: " + e.GetType().Name;
        }
    }

    /// <summary>What's wrong with a signature — null if it's fine.</summary>
    /// <remarks>Order: trust, then timestamp, then signer.</remarks>
    public static string? SignatureProblem(AuthenticodeResult sig)
    {
        // The unchecked cast shows a negative status unsigned: -1 prints as 0xFFFFFFFF.
        if (!sig.Trusted)
            return $"Windows doesn't trust its signature (0x{unchecked((uint)sig.Status):X8})";
        if (!sig.Timestamped)          // a signature without one stops working with the certificate
            return "its signature has no timestamp";
        if (sig.Signer is null)
            return "its signer couldn't be read";
        if (!IsPublisher(sig.Signer))
            return "it's signed by someone else: " + Clip(sig.Signer.Name);
        return null;
    }

    /// <summary>Whether the signer is the publisher, per its subject: <c>CN == O</c> together, and that name exactly.</summary>
    /// <remarks>
    /// Each RDN is its own check here, and each must hold the name exactly once.
    /// </remarks>
    public static bool IsPublisher(X500DistinguishedName subject)
    {
        var commonNames = new List<string>();
        var organisations = new List<string>();
        try
        {
            // Attributes other than CN and O are ignored, and RDN order doesn't affect the result.
            foreach (X500RelativeDistinguishedName rdn in subject.EnumerateRelativeDistinguishedNames(reversed: true))
            {
                // A multi-valued RDN isn't matched at all.
                if (rdn.HasMultipleElements) return false;
                Oid oid = rdn.GetSingleElementType();
                string? value = rdn.GetSingleElementValue();
                // A null value is kept as an empty entry, so it still counts and never equals
                // Publisher.
                if (oid.Value == CnOid) commonNames.Add(value ?? "");
                else if (oid.Value == OOid) organisations.Add(value ?? "");
            }
        }
        catch (CryptographicException)
        {
            return false;  // a DN the enumerator can't make sense of isn't one we can match — no publisher
        }
        // Each list must be exactly one ordinal match: a second CN fails even if it repeats the
        // name, and no O fails too.
        return commonNames is [Publisher] && organisations is [Publisher];
    }

    private const string CnOid = "2.5.4.3";
    private const string OOid = "2.5.4.10";

    /// <summary>
    /// The version inside the file has to be the version the index announced.
    /// </summary>
    public static VerifyResult VersionCheck(string? fileVersion, SemVersion expected)
    {
        if (string.IsNullOrWhiteSpace(fileVersion))
            return VerifyResult.Fail("it has no version number of its own");
        string text = fileVersion.Trim();
        int space = text.IndexOf(' ');  // "1.0.49.0 (abc)" — keep what's before the space
        if (space > 0) text = text[..space];

        // System.Version needs two to four numeric parts, so "1" or a five-part string fails.
        if (!System.Version.TryParse(text, out var file))
            return VerifyResult.Fail($"its file version ({Clip(fileVersion)}) can't be read");

        // Normalise to our three-part SemVersion.Core comparison
        var normalisedFile = SemVersion.From(file);
        bool agree = normalisedFile.Core == expected.Core;
        // Only Core decides; the message pairs the file's version with the expected Core's first
        // three parts.
        return agree ? new VerifyResult(true, null, false) : VerifyResult.Fail(
            $"its file version is {SemVersion.From(file)}, not {expected.Core.ToString(3)}");
    }

    /// <summary>
    /// A 200-character name becomes its first 120 characters plus "...".
    /// </summary>
    private static string Clip(string s) => s.Length <= 120 ? s : s[..120] + "...";
}
