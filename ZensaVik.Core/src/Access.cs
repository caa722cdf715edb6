/*
 * What this PC may do now, as the main window shows it: whether it may send, the notice to show
 * (and whether as a warning), and the short words for a locked tile.
 */
namespace ZensaVik.Core;

/// <param name="CanSend">Whether anything may leave this PC.</param>
/// <param name="Notice">The sentence to show, or null for none.</param>
/// <param name="Short">A few words for a locked tile, or null when nothing is locked.</param>
/// <param name="Warn">Show the notice as a warning rather than as information.</param>
public sealed record Access(bool CanSend, string? Notice, string? Short, bool Warn)
{
    /// <summary>Nothing in the way, and nothing to say.</summary>
    public static readonly Access Open = new(true, null, null, false);
}
