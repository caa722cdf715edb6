/*
 * The two choices a per-user install offers: a desktop shortcut, and starting with Windows.
 */
namespace ZensaVik.Core;

public sealed record InstallOptions(bool DesktopShortcut, bool StartWithWindows);
