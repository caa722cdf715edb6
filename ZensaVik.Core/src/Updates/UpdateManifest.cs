/*
 * Parses and checks the published update JSON into an UpdateManifest, and refuses the whole file
 * with a short reason when the text, the version or the exe entry is unusable. Parse caps length
 * and nesting and reads the version. It then has Package check the top-level url, sha256 and size
 * against the given UpdateSource. An optional msi object goes through the same check, but failing
 * it drops only the MSI. The published date and the notes are cleaned or skipped rather than
 * refused. AsMsi, FileName and Extension let a caller switch the same release to its MSI and name
 * the downloaded file.
 */
using System.Globalization;
using System.Text.Json;

namespace ZensaVik.Core.Updates;

/// <summary>The published file that names the newest version and where to fetch it.</summary>
public sealed record UpdateManifest(
    SemVersion Version,
    Uri Url,
    string Sha256,
    long Size,
    DateTimeOffset? Published,
    IReadOnlyList<string> Notes,
    UpdatePackage? Msi = null)
{
    /// <summary>The largest package accepted, in bytes.</summary>
    public const long MaxSize = 400L * 1024 * 1024;

    /// <summary>The longest manifest text accepted.</summary>
    public const int MaxBytes = 64 * 1024;

    public const int MaxNotes = 12;
    public const int MaxNoteLength = 200;

    /// <summary>Reads the manifest, or returns null and says why it was refused.</summary>
    public static UpdateManifest? Parse(string json, UpdateSource source, out string problem)
    {
        problem = "";
        if (string.IsNullOrWhiteSpace(json))
        {
            problem = "empty";
            return null;
        }
        // This compares the string's character count with MaxBytes (65,536).
        if (json.Length > MaxBytes)
        {
            problem = "too large";
            return null;
        }

        try
        {
            // Nesting deeper than 8 throws a JsonException, which is reported as "not JSON".
            using var document = JsonDocument.Parse(json, new JsonDocumentOptions { MaxDepth = 8 });
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                problem = "not an object";
                return null;
            }

            var version = SemVersion.Parse(Json.String(root, "version"));
            if (version is null)
            {
                problem = "no valid version";
                return null;
            }

            // The exe package's url, sha256 and size are top-level keys. On failure, problem
            // carries Package's reason, such as "url isn't an exe".
            var exe = Package(root, source, ".exe", out problem);
            if (exe is null) return null;

            // A broken MSI entry costs only the MSI, never the whole update.
            UpdatePackage? msi = null;
            // An "msi" value that is present but not an object is ignored without a warning.
            if (root.TryGetProperty("msi", out var msiElement) && msiElement.ValueKind == JsonValueKind.Object)
            {
                msi = Package(msiElement, source, ".msi", out var msiProblem);
                if (msi is null) Diag.Warn($"Update manifest: its MSI is left out: {msiProblem}.");
            }

            DateTimeOffset? published = null;
            var publishedText = Json.String(root, "published");
            // Text without an offset is taken as UTC. Unparseable text leaves Published null
            // instead of refusing the manifest.
            if (publishedText != null &&
                DateTimeOffset.TryParse(publishedText, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var when))
            {
                published = when;
            }

            return new UpdateManifest(version, exe.Url, exe.Sha256, exe.Size, published, ReadNotes(root), msi);
        }
        catch (JsonException)
        {
            problem = "not JSON";
            return null;
        }
    }

    private static UpdatePackage? Package(JsonElement element, UpdateSource source, string extension, out string problem)
    {
        problem = "";
        if (!Uri.TryCreate(Json.String(element, "url"), UriKind.Absolute, out var url))
        {
            problem = "no valid url";
            return null;
        }

        var urlProblem = source.UrlProblem(url, extension);
        if (urlProblem != null)
        {
            problem = "url " + urlProblem;
            return null;
        }

        // Surrounding whitespace is removed and the value lowercased, so uppercase hex is
        // accepted. A missing value becomes empty and fails the 64-character test.
        var sha256 = Json.String(element, "sha256")?.Trim().ToLowerInvariant() ?? "";
        if (sha256.Length != 64 || !sha256.All(Uri.IsHexDigit))
        {
            problem = "no valid sha256";
            return null;
        }

        // Size must be a JSON integer from 1 to MaxSize (419,430,400 bytes). For example, 1.5
        // fails TryGetInt64 and 0 fails the lower bound.
        if (!element.TryGetProperty("size", out var sizeElement) || sizeElement.ValueKind != JsonValueKind.Number ||
            !sizeElement.TryGetInt64(out var size) || size <= 0 || size > MaxSize)
        {
            problem = "no valid size";
            return null;
        }

        return new UpdatePackage(url, sha256, size);
    }

    /// <summary>The same release, pointed at its MSI, or null when none is published.</summary>
    public UpdateManifest? AsMsi =>
        Msi is { } msi ? this with { Url = msi.Url, Sha256 = msi.Sha256, Size = msi.Size, Msi = null } : null;

    private static List<string> ReadNotes(JsonElement root)
    {
        var notes = new List<string>();
        if (!root.TryGetProperty("notes", out var array) || array.ValueKind != JsonValueKind.Array) return notes;

        foreach (var item in array.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.String) continue;

            // Control characters are stripped before trimming, so a note made only of whitespace
            // and control characters is skipped.
            var note = new string((item.GetString() ?? "").Where(c => !char.IsControl(c)).ToArray()).Trim();
            if (note.Length == 0) continue;

            // A 250-character note keeps its first 197 characters, loses trailing spaces, and
            // gains "...", so it never exceeds 200.
            if (note.Length > MaxNoteLength)
                note = note.Substring(0, MaxNoteLength - 3).TrimEnd() + "...";
            notes.Add(note);
            // Only kept notes count toward the cap of 12, so skipped items don't use up slots.
            if (notes.Count == MaxNotes) break;
        }
        return notes;
    }

    public string FileName => $"ZensaVik-v{Version}{Extension}";

    /// <summary>
    /// Any path not ending in ".msi" is treated as ".exe".
    /// </summary>
    public string Extension =>
        Url.AbsolutePath.EndsWith(".msi", StringComparison.OrdinalIgnoreCase) ? ".msi" : ".exe";
}
