/*
 * Four auto-send actions for records; None is the zero default.
 */
namespace ZensaVik.Core;

public enum RecordsAutoSendAction
{
    None,
    Wait,
    Send,
    Stop,
}
