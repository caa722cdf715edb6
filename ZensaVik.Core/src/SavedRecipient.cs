/*
 * Turns the fields of one send into a recipient worth remembering, keeping an address only when it
 * is valid. Key lowercases and trims the email so that one person is stored once, and falls back
 * to the mobile when there is no email.
 */
namespace ZensaVik.Core;

using System.Text.Json;

/// <summary>One person the current user has sent to: what was typed, and for which
/// channel, on their LAST send.</summary>
public sealed record SavedRecipient(string Name, string Company, string Email, string Mobile,
                                    System.DateTime LastUsed, string? Kind = null) {
    /// <summary>One entry per recipient: by email when there is one, else by
    /// phone.</summary>
    internal string Key => Email is { Length: > 0 } e ? "e:" + e.Trim().ToLowerInvariant() : "m:" + Mobile;

    /// <summary>A send's fields as a recipient to remember, or null when there
    /// is nothing worth remembering: no address for the send's channel.</summary>
    public static SavedRecipient? From(string? name, string? company, string? email,
                                       string? mobile, System.DateTime nowUtc, string? kind = null) {
        // An invalid email becomes null rather than being stored as typed.
        var e = SendFlow.IsEmail(email) ? email!.Trim() : null;
        // The mobile is stored in its display form, and the m: key is built from that stored form.
        var m = ZensaVik.Core.Mobile.Normalise(mobile) is { } c ? ZensaVik.Core.Mobile.Display(c) : null;
        // Name and company pass through Clean with a limit of 100.
        return e == null && m == null ? null
            : new SavedRecipient(RecordSubject.Clean(name, 100), RecordSubject.Clean(company, 100),
                                  e, m, nowUtc, kind);
    }
}
