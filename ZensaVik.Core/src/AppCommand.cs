/*
 * Three app commands, Run being the default zero value.
 */
namespace ZensaVik.Core;

public enum AppCommand
{
    Run,
    Install,
    Uninstall,
}
