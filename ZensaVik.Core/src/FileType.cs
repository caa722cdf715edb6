/*
 * Decides whether a file may be sent and what kind it is. Programs are refused by extension before
 * the file is touched. Missing and empty files are refused next. Otherwise the first 1024 bytes
 * are read and the content must agree with the extension. A Problem is only set for programs,
 * missing files and empty files. Mismatches come back as "Other file" without a Problem.
 */
namespace ZensaVik.Core;

public sealed record FileCheck(FileKind Kind, string Description, string? Problem = null);

public static class FileTypes
{
    // file types that run something. sending them on would be an easy way to get a
    // virus in with it, so they never get as far as the sender
    private static readonly HashSet<string> Programs = new(new[]
    {
        ".exe", ".com", ".bat", ".cmd", ".msi", ".msp", ".scr", ".pif", ".cpl", ".lnk", ".hta",
        ".reg", ".jar", ".js", ".jse", ".vbs", ".vbe", ".vb", ".wsf", ".wsh", ".ps1", ".psm1",
        ".msc", ".scf", ".url", ".chm", ".appref-ms", ".application", ".settingcontent-ms", ".gadget"
    }, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// GetExtension takes only the last extension, so "report.pdf.exe" gives ".exe".
    /// </summary>
    public static bool IsProgram(string path) => Programs.Contains(Path.GetExtension(path));

    // Word, Excel and PowerPoint all save as a zip of XML. ".docx" on its own could be
    // anything, so for that shape it's the inside that says which one it is.
    private static readonly Dictionary<string, string> OfficeApps = new(StringComparer.OrdinalIgnoreCase)
    {
        [".docx"] = "Word", [".docm"] = "Word",
        [".xlsx"] = "Excel", [".xlsm"] = "Excel",
        [".pptx"] = "PowerPoint", [".pptm"] = "PowerPoint"
    };

    private static ReadOnlySpan<byte> Cfb => [0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1];
    private static ReadOnlySpan<byte> ZipHeader => [0x50, 0x4B, 0x03, 0x04];

    /// <summary>
    /// Returns null for any extension not in the table.
    /// </summary>
    public static string? OfficeApp(string path) => OfficeApps.GetValueOrDefault(Path.GetExtension(path));

    public static FileCheck Check(string path)
    {
        // Trailing dots and spaces are trimmed before the program test, so "x.exe." still counts
        // as ".exe".
        string extension = Path.GetExtension(path).ToLowerInvariant();
        // .pdf.exe is the trick: it's right at the end whatever the real extension is
        if (IsProgram(path.TrimEnd('.', ' ')))
            return new FileCheck(FileKind.Other, "Program", "programs and scripts can't be sent.");

        var file = new FileInfo(path);
        if (!file.Exists) return new FileCheck(FileKind.Other, "Missing", "the file can't be found.");
        if (file.Length == 0) return new FileCheck(FileKind.Other, "Empty", "the file is empty.");

        // The stream may hold fewer than 1024 bytes. ReadAtLeast then returns what it got without
        // throwing. Trimming to that count keeps the zero padding out of the prefix checks.
        byte[] header = new byte[1024];
        int read;
        using (var stream = File.OpenRead(path)) read = stream.ReadAtLeast(header, header.Length, throwOnEndOfStream: false);
        header = header.AsSpan()[..read].ToArray();

        // This runs before the PDF test, so a ".pdf" starting with these bytes is reported as
        // "Older Office file".
        if (header.AsSpan().StartsWith(Cfb))
        {
            string? app = OfficeApp(path);
            return app is null
                ? new FileCheck(FileKind.Other, "Older Office file")
                : new FileCheck(FileKind.Office, app);
        }
        if (extension == ".pdf")
        {
            // The marker may appear anywhere in the bytes read, not only at the start.
            return header.AsSpan().IndexOf("%PDF-"u8) < 0
                ? new FileCheck(FileKind.Other, "Other file")
                : new FileCheck(FileKind.Pdf, "PDF");
        }

        string? modern = OfficeApp(path);
        if (modern is not null)
        {
            // Both the zip header and the content types entry are required, so a renamed plain zip
            // is rejected.
            if (!header.AsSpan().StartsWith(ZipHeader) || !HasContentTypes(path))
                return new FileCheck(FileKind.Other, "Other file");
            return new FileCheck(FileKind.Office, modern);
        }

        string? image = ImageType(header);
        // Either a HEIC extension or HEIC content is enough here, so the two are not required to
        // agree.
        if (image == ".heic" || extension is ".heic" or ".heif")
            return new FileCheck(FileKind.Image, "iPhone photo (HEIC)");
        // Maps the alternate spellings, so a ".jpeg" file that starts like a JPEG matches ".jpg".
        string wanted = extension switch { ".jpeg" => ".jpg", ".tiff" => ".tif", _ => extension };
        return image is not null && image == wanted
            ? new FileCheck(FileKind.Image, "Photo or scan")
            : new FileCheck(FileKind.Other, "Other file");
    }

    internal static string? ImageType(ReadOnlySpan<byte> h)
    {
        if (h.StartsWith(new byte[] { 0xFF, 0xD8, 0xFF })) return ".jpg";
        if (h.StartsWith(new byte[] { 0x89, 0x50, 0x4E, 0x47 })) return ".png";
        if (h.StartsWith("II*\0"u8) || h.StartsWith("MM\0*"u8)) return ".tif";
        if (h.StartsWith("GIF8"u8)) return ".gif";
        if (h.StartsWith("BM"u8)) return ".bmp";
        // HEIC is ISO-BMFF: a box at the start whose first four bytes are the box length,
        // then "ftyp" and the brand.
        return h.Length >= 12 && h[4..8].SequenceEqual("ftyp"u8)
            && (h[8..12].SequenceEqual("heic"u8) || h[8..12].SequenceEqual("heix"u8)
                || h[8..12].SequenceEqual("mif1"u8) || h[8..12].SequenceEqual("msf1"u8))
            ? ".heic" : null;
    }

    // A Word document that opened but has no content types in it isn't one
    private static bool HasContentTypes(string path)
    {
        try
        {
            // Opens the whole file as a zip. Only InvalidDataException is caught, so other read
            // errors reach the caller.
            using var zip = System.IO.Compression.ZipFile.OpenRead(path);
            return zip.GetEntry("[Content_Types].xml") is not null;
        }
        catch (InvalidDataException) { return false; }
    }
}
