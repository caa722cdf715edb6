/*
 * Three PDF font styles: Regular (default), Bold and Mono.
 */
namespace ZensaVik.Core;

public enum PdfFont
{
    Regular,
    Bold,
    Mono,
}
