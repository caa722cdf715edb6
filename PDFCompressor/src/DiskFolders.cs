/*
 * The real disk behind IFolders: whether a folder is there, and making it with any missing parents.
 * Failures come out as the IO or access exceptions the disk gives.
 */
using ZensaVik.Core;

namespace PDFCompressor;

/// <summary>Folders on this PC's disk.</summary>
internal sealed class DiskFolders : IFolders
{
    public bool Exists(string folder) => Directory.Exists(folder);

    public void Create(string folder) => Directory.CreateDirectory(folder);
}
