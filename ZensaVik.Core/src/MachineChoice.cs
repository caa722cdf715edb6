/*
 * Two machine choices: OpenMachine (zero default) or RunHere.
 */
namespace ZensaVik.Core;

public enum MachineChoice
{
    OpenMachine,
    RunHere,
}
