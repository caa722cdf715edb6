/*
 * Keeps the sender's recent sends and requests in one encrypted file and joins them with the
 * server's summaries for display. ActivityStore serialises every read and write behind one lock
 * per instance. Update reads what is on disk, applies the caller's change and writes the result
 * back, all inside that lock. ActivityJoin then recomputes each item's status from the matching
 * server summary, counts sends that have newly become opened, and layers photo identification
 * states on top. Latest and Since choose which records are shown and how far back the server is
 * asked.
 */
namespace ZensaVik.Core;

using System.Text.Json;
using System.Text.Json.Serialization;
using ZensaVik.Contracts;

/// <summary>The Mac's recent sends and requests, the last fifty, kept where the sender's
/// names and the subject lines are kept.</summary>
public sealed class ActivityStore(string path, ISecretStore secrets)
{
    /// <summary>
    /// Applied in Write after duplicates are dropped, so the file never holds more than fifty
    /// records, newest by At.
    /// </summary>
    public const int Keep = 50;
    /// <summary>
    /// Web defaults write camelCase property names and read names without regard to case.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// The lock belongs to this instance, so two stores opened on the same path do not share it.
    /// </summary>
    private readonly object gate = new();

    public string Path => path;

    /// <summary>
    /// Puts the activity file in the same directory as the user settings file.
    /// </summary>
    public static ActivityStore For(IAppPaths paths, ISecretStore secrets) =>
        new(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(paths.UserSettingsFile)!,
            "recent-activity.dat"), secrets);

    public IReadOnlyList<ActivityItem> Load() { lock (gate) return Read(); }

    /// <summary>
    /// A missing file, empty content or a null result all give an empty list. IO, access and JSON
    /// errors are logged and also give an empty list; any other exception reaches the caller.
    /// </summary>
    private IReadOnlyList<ActivityItem> Read()
    {
        try
        {
            if (!File.Exists(path)) return [];
            var json = SecretFile.Read(path, secrets);
            if (json.Length == 0) return [];
            return JsonSerializer.Deserialize<List<ActivityItem>>(json, Json) ?? [];
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            Diag.Warn("Couldn't read the recent activity", e);
            return [];
        }
    }

    /// <summary>Replaces the record, keeping only the newest of each send or request.</summary>
    public void Save(IEnumerable<ActivityItem> items) { lock (gate) Write(items); }

    /// <summary>
    /// Duplicates by (Kind, Id) keep the last one in input order, which is why Add's appended item
    /// replaces the old one. For example, 52 items with one repeated pair become 51, and the 50
    /// newest are kept. The content goes to a temporary file first, so the real file is replaced
    /// only once the new content has been written in full.
    /// </summary>
    private void Write(IEnumerable<ActivityItem> items)
    {
        var kept = items.GroupBy(i => (i.Kind, i.Id)).Select(g => g.Last()).OrderByDescending(i => i.At).Take(Keep)
            .ToList();
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
        var temp = path + ".tmp";
        File.WriteAllText(temp, secrets.ProtectForUser(JsonSerializer.Serialize(kept, Json)));
        File.Move(temp, path, overwrite: true);
    }

    /// <summary>Records a send or request, replacing one with the same id.</summary>
    public void Add(ActivityItem item) => Update(items =>
        items.Where(i => !(i.Kind == item.Kind && i.Id == item.Id)).Append(item));

    /// <summary>Applies a change under the lock, against what is on disk now, so a record
    /// added while a change is being written is not lost with it.</summary>
    public IReadOnlyList<ActivityItem> Update(Func<IReadOnlyList<ActivityItem>, IEnumerable<ActivityItem>> change)
    {
        // Reading and writing inside the same lock means the change always works on the current
        // disk state.
        lock (gate)
        {
            var kept = change(Read()).ToList();
            Write(kept);
            return kept;
        }
    }

    /// <summary>What the sender typed, for the window where they review a prepared send.</summary>
    public string? SubjectOf(string kind, Guid id) =>
        Load().FirstOrDefault(i => i.Kind == kind && i.Id == id)?.SubjectText;

    /// <summary>The kept record of one send or request, for telling which transfer was
    /// set aside for review.</summary>
    public ActivityItem? ItemOf(string kind, Guid id) =>
        Load().FirstOrDefault(i => i.Kind == kind && i.Id == id);

    /// <summary>The request number kept against a request, to look its answer up again
    /// after the room is closed.</summary>
    public string? ReferenceOf(string kind, Guid id) =>
        Load().FirstOrDefault(i => i.Kind == kind && i.Id == id)?.Reference;
}

/// <summary>How the Mac's record lines up with what the server still knows.</summary>
public static class ActivityJoin
{
    /// <summary>
    /// Default count for Latest.
    /// </summary>
    public const int Shown = 10;

    /// <summary>
    /// Evidence of a download comes first, so a transfer that was revoked or has expired but had
    /// files saved still reads "downloaded". A revoke by the recipient, or an "exhausted" status,
    /// also counts as downloaded. Opens take priority over a failed email.
    /// </summary>
    public static string SendStatus(TransferSummary t)
    {
        if (t.Receipts.Any(r => r.FilesSaved.Count > 0) || t.FilesConfirmed > 0 || t.Status == "exhausted"
            || (t.Status == "revoked" && t.EndedBy == "recipient")) return "downloaded";
        if (t.Status == "revoked") return "revoked";
        if (t.Status == "expired") return "expired";
        if (t.Opens > 0) return "opened";
        if (t.EmailStatus == "failed") return "email_not_sent";
        return "waiting";
    }

