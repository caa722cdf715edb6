/*
 * Three automatic-update settings; Off, as value zero, is the default.
 */
namespace ZensaVik.Core.Updates;

public enum AutoUpdateMode
{
    Off,
    On,
    NotifyOnly,
}
