/*
 * Four file categories; Pdf is the zero default, Other the last.
 */
namespace ZensaVik.Core;

public enum FileKind
{
    Pdf,
    Office,
    Image,
    Other,
}
