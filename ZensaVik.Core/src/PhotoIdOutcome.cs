/*
 * Six photo-ID check outcomes; Match is the zero default.
 */
namespace ZensaVik.Core;

public enum PhotoIdOutcome
{
    Match,
    CheckByPhone,
    WrongPerson,
    BothDiffer,
    NeedRecord,
    NotRead,
}
