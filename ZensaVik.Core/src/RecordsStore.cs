/*
 * Decides, from a stored request and the status the server reports, whether records go out now,
 * wait or stop with a message, and maps the same inputs to the state shown in the sent list.
 * Before a send, each file is hashed again and compared with the fingerprint taken when it was
 * checked. Requests are kept in one encrypted file beside the user settings, and every save reads,
 * merges, trims and rewrites the whole list under one lock.
 */
using System.Text.Json;

namespace ZensaVik.Core;

/// <summary>
/// Decides what to do next with a records request: send it, hold it, stop it, or do nothing.
/// When every condition holds, the records go out without anyone else doing anything;
/// this decides which of those four it is, and says why a request stopped.
/// </summary>
public sealed record RecordsAutoSendDecision(RecordsAutoSendAction Action, string? Problem = null)
{
    public static readonly RecordsAutoSendDecision None = new(RecordsAutoSendAction.None);
    public static readonly RecordsAutoSendDecision Wait = new(RecordsAutoSendAction.Wait);
    public static RecordsAutoSendDecision Stop(string problem) => new(RecordsAutoSendAction.Stop, problem);
    public static readonly RecordsAutoSendDecision Send = new(RecordsAutoSendAction.Send);
}

public static class RecordsAutoSend
{
    /// <summary>
    /// The checks run in a fixed order and the first that applies wins, so the patient's answer is
    /// only weighed once the request is queued, unfinished, not declined by the practice and still
    /// open on the server. For example, an approved request whose ExpiresAt has passed stops as
    /// closed rather than sending.
    /// </summary>
    public static RecordsAutoSendDecision Decide(RecordsOutLocal l, string? serverStatus, Func<RecordsOutFile, string?> sha256Of, DateTime nowUtc)
    {
        if (l.QueuedAt is null || l.SentAt is not null || l.CleanedAt is not null) return RecordsAutoSendDecision.None; // nothing to send, or done
        if (l.DeclinedAt is not null) return RecordsAutoSendDecision.Stop("You told the practice you can't send these records.");
        if (serverStatus == "sent") return RecordsAutoSendDecision.Stop("These records were already sent. Nothing more was sent.");
        if (serverStatus == "expired" || l.ExpiresAt <= nowUtc) return RecordsAutoSendDecision.Stop("The request closed before the patient approved. Nothing was sent.");
        // Any other server status, including null, stops the request.
        if (serverStatus != "new" && serverStatus != "opened" && serverStatus != "preparing")
            return RecordsAutoSendDecision.Stop("The request was closed. Nothing was sent.");
        if (l.ApprovalOutcome == "declined") return RecordsAutoSendDecision.Stop("The patient didn't approve. Nothing was sent.");
        if (l.ApprovalOutcome == "dob_mismatch") return RecordsAutoSendDecision.Stop("The date of birth the patient gave didn't match. Nothing was sent: call the patient.");
        // An approval counts only once its confirmation id and answer time are both recorded;
        // until then the request waits.
        if (l.ApprovalOutcome != "approved" || l.ConfirmRequestId is null || l.ApprovalAnsweredAt is null)
            return RecordsAutoSendDecision.Wait; // still asking the patient
        if (l.MatchedAt is null)
            return RecordsAutoSendDecision.Stop("The patient wasn't confirmed against your records. Nothing was sent.");
        if (l.ToSend.Count == 0) return RecordsAutoSendDecision.Stop("There are no files to send.");
        if (!l.FilesChecked) return RecordsAutoSendDecision.Stop("The files changed after they were checked. Check them again. Nothing was sent.");
        // A null hash means the file couldn't be read, and the first missing or changed file stops
        // the decision for every file.
        foreach (var f in l.ToSend)
        {
            var now = sha256Of(f);
            if (now is null) return RecordsAutoSendDecision.Stop($"{f.Name} isn't there any more. Nothing was sent.");
            if (!string.Equals(now, f.Sha256Hex, StringComparison.OrdinalIgnoreCase))
                return RecordsAutoSendDecision.Stop($"{f.Name} changed after it was checked. Nothing was sent.");
        }
        return RecordsAutoSendDecision.Send;
    }