    /// <summary>
    /// Any file waiting or collected means "received", whatever the server status.
    /// </summary>
    public static string RequestStatus(DocumentRequestSummary r)
    {
        if (r.FilesWaiting > 0 || r.FilesCollected > 0) return "received";
        return r.Status is "expired" or "closed" ? "expired" : "waiting";
    }

    /// <summary>The sender's own record joined to what the server now says. Everything the
    /// sender typed stays; only the status and whether the link still works come from the server.</summary>
    public sealed record Result(IReadOnlyList<ActivityItem> Items, int NewlyOpened);

    public static Result Merge(
        IReadOnlyList<ActivityItem> local, IReadOnlyList<TransferSummary>? transfers,
        IReadOnlyList<DocumentRequestSummary>? requests, DateTime nowUtc,
        IReadOnlyCollection<Guid>? photoIdWaiting = null, IReadOnlyDictionary<Guid, string>? photoIdStates = null)
    {
        // If an id appears twice, the first summary is used. A null list leaves the dictionary
        // null, so nothing matches it.
        var sends = transfers?.GroupBy(t => t.TransferId).ToDictionary(g => g.Key, g => g.First());
        var asked = requests?.GroupBy(r => r.RequestId).ToDictionary(g => g.Key, g => g.First());
        var opened = 0;
        var items = local.Select(i =>
        {
            string? live = null;
            // Only sends refresh whether the link works; requests keep the stored value.
            var works = i.LinkWorks;
            if (i.IsSend && sends is not null && sends.TryGetValue(i.Id, out var t))
            {
                live = SendStatus(t);
                works = t.Status == "active";
            }
            else if (!i.IsSend && asked is not null && asked.TryGetValue(i.Id, out var r))
            {
                live = RequestStatus(r);
            }
            if (live is null)
                // Not on the server's list any more. A send confirmed four hours ago shows
                // "Waiting" for ever while the link has long stopped working, so one whose
                // window has passed is recorded as expired. At the recipient's end too: a
                // closed case stays on that list for a little while only, and without this
                // a case that has run out reads "Waiting" there until it is opened again.
                return i.Status is "waiting" or "opened"
                        or "email_not_sent" && nowUtc > ToUtc(i.ExpiresAt)
                    ? i with { Status = "expired" }
                    : i;
            // Counts a send only when its stored status was not opened and the new one is, as
            // judged by ActivityStatuses.Opened.
            if (i.IsSend && !ActivityStatuses.Opened(i.Status) && ActivityStatuses.Opened(live)) opened++;
            // Photo identification overrides only "waiting" and "opened". A known state takes
            // priority over membership of the waiting set: for example, "opened" with state
            // "failed" becomes "photo_id_failed".
            if (live is "waiting" or "opened")
            {
                if (photoIdStates is not null && photoIdStates.TryGetValue(i.Id, out var state))
                    live = PhotoIdStatus(state);
                else if (photoIdWaiting?.Contains(i.Id) == true) live = "photo_id";
            }
            // Only matched items get a new StatusAt; unmatched ones keep their previous one.
            return i with { Status = live, StatusAt = nowUtc, LinkWorks = works };
        }).ToList();
        return new(items, opened);
    }

    /// <summary>The line a send says while photo identification is outstanding, told apart
    /// from a bare "waiting" so a sender can see the envelope needs their attention.</summary>
    public static string PhotoIdStatus(string? waiting) => waiting switch
    {
        "name_differs" => "photo_id_name",
        "failed" => "photo_id_failed",
        _ => "photo_id",
    };

    /// <summary>The ten most recent, without asking the server about anything older.</summary>
    public static IReadOnlyList<ActivityItem> Latest(IEnumerable<ActivityItem> items, int count = Shown) =>
        items.OrderByDescending(i => i.At).Take(count).ToList();

    /// <summary>The cutoff to send for what is shown: the oldest of it less five minutes,
    /// which the server allows for clock agreement and which still covers its edge of it.</summary>
    public static DateTime Since(IEnumerable<ActivityItem> shown, DateTime nowUtc)
    {
        // With nothing shown, the current time is used. For example, if now is 12:00 and the
        // oldest record is from 10:00, the cutoff is 09:55. A record from forty days ago is first
        // clamped to thirty days back.
        var oldest = shown.Select(i => ToUtc(i.At)).DefaultIfEmpty(nowUtc).Min();
        // Clamped, so a record kept for longer than the window never needs asking about.
        var earliest = nowUtc.AddDays(-30);
        return (oldest < earliest ? earliest : oldest).AddMinutes(-5);
    }

    /// <summary>
    /// An Unspecified time is taken to be UTC already, and a Local time is converted.
    /// </summary>
    private static DateTime ToUtc(DateTime t) =>
        t.Kind != DateTimeKind.Unspecified ? t.ToUniversalTime() : DateTime.SpecifyKind(t, DateTimeKind.Utc);
}
