/*
 * A folder plus Scan and SaveFromInternet, each returning a string.
 */
namespace ZensaVik.Core;

public interface IReceivedFiles
{
    string Folder { get; }
    string Scan(byte[] content, string name);
    string SaveFromInternet(string path, string source);
}
