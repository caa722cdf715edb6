/*
 * Three update trigger values; Startup is the zero default.
 */
namespace ZensaVik.Core.Updates;

public enum UpdateTrigger
{
    Startup,
    Daily,
    Menu,
}
