/*
 * Single-method seam that reports a file's signature findings for a path.
 */
namespace ZensaVik.Core.Updates;

public interface IAuthenticode
{
    AuthenticodeResult Check(string path);
}
