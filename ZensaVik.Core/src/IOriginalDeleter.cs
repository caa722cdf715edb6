/*
 * Deletes a file by path and returns a DeleteOutcome.
 */
namespace ZensaVik.Core;

public interface IOriginalDeleter
{
    DeleteOutcome Delete(string path);
}
