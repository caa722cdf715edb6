/*
 * Asks a running app to close, returning a CloseAnswer.
 */
namespace ZensaVik.Core;

public interface IRunningApp
{
    CloseAnswer AskToClose();
}
