/*
 * Works out what a received or picked file really is from its content, as a portal type code
 * (RequestFileTypeCodes: pdf, jpeg, png, heic, tiff, docx, xlsx, xml, and the video codes), and
 * refuses it unless the request accepts that code. The stated name only settles which of a family
 * of look-alike formats it is (an MP4 and a MOV share one header). Pictures are recognised the way
 * FileTypes recognises them for sending; the consent and approval JSON of the records forms only
 * where the request takes them. Extension gives the file extension a type is saved with.
 */
using System.IO.Compression;
using ZensaVik.Contracts;

namespace ZensaVik.Core;

public static class RequestFileTypes
{
    /// <summary>What the content is, as a type code, and why it was refused; Problem is null when
    /// the file may be kept.</summary>
    public sealed record TypeCheck(string Type, string? Problem);

    /// <summary>How much of the start of a file is looked at.</summary>
    private const int HeaderBytes = 4096;

    /// <summary>
    /// Reads the content from the stream's current position and checks its type against
    /// <paramref name="allowed"/> (codes; "video" stands for every video code). The stream is left
    /// wherever the reading stopped, so callers rewind it.
    /// </summary>
    public static TypeCheck Check(Stream content, string name, IReadOnlyCollection<string> allowed)
    {
        long start = content.CanSeek ? content.Position : 0;
        byte[] header = new byte[HeaderBytes];
        int read = content.ReadAtLeast(header, header.Length, throwOnEndOfStream: false);
        if (read == 0) return new TypeCheck("", "It's empty, so it wasn't saved.");
        string? type = Sniff(header.AsSpan(0, read), name);
        if (type == "zip" && content.CanSeek)
        {
            content.Position = start;
            type = Office(content) ?? type;
        }
        if (type is null && content.CanSeek && header[0] == (byte)'{')
        {
            content.Position = start;
            type = Answers(content, allowed);
        }
        if (type is null)
            return new TypeCheck("", "It isn't a kind of file ZensaVik recognises, so it wasn't saved.");
        if (!RequestFileTypeCodes.Expand(allowed).Contains(type, StringComparer.OrdinalIgnoreCase))
            return new TypeCheck(type, $"It's a {type.ToUpperInvariant()} file, which this request doesn't take, so it wasn't saved.");
        return new TypeCheck(type, null);
    }

    /// <summary>The extension a file of this type is saved with, such as ".jpg" for "jpeg". A
    /// code that isn't a plain short word gives ".bin", so it can never steer a path.</summary>
    public static string Extension(string type) => type.ToLowerInvariant() switch
    {
        "jpeg" => ".jpg",
        "tiff" => ".tif",
        RecordsDocumentTypes.ConsentFileType or RecordsDocumentTypes.ApprovalFileType => ".json",
        var t when t.Length is > 0 and <= 10 && t.All(c => c is >= 'a' and <= 'z' or >= '0' and <= '9') => "." + t,
        _ => ".bin",
    };

    /// <summary>The type code the content shows, or null when it is nothing known.</summary>
    private static string? Sniff(ReadOnlySpan<byte> h, string name)
    {
        // As FileTypes.Check: the marker may sit anywhere in the first kilobyte.
        if (h[..Math.Min(h.Length, 1024)].IndexOf("%PDF-"u8) >= 0) return "pdf";
        if (h.StartsWith(new byte[] { 0x50, 0x4B, 0x03, 0x04 })) return "zip";
        switch (FileTypes.ImageType(h))
        {
            case ".jpg": return "jpeg";
            case ".png": return "png";
            case ".tif": return "tiff";
            case ".gif": return "gif";
            case ".bmp": return "bmp";
            case ".heic": return "heic";
        }
        if (Xml(h)) return RequestFileTypeCodes.Xml;
        return Video(h, Path.GetExtension(name).TrimStart('.').ToLowerInvariant());
    }

    /// <summary>An XML document: after any byte-order mark and white space, a declaration or an
    /// element.</summary>
    private static bool Xml(ReadOnlySpan<byte> h)
    {
        if (h.StartsWith(new byte[] { 0xEF, 0xBB, 0xBF })) h = h[3..];
        while (h.Length > 0 && h[0] is (byte)' ' or (byte)'\t' or (byte)'\r' or (byte)'\n') h = h[1..];
        return h.StartsWith("<?xml"u8) || (h.Length > 1 && h[0] == '<' && char.IsLetter((char)h[1]));
    }

