/*
 * Keeps this PC's copy of the practice-key registry log in one encrypted file beside the settings,
 * and takes in further pages of it. Extend checks that every new entry chains onto the one before
 * it (KeyLog.EntryHash over the previous hash, starting from KeyLog.Start) and that the head the
 * server signed names this chain, verified with the licence keys. Any fault refuses the log with
 * one of the KeyLogProblems reasons, and a refused log takes in nothing more.
 */
using System.Buffers.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using ZensaVik.Contracts;
using ZensaVik.Crypto;

namespace ZensaVik.Core;

/// <summary>
/// The registry log as far as this PC has checked it. Entries are in log order; a log with a
/// <see cref="Problem"/> is refused and trusted for nothing.
/// </summary>
public sealed record KeyLogState(IReadOnlyList<KeyLogEntryDto> Entries, string? Problem = null, long? ProblemSeq = null)
{
    /// <summary>No entries yet and nothing refused.</summary>
    public static KeyLogState Empty { get; } = new([]);

    /// <summary>The sequence number of the last entry held; 0 before the first.</summary>
    [JsonIgnore]
    public long LastSeq => Entries.Count == 0 ? 0 : Entries[Entries.Count - 1].Seq;

    /// <summary>The hash of the last entry held; null before the first.</summary>
    [JsonIgnore]
    public byte[]? LastHash => Entries.Count == 0 ? null : Base64Url.DecodeFromChars(Entries[Entries.Count - 1].Hash);

    /// <summary>The same log, refused for <paramref name="reason"/> at <paramref name="seq"/>.</summary>
    public KeyLogState Refuse(string reason, long? seq) => this with { Problem = reason, ProblemSeq = seq };

    /// <summary>
    /// Takes in one page: its entries must follow on from the last one held and chain by hash,
    /// and its head must be signed by a licence key and agree with the chain. Returns this same
    /// state when the page adds nothing, else a new one, refused when anything fails.
    /// </summary>
    public KeyLogState Extend(KeyLogPage page, Func<string, string, byte[], bool> verifyHead)
    {
        if (Problem is not null) return this;
        var seq = LastSeq;
        var hash = LastHash ?? KeyLog.Start;
        var added = new List<KeyLogEntryDto>();
        foreach (var e in page.Entries)
        {
            // Each entry must be the next number, a known kind, and carry the hash of its own text
            // chained onto the previous entry's hash.
            if (e.Seq != seq + 1 || !KeyLog.IsKind(e.Kind)) return Refuse(KeyLogProblems.Chain, e.Seq);
            var next = KeyLog.EntryHash(e.Seq, e.Kind, e.OrganisationId, e.Version, e.Fingerprint, e.Ts, hash);
            if (e.Hash != Base64Url.EncodeToString(next)) return Refuse(KeyLogProblems.Chain, e.Seq);
            added.Add(e);
            seq = e.Seq;
            hash = next;
        }

        var head = page.Head;
        byte[] headHash, signature;
        try
        {
            headHash = Base64Url.DecodeFromChars(head.Hash);
            signature = Base64Url.DecodeFromChars(head.Signature);
        }
        catch (FormatException) { return Refuse(KeyLogProblems.Signature, head.Seq); }
        if (!verifyHead(head.Kid, KeyLog.HeadMessage(head.Seq, headHash), signature))
            return Refuse(KeyLogProblems.Signature, head.Seq);
        // A head behind what is held means the log went backwards; a head at the last entry must
        // name its hash; a head ahead of it is only fine while more pages are waiting.
        if (head.Seq < seq) return Refuse(KeyLogProblems.Rewound, head.Seq);
        if (head.Seq == seq && !headHash.AsSpan().SequenceEqual(hash)) return Refuse(KeyLogProblems.Chain, head.Seq);
        if (head.Seq > seq && !page.More) return Refuse(KeyLogProblems.Chain, seq);
        return added.Count == 0 ? this : this with { Entries = [.. Entries, .. added] };
    }

    /// <summary>
    /// Whether the log lists exactly this organisation, key version and fingerprint, the last
    /// word on that version not being "retired".
    /// </summary>
    public bool IsListed(Guid organisationId, int version, string fingerprint) =>
        Entries.LastOrDefault(e => e.OrganisationId == organisationId && e.Version == version) is { } last
        && last.Kind != KeyLog.Retired && last.Fingerprint == fingerprint;

    /// <summary>One organisation's entries, in log order.</summary>
    public IEnumerable<KeyLogEntryDto> For(Guid organisationId) =>
        Entries.Where(e => e.OrganisationId == organisationId);

    /// <summary>The hash held for the entry at <paramref name="seq"/>; null when none is held.</summary>
    public byte[]? HashAt(long seq) =>
        Entries.FirstOrDefault(e => e.Seq == seq) is { } e ? Base64Url.DecodeFromChars(e.Hash) : null;
}

/// <summary>
/// The registry log kept on this device, encrypted for this user.
/// </summary>
public sealed class KeyLogStore(string path, ISecretStore secrets)
{
    private readonly object gate = new();

    /// <summary>The same per-user folder the user settings file lives in.</summary>
    public static KeyLogStore For(IAppPaths paths, ISecretStore secrets) =>
        new(Path.Combine(Path.GetDirectoryName(paths.UserSettingsFile)!, "key-log.dat"), secrets);

    /// <summary>The log as last saved; an empty one when there is none or it can't be read.</summary>
    public KeyLogState Load()
    {
        lock (gate)
        {
            try
            {
                if (!File.Exists(path)) return KeyLogState.Empty;
                var json = SecretFile.Read(path, secrets);
                return json.Length == 0 ? KeyLogState.Empty : JsonSerializer.Deserialize<KeyLogState>(json, Json) ?? KeyLogState.Empty;
            }
            // A log that can't be read is fetched afresh from the start on the next sync.
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
            {
                Diag.Warn("Couldn't read the key log", e);
                return KeyLogState.Empty;
            }
        }
    }

    /// <summary>Replaces the saved log with <paramref name="state"/>.</summary>
    public void Save(KeyLogState state)
    {
        lock (gate)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var tmp = path + ".tmp";
            File.WriteAllText(tmp, secrets.ProtectForUser(JsonSerializer.Serialize(state, Json)));
            File.Move(tmp, path, overwrite: true);
        }
    }

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
}
