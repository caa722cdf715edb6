/*
 * Keeps a newest-first list of sent transfers in one encrypted file. It reads the file through
 * SecretFile and writes it with the secret store's per-user protection. Each Load, Find or
 * ForConsent call reads and decrypts the whole file again. Save reads, merges and rewrites the
 * file inside one lock, so two saves on the same instance don't lose each other's entries.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace ZensaVik.Core;

/// <summary>
/// The encrypted on-disk record of medical-records transfers WE sent. Sits beside
/// the other local data files, held with the DPAPI-key scheme every other file uses (SecretFile):
/// the hub register is authoritative — this only drives notifications and the history screen,
/// with the store capped at the 200 most recent. A corrupt or absent file reads as an empty
/// register rather than an error: the hub's register is always there to reconcile against.
/// </summary>
public sealed class RecordsTransferStore
{
    /// <summary>
    /// Web defaults write camelCase property names and match them case-insensitively on read.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>How many transfers to keep locally (the hub's register can run longer; the newest win).</summary>
    public const int Keep = 200;

    /// <summary>
    /// The file sits in the same folder as the user settings file.
    /// </summary>
    public static RecordsTransferStore For(IAppPaths paths, ISecretStore secrets) =>
        new(Path.Combine(Path.GetDirectoryName(paths.UserSettingsFile)!, "records-transfers.dat"), secrets);

    public RecordsTransferStore(string path, ISecretStore secrets) { this.path = path; this.secrets = secrets; }

    private string path; private ISecretStore secrets;

    /// <summary>
    /// This lock guards only this instance; a second store over the same path has its own lock.
    /// </summary>
    private readonly object gate = new();

    public IReadOnlyList<RecordsTransferLocal> Load()
    {
        lock (gate) return Read();
    }

    private List<RecordsTransferLocal> Read()
    {
        try
        {
            if (!File.Exists(path)) return new List<RecordsTransferLocal>();
            var plain = SecretFile.Read(path, secrets);
            // An empty plaintext, or JSON that is literally null, comes back as an empty list
            // rather than null.
            return (plain.Length == 0 ? null : JsonSerializer.Deserialize<List<RecordsTransferLocal>>(plain, Json))
                   ?? new List<RecordsTransferLocal>();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {   // unreadable → start empty; the hub re-announces what it still has
            Diag.Warn("Couldn't read the records transfers", ex);
            return new List<RecordsTransferLocal>();
        }
    }

    /// <summary>Upserts by TransferId (the same transfer announced to two sessions, or discovered
    /// later as a legacy row, refreshes rather than duplicates) and keeps the newest Keep.</summary>
    public void Save(RecordsTransferLocal item)
    {
        lock (gate)
        {
            // Removing any entry with the same TransferId before appending makes this an upsert.
            // The sort then keeps the 200 newest by CreatedAt, so an item older than all 200
            // stored ones is itself dropped.
            var list = Read().Where(i => i.TransferId != item.TransferId).Append(item)
                .OrderByDescending(i => i.CreatedAt).Take(Keep).ToList();
            var dir = Path.GetDirectoryName(path)!;
            Directory.CreateDirectory(dir);
            // The list is written to a side file and then moved over the target, so the previous
            // file stays whole if the write fails partway.
            var tmp = path + ".tmp";
            File.WriteAllText(tmp, secrets.ProtectForUser(JsonSerializer.Serialize(list, Json)));
            File.Move(tmp, path, overwrite: true);
        }
    }

    /// <summary>
    /// Save never keeps two entries with one TransferId, so at most one entry can match.
    /// </summary>
    public RecordsTransferLocal? Find(Guid transferId) => Load().FirstOrDefault(i => i.TransferId == transferId);

    /// <summary>The transfer this replacement consent was requested for, if we know it — which is
    /// how a "please resend" hand-back names the transfer. Null for a consent we
    /// didn't request.</summary>
    public RecordsTransferLocal? ForConsent(Guid requestId) => Load().FirstOrDefault(i => i.ConsentRequestId == requestId);
}
