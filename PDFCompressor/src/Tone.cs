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
    /// <summary>A badge's own colour, apart from the states above.</summary>
    Teal,
    /// <summary>Dark blue, set beside Blue where two kinds need telling apart.</summary>
    Navy,
    // Names the screens also use for the same colours.
    Good = Green, Success = Green, Bad = Red, Warn = Amber, Warning = Amber,
    Neutral = Grey, Calm = Grey, Info = Blue,
}
