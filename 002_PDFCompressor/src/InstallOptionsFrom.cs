/*
 * The install choices a command line gives: --install sets up a desktop shortcut and starting with
 * Windows unless it is told not to. InstallOptions lives in Core, which can't see the program's
 * AppCommandLine, so this member sits here.
 */
using ZensaVik.Core;

namespace PDFCompressor;

internal static class InstallOptionsFrom
{
    extension(InstallOptions)
    {
        /// <summary>Both on, less what the command line turned off.</summary>
        public static InstallOptions From(AppCommandLine c) => new(!c.NoDesktop, !c.NoStartup);
    }
}
