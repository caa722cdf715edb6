/*
 * Keeps the remembered recipients in one encrypted JSON file, which is read whole and rewritten
 * whole under a lock. Load and Read return the list most recent first, and fall back to an empty
 * list when the file is missing, can't be decrypted or isn't valid JSON. Remember merges a send
 * into the entry with the same key, keeps at most Keep entries and replaces the file through a
 * temporary copy. The static helpers ForKind, Suggestions and Match work on a list already loaded
 * and touch no file.
 */
namespace ZensaVik.Core;

using System.Text.Json;

/// <summary>The people the sender has sent to on this machine, most recent
/// first, for the autofill suggestions. The file is encrypted for the current
/// user.</summary>
public sealed class SavedRecipientStore {
    /// <summary>
    /// Web defaults write camelCase property names and match them case-insensitively when reading.
    /// </summary>
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>How many recipients are remembered.</summary>
    public const int Keep = 500;

    public string Path { get; }
    /// <summary>
    /// Serialises read-modify-write within this instance only; another store object on the same
    /// path takes a different lock.
    /// </summary>
    readonly object gate = new();
    readonly ISecretStore secrets;

    public SavedRecipientStore(string path, ISecretStore secrets) {
        Path = path;
        this.secrets = secrets;
        gate = new();
    }

    /// <summary>
    /// The data file sits in the same folder as the user settings file.
    /// </summary>
    public static SavedRecipientStore For(IAppPaths paths, ISecretStore secrets)
        => new(System.IO.Path.Combine(
                   System.IO.Path.GetDirectoryName(paths.UserSettingsFile)!, "saved-recipients.dat"),
               secrets);

    /// <summary>Best-effort: missing, unreadable or corrupt reads as empty.</summary>
    public System.Collections.Generic.IReadOnlyList<SavedRecipient> Load() {
        lock (gate) return Read();
    }

    /// <summary>As <see cref="Read"/>, but I/O, access and JSON errors propagate.
    /// MUST hold <see cref="gate"/>.</summary>
    List<SavedRecipient> ReadOrThrow() {
        // A missing file is the normal first-run case and is not logged.
        if (!System.IO.File.Exists(Path)) return new();
        // When decryption fails, SecretFile.Read moves the file aside and returns empty, so
        // the list starts again and the next Remember writes a new file.
        var t = SecretFile.Read(Path, secrets);
        return t.Length == 0
            ? new()
            : (JsonSerializer.Deserialize<List<SavedRecipient>>(t, Json) ?? new())
                .OrderByDescending(r => r.LastUsed).ToList();
    }

    /// <summary>MUST hold <see cref="gate"/>.</summary>
    List<SavedRecipient> Read() {
        try {
            return ReadOrThrow();
        } catch (Exception e) when (e is System.IO.IOException or System.UnauthorizedAccessException or JsonException) {
            // Only I/O, access and JSON errors are swallowed; any other exception still
            // propagates.
            Diag.Warn("Couldn't read the saved recipients", e);
            return new();
        }
    }

    public void Remember(SavedRecipient r) {
        lock (gate) {
            // An I/O or access error propagates rather than rewriting the file with only this
            // entry; only invalid JSON starts the list again.
            List<SavedRecipient> all;
            try { all = ReadOrThrow(); }
            catch (JsonException e) {
                Diag.Warn("Couldn't read the saved recipients", e);
                all = new();
            }
            // Matching is by Key, so an email differing only in case or surrounding spaces updates
            // the same entry.
            var old = all.FirstOrDefault(x => x.Key == r.Key);
            // What this send left blank is kept from the last one: an email
            // send does not know the phone, and the next phone send wants it back.
            var merged = old == null ? r
                : new SavedRecipient(r.Name ?? old.Name, r.Company ?? old.Company,
                                     r.Email ?? old.Email, r.Mobile ?? old.Mobile,
                                     r.LastUsed, r.Kind ?? old.Kind);
            // Example: with 500 stored and a new key, the 501 entries are sorted by LastUsed and
            // the oldest is dropped.
            var list = all.Where(x => x.Key != r.Key).Prepend(merged)
                          .OrderByDescending(x => x.LastUsed).Take(Keep).ToList();
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path)!);
            // Writing to a temporary file and then moving it over the old one means an interrupted
            // write leaves the previous file intact.
            var tmp = Path + ".tmp";
            System.IO.File.WriteAllText(tmp, secrets.ProtectForUser(JsonSerializer.Serialize(list, Json)));
            System.IO.File.Move(tmp, Path, overwrite: true);
        }
    }

    /// <summary>Forgets every saved recipient; returns how many went.</summary>
    public int Forget() {
        lock (gate) {
            // Counted before deleting; reading may itself move an undecryptable file aside, which
            // then counts as zero.
            var n = Read().Count;
            // File.Delete does nothing for a missing file, so forgetting a store that was never
            // written still succeeds, and any leftover temporary copy is removed too.
            try { System.IO.File.Delete(Path); System.IO.File.Delete(Path + ".tmp"); }
            catch (Exception e) when (e is System.IO.IOException or System.UnauthorizedAccessException) {
                Diag.Warn("Couldn't delete the saved recipients", e);
                // The failure is logged and rethrown, so the caller does not report the recipients
                // as forgotten.
                throw;
            }
            return n;
        }
    }

    /// <summary>The recipients suited to a channel: one remembered before kinds
    /// were recorded (null) offers for both.</summary>
    public static System.Collections.Generic.IReadOnlyList<SavedRecipient>
        ForKind(System.Collections.Generic.IEnumerable<SavedRecipient> list, string kind)
            => list.Where(r => kind == null || r.Kind == null || r.Kind == kind).ToList();

    /// <summary>The distinct values of one field across the remembered
    /// recipients, most recent first, for the autofill dropdown.</summary>
    public static System.Collections.Generic.IReadOnlyList<string>
        Suggestions(System.Collections.Generic.IEnumerable<SavedRecipient> list, RecipientField field)
        => list.OrderByDescending(r => r.LastUsed).Select(r => Value(r, field))
               .Where(v => !string.IsNullOrWhiteSpace(v))
               .Distinct(StringComparer.OrdinalIgnoreCase).ToList()!;

    /// <summary>The one remembered recipient whose <paramref name="field"/> is
    /// exactly <paramref name="text"/>: for filling in the other fields.
    /// Null when there is none, or when a company matches more than one
    /// recipient.</summary>
    public static SavedRecipient? Match(System.Collections.Generic.IEnumerable<SavedRecipient> list,
                                        RecipientField field, string? text) {
        // The text passes through Clean with a limit of 254; when that yields null there is
        // nothing to match.
        var t = RecordSubject.Clean(text, 254);
        if (t == null) return null;
        var hits = list.Where(r => string.Equals(Value(r, field), t, StringComparison.OrdinalIgnoreCase))
                       .OrderByDescending(r => r.LastUsed).ToList();
        // Two people at one company make the company ambiguous, so nothing is filled in; a name or
        // email shared by several recipients returns the most recent of them.
        return field == RecipientField.Company &&
               hits.Select(h => h.Key).Distinct().Count() > 1
            ? null
            : hits.FirstOrDefault();
    }

    /// <summary>
    /// Any field other than Name or Company is compared against the email.
    /// </summary>
    static string? Value(SavedRecipient r, RecipientField field) => field switch {
        RecipientField.Name => r.Name,
        RecipientField.Company => r.Company,
        _ => r.Email
    };
}
