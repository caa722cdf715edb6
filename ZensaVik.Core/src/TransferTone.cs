/*
 * Five transfer colour tones; Grey is the zero default.
 */
namespace ZensaVik.Core;

public enum TransferTone
{
    Grey,
    Blue,
    Amber,
    Green,
    Red,
}
