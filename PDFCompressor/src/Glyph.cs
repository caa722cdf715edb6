/*
 * Icon codes held as one-character strings, for use as a control's text in an icon font. They sit
 * in the Unicode private use area, so they show as icons only when the control uses Segoe Fluent
 * Icons or Segoe MDL2 Assets.
 */
namespace PDFCompressor;

/// <summary>
/// Segoe Fluent Icons / Segoe MDL2 Assets glyph codes, the system-standard icon
/// font on Windows.
/// </summary>
internal static class Glyph
{
    public const string Upload   = "\uE898";
    public const string Document = "\uE8A5";
    public const string Photo    = "\uE8B9";
    public const string Package  = "\uE7B8";
    public const string Lock     = "\uE72E";
    public const string Close    = "\uE711";
    public const string Check    = "\uE73E";
    public const string Info     = "\uE946";
    public const string Mail     = "\uE715";
    public const string Arrow    = "\uE72A";

    public const string Message  = "\uE8BD";
    public const string Chat     = "\uE8F2"; // speech bubble
    public const string Phone    = "\uE717"; // phone
    public const string People   = "\uE716"; // contacts / people
    public const string Warning  = "\uE7BA"; // caution glyph
    public const string Send     = "\uE724"; // outbound send
    public const string Download = "\uE896"; // download, inverse of Upload
    public const string Shield   = "\uEA18"; // trust / account shield
    public const string Help     = "\uE897";
    public const string Reply    = "\uE8CA";
    /// <summary>
    /// Blocked uses the same code as Close, so the two show the same icon.
    /// </summary>
    public const string Blocked  = "\uE711";
    public const string Delete   = "\uE74D";  // trash can
}
