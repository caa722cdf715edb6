/*
 * Six practice types; Health is the zero default, Other last.
 */
namespace ZensaVik.Core;

public enum PracticeType
{
    Health,
    Legal,
    Accounting,
    Insurance,
    Investigation,
    Other,
}
