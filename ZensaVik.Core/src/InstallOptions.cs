/*
 * The two choices a per-user install offers: a desktop shortcut, and starting with Windows.
 */
namespace ZensaVik.Core;

public sealed record InstallOptions(bool DesktopShortcut, bool StartWithWindows)
{
    /// <summary>Both, unless the command line says --no-desktop or --no-startup.</summary>
    public static InstallOptions From(AppCommandLine c) => new(!c.NoDesktop, !c.NoStartup);
}
