/*
 * Keeps the list of sent originals as JSON, encrypted for the user through ISecretStore, in
 * kept-originals.dat beside the user settings file. Add replaces any entry with the same path
 * (ignoring case) and stamps the new ones with one send time, and Remove drops entries by path.
 * Both go through Change, which reads, applies the edit, keeps the newest entries and writes the
 * result back. One lock covers every read and write on an instance. A read that fails returns an
 * empty list.
 */
namespace ZensaVik.Core;

using ZensaVik.Crypto;
using System.Text.Json;

/// <summary>One file the system we sent from held when a transfer went.</summary>
/// <param name="SentAt">When the transfer left us.</param>
public sealed record KeptOriginal(SentOriginal File, DateTime SentAt);

/// <summary>
/// The originals the system we sent from held, kept so Clean up files can still find them
/// later.
/// </summary>
/// <remarks>
/// Protected for the user: the file names hold patient data until they go.
/// </remarks>
public sealed class KeptOriginalsStore(string path, ISecretStore secrets)
{
    /// <summary>
    /// Cap on stored entries; Change drops the oldest by SentAt beyond this.
    /// </summary>
    public const int Keep = 500;
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Serialises Load with each read, edit and write inside Change, so edits made through one
    /// instance don't lose each other.
    /// </summary>
    private readonly object gate = new();

    public static KeptOriginalsStore For(IAppPaths paths, ISecretStore secrets) =>
        new(Path.Combine(Path.GetDirectoryName(paths.UserSettingsFile)!, "kept-originals.dat"), secrets);

    public IReadOnlyList<KeptOriginal> Load()
    {
        lock (gate) return Read();
    }

    public void Add(IEnumerable<SentOriginal> files, DateTime sentAtUtc)
    {
        var add = files.ToList();
        if (add.Count == 0) return;

        // An entry already stored for a path is replaced, so its SentAt becomes sentAtUtc.
        Change(items => items.Where(i => !add.Any(a => Same(a, i.File))).Concat(add.Select(a => new KeptOriginal(a, sentAtUtc))));
    }

    public void Remove(IEnumerable<string> paths)
    {
        var gone = new HashSet<string>(paths, StringComparer.OrdinalIgnoreCase);
        if (gone.Count == 0) return;

        Change(items => items.Where(i => !gone.Contains(i.File.Path)));
    }

    private void Change(Func<IReadOnlyList<KeptOriginal>, IEnumerable<KeptOriginal>> change)
    {
        lock (gate)
        {
            try
            {
                // The newest are kept.
                var keep = change(Read()).OrderByDescending(i => i.SentAt).Take(Keep).ToList();

                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                // Writing to a temp file and then moving it over the real one leaves the previous
                // file in place if the write fails.
                var tmp = path + ".tmp";
                File.WriteAllText(tmp, secrets.ProtectForUser(JsonSerializer.Serialize(keep, Json)));
                File.Move(tmp, path, overwrite: true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // A failed save is logged and swallowed, so the caller carries on with the store
                // unchanged on disk.
                Diag.Warn("Couldn't save the kept originals", ex);
            }
        }
    }

    private List<KeptOriginal> Read()
    {
        try
        {
            if (!File.Exists(path)) return [];
            var json = SecretFile.Read(path, secrets);
            // Empty content or a null result from deserialisation both read as an empty list.
            return json.Length == 0 ? [] : JsonSerializer.Deserialize<List<KeptOriginal>>(json, Json) ?? [];
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // Left where it is — the next successful write replaces it. Empty here.
            Diag.Warn("Couldn't read the kept originals", ex);
            return [];
        }
    }

    /// <summary>
    /// Entries are the same when their paths match ignoring case; size and other fields are not
    /// compared.
    /// </summary>
    private static bool Same(SentOriginal a, SentOriginal b) => string.Equals(a.Path, b.Path, StringComparison.OrdinalIgnoreCase);
}
