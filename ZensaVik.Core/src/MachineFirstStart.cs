/*
 * Five first-start results; AlreadyDone is the zero default.
 */
namespace ZensaVik.Core;

public enum MachineFirstStart
{
    AlreadyDone,
    TookOver,
    StartsWithWindows,
    Plain,
    Busy,
}