    /// <summary>SHA-256 of a file as it is now, or null if it can't be read or is gone. Lower-case hex.</summary>
    public static string? Sha256Of(RecordsOutFile f)
    {
        // Read and permission failures become null, which Decide treats as a missing file; other
        // exceptions still propagate.
        try { using var fs = File.OpenRead(f.Path); return Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(fs)); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>What this request comes to, for the Records sent list.</summary>
    public static string State(RecordsOutLocal l, string? serverStatus, bool sendingNow, DateTime nowUtc)
    {
        // The checks follow a priority order: a sent request shows as sent even after expiry, and
        // a decline or mismatch shows only while no override is set.
        if (l.SentAt is not null || serverStatus == "sent") return "sent";
        if (sendingNow) return "sending";
        if (l.Override is null && l.ApprovalOutcome == "declined") return "declined";
        if (l.Override is null && l.ApprovalOutcome == "dob_mismatch") return "dob_mismatch";
        if (serverStatus == "expired" || l.ExpiresAt <= nowUtc) return "expired";
        if (l.SendProblem is not null) return "error";
        if (l.QueuedAt is not null) return "waiting";
        return "none";
    }

    /// <summary>The line the list prints in its status column. Null when there is nothing to print.</summary>
    public static string? Pill(string state) => state switch
    {
        "waiting" => "Waiting for the patient's approval",
        "sending" => "Sending",
        "declined" => "Patient didn't approve",
        "dob_mismatch" => "Date of birth didn't match",
        "error" => "Couldn't send",
        _ => null,
    };
}

/// <summary>The records files being sent out, and which have been sent.</summary>
public sealed class RecordsOutStore
{
    private readonly string path;
    private readonly ISecretStore secrets;

    public RecordsOutStore(string path, ISecretStore secrets)
    { this.path = path; this.secrets = secrets; }

    public static RecordsOutStore For(IAppPaths paths, ISecretStore secrets) =>
        new(Path.Combine(Path.GetDirectoryName(paths.UserSettingsFile)!, "records-out.dat"), secrets);

    /// <summary>
    /// Save keeps at most this many requests, dropping the oldest by OpenedAt.
    /// </summary>
    public const int Keep = 200;
    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly object gate = new();

    public IReadOnlyList<RecordsOutLocal> Load() { lock (gate) return Read(); }

    private List<RecordsOutLocal> Read()
    {
        try
        {
            return ReadStored();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { Diag.Warn("Couldn't read the records being sent", e); return new(); }
    }

    private List<RecordsOutLocal> ReadStored()
    {
        if (!File.Exists(path)) return new();
        var raw = SecretFile.Read(path, secrets);
        // An empty decrypted file and a null JSON result both give an empty list; unreadable
        // or malformed data is logged by Read and gives an empty list there, while Save lets a
        // read failure through rather than start from nothing.
        return raw.Length == 0 ? new() : JsonSerializer.Deserialize<List<RecordsOutLocal>>(raw, Json) ?? new();
    }

    /// <summary>Adds or replaces one request, newest kept.</summary>
    public RecordsOutLocal Save(RecordsOutLocal item) { lock (gate)
    {
        // Reading again inside the lock makes each save merge into the list as it is on disk now.
        List<RecordsOutLocal> all;
        // Malformed data is dropped here as Read drops it; only a file that can't be read stops
        // the save.
        try { all = ReadStored(); }
        catch (JsonException e) { Diag.Warn("Couldn't read the records being sent", e); all = new(); }
        // The stored entry with the same RequestId is passed to KeepingFrom, or null for a new
        // request.
        item = item.KeepingFrom(all.FirstOrDefault(i => i.RequestId == item.RequestId));
        var kept = all.Where(i => i.RequestId != item.RequestId).Append(item)
            .OrderByDescending(i => i.OpenedAt).Take(Keep).ToList();
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The list is written to a temporary file first and then moved over the real one, so a
        // half-written file never takes its place.
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, secrets.ProtectForUser(JsonSerializer.Serialize(kept, Json)));
        File.Move(tmp, path, overwrite: true);
        return item;
    } }

    /// <summary>
    /// Find and ForConfirm each decrypt the whole file, and ForConfirm returns the first match in
    /// the stored newest-first order.
    /// </summary>
    public RecordsOutLocal? Find(Guid requestId) => Load().FirstOrDefault(i => i.RequestId == requestId);

    /// <summary>The records request a confirmation request belongs to, if it is one of ours.</summary>
    public RecordsOutLocal? ForConfirm(Guid confirmRequestId) =>
        Load().FirstOrDefault(i => i.ConfirmRequestId == confirmRequestId);
}
