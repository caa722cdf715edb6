/*
 * Five machine update actions, from Off (zero default) to Install.
 */
namespace ZensaVik.Core.Updates;

public enum MachineUpdateAction
{
    Off,
    UpToDate,
    Wait,
    CloseThenInstall,
    Install,
}
