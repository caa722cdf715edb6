/*
 * Four replies to a close request; NotRunning is the default.
 */
namespace ZensaVik.Core;

public enum CloseAnswer
{
    NotRunning,
    Closed,
    Busy,
    NoAnswer,
}
