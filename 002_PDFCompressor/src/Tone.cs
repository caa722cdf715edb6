namespace PDFCompressor;

/// <summary>Semantic colors.</summary>
internal enum Tone
{
    /// <summary>
    /// Grey is listed first, so default(Tone) is Grey.
    /// </summary>
    Grey,
    Blue,
    Amber,
    Green,
    Red,
}