    /// <summary>A video container or stream by its signature. Formats that share a signature are
    /// told apart by the stated extension when it names one of them.</summary>
    private static string? Video(ReadOnlySpan<byte> h, string stated)
    {
        string? Prefer(string type, params string[] family) => family.Contains(stated) ? stated : type;

        if (h.Length >= 12 && h[4..8].SequenceEqual("ftyp"u8))
            return h[8..12].SequenceEqual("qt  "u8) ? Prefer("mov", "mov", "mp4", "3gp")
                : h[8..10].SequenceEqual("3g"u8) ? Prefer("3gp", "3gp", "mp4", "mov")
                : Prefer("mp4", "mp4", "mov", "3gp");
        if (h.StartsWith(new byte[] { 0x1A, 0x45, 0xDF, 0xA3 }))
            return Prefer(h.IndexOf("webm"u8) >= 0 ? "webm" : "mkv", "mkv", "webm");
        if (h.Length >= 12 && h.StartsWith("RIFF"u8) && h[8..12].SequenceEqual("AVI "u8)) return "avi";
        if (h.StartsWith(new byte[] { 0x30, 0x26, 0xB2, 0x75, 0x8E, 0x66, 0xCF, 0x11 })) return "wmv";
        if (h.StartsWith(new byte[] { 0x00, 0x00, 0x01, 0xBA }) || h.StartsWith(new byte[] { 0x00, 0x00, 0x01, 0xB3 })) return "mpeg";
        if (h.StartsWith("FLV"u8)) return "flv";
        if (h.StartsWith("OggS"u8)) return "ogv";
        if (h.StartsWith("DHAV"u8)) return "dav";
        // Transport streams: 188-byte packets, or 192 with a 4-byte time code in front, each
        // starting with the sync byte 0x47.
        if (h.Length > 376 && h[0] == 0x47 && h[188] == 0x47 && h[376] == 0x47) return "ts";
        if (h.Length > 388 && h[4] == 0x47 && h[196] == 0x47 && h[388] == 0x47) return "m2ts";
        // A raw H.264 stream opens with a start code and its sequence parameter set.
        if ((h.StartsWith(new byte[] { 0x00, 0x00, 0x00, 0x01 }) && h.Length > 4 && (h[4] & 0x1F) == 7)
            || (h.StartsWith(new byte[] { 0x00, 0x00, 0x01 }) && h.Length > 3 && (h[3] & 0x1F) == 7)) return "h264";
        return null;
    }

    /// <summary>The records forms' own JSON, taken only where the request asks for it: a signed
    /// consent that RecordsConsentAnswers accepts, or a patient's approval answer.</summary>
    private static string? Answers(Stream content, IReadOnlyCollection<string> allowed)
    {
        if (allowed.Contains(RecordsDocumentTypes.ConsentFileType))
            return RecordsConsentAnswers.Parse(content).file is null ? null : RecordsDocumentTypes.ConsentFileType;
        if (!allowed.Contains(RecordsDocumentTypes.ApprovalFileType)) return null;
        try
        {
            return System.Text.Json.JsonSerializer.Deserialize<RecordsApprovalAnswer>(content,
                new System.Text.Json.JsonSerializerOptions(System.Text.Json.JsonSerializerDefaults.Web)) is { V: 1, Answer.Length: > 0 }
                ? RecordsDocumentTypes.ApprovalFileType : null;
        }
        catch (System.Text.Json.JsonException) { return null; }
    }

    /// <summary>Which Office document a zip is, by the parts inside it; null for any other zip.</summary>
    private static string? Office(Stream content)
    {
        try
        {
            using var zip = new ZipArchive(content, ZipArchiveMode.Read, leaveOpen: true);
            if (zip.GetEntry("[Content_Types].xml") is null) return null;
            if (zip.GetEntry("word/document.xml") is not null) return "docx";
            if (zip.GetEntry("xl/workbook.xml") is not null) return "xlsx";
            if (zip.GetEntry("ppt/presentation.xml") is not null) return "pptx";
            return null;
        }
        catch (InvalidDataException) { return null; }
    }
}
