/*
 * A shortcut (.lnk) as IShortcuts makes it: where it goes, what it starts and how, and the
 * notification identity it carries.
 */
namespace ZensaVik.Core;

/// <param name="Path">Where the shortcut file goes.</param>
/// <param name="Target">The exe it starts.</param>
/// <param name="Arguments">What it passes; empty for none.</param>
/// <param name="WorkingFolder">The folder it starts in.</param>
/// <param name="Description">The tooltip text.</param>
/// <param name="AppUserModelId">The identity Windows groups its windows and notifications by.</param>
public sealed record Shortcut(string Path, string Target, string Arguments, string WorkingFolder,
    string Description, string AppUserModelId);
