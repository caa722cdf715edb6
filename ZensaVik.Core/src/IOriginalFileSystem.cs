/*
 * Optional (long, DateTime) stat, drive kind and lock state per path.
 */
namespace ZensaVik.Core;

public interface IOriginalFileSystem
{
    (long Size, DateTime Modification)? Stat(string path);
    DriveKind Drive(string path);
    FileLock Lock(string path);
}
