/*
 * The pieces of CloudClient its other parts call and nobody wrote: the retry helpers of the block
 * upload (which refusals are worth another try, the refusal's body, the exception it becomes, the
 * pause between tries), taking in a patient's approval answer for a records request going out,
 * and the automatic send of queued records requests once the patient approved. The send goes
 * through SendOnceAsync, one run at a time behind autoSendGate, and each request's outcome comes
 * back as a RecordsAutoSendResult for the notice and the log.
 */
using System.Text.Json;
using ZensaVik.Contracts;

namespace ZensaVik.Core;

public sealed partial class CloudClient
{
    /// <summary>
    /// A refused block worth sending again: the service busy or failing (5xx, 429), a timeout
    /// (408), or an upload link that expired on the way (403).
    /// </summary>
    private static bool Retryable(HttpResponseMessage response) =>
        (int)response.StatusCode is >= 500 or 408 or 429 or 403;

    /// <summary>The refusal's body as text; empty when it can't be read.</summary>
    private static async Task<string> Details(HttpResponseMessage response)
    {
        try { return await response.Content.ReadAsStringAsync(); }
        catch (Exception ex) when (ex is HttpRequestException or IOException) { return ""; }
    }

    /// <summary>
    /// The refusal as a CloudException worded like every other answer of the service, with
    /// <paramref name="doing"/> put in front of its message when given.
    /// </summary>
    private static CloudException FailureWith(HttpResponseMessage response, string details, string doing)
    {
        var e = Error(response, details);
        return doing.Length == 0 ? e : new CloudException(doing + " " + e.Message, e.Status, e.Code, e.ManageUrl) { FileIndex = e.FileIndex };
    }

    /// <summary>Waits RetryDelay for this attempt before the next try.</summary>
    private static Task Pause(int attempt, CancellationToken ct) => Task.Delay(RetryDelay(attempt), ct);

    /// <summary>
    /// Takes in a patient's answer to the approval text: the saved answer file is matched to the
    /// records request going out that asked under <paramref name="confirmRequestId"/>, its date of
    /// birth is checked against the request's, and the outcome is kept for the automatic send.
    /// An answer for a request this PC didn't ask is left alone.
    /// </summary>
    private void RecordsApprovalCollected(Guid confirmRequestId, string publicId, string savedPath)
    {
        var store = RecordsOut;
        if (store?.ForConfirm(confirmRequestId) is not { } local) return;
        var answer = JsonSerializer.Deserialize<RecordsApprovalAnswer>(File.ReadAllText(savedPath), JsonOptions);
        // The answer names the confirmation it answers; one naming another is not this request's.
        if (answer is null || answer.Id.Length > 0 && answer.Id != publicId)
        {
            Diag.Warn("A patient's approval didn't name the request it answers, so it wasn't used", null);
            return;
        }
        var updated = local with
        {
            ApprovalAnswer = answer.Answer,
            ApprovalDob = answer.Dob,
            ApprovalAnsweredAt = answer.AnsweredAt,
            ApprovalOutcome = RecordsApprovalCheck.Outcome(answer, local.PatientDob),
        };
        store.Save(updated);
        lock (recordsPrompts)
        {
            if (!recordsPrompts.Any(p => p.Kind == RecordsPromptKinds.ApprovalAnswered && p.TransferId == local.RequestId))
                recordsPrompts.Add(new RecordsPrompt(RecordsPromptKinds.ApprovalAnswered, local.RequestId));
        }
    }

    /// <summary>
    /// Sends every queued records request the patient has approved, judged by RecordsAutoSend
    /// against <paramref name="server"/>'s status for it. A request that can't go any more leaves
    /// the queue with its problem; a send that fails stays queued for the next run. Returns one
    /// result per request sent or stopped; Notify is false for a problem already reported.
    /// </summary>
    public async Task<IReadOnlyList<RecordsAutoSendResult>> SendQueuedRecordsOutAsync(
        IReadOnlyList<RecordsOutSummary> server, CancellationToken ct)
    {
        var results = new List<RecordsAutoSendResult>();
        // A run already going covers this one.
        if (RecordsOut is null || !await autoSendGate.WaitAsync(0, ct)) return results;
        try
        {
            foreach (var l in RecordsOut.Load().Where(l => l.QueuedAt is not null && l.SentAt is null && l.CleanedAt is null))
            {
                var status = server.FirstOrDefault(s => s.RequestId == l.RequestId)?.Status;
                var decision = RecordsAutoSend.Decide(l, status, RecordsAutoSend.Sha256Of, Clock().UtcDateTime);
                if (decision.Action == RecordsAutoSendAction.Stop)
                {
                    RecordsOut.Save(l with { QueuedAt = null, SendProblem = decision.Problem, SendProblemAt = Clock().UtcDateTime });
                    results.Add(new RecordsAutoSendResult(l.RequestId, l.FromPractice, "stopped", decision.Problem, true));
                }
                else if (decision.Action == RecordsAutoSendAction.Send)
                {
                    try
                    {
                        var (sent, startedHere) = await SendOnceAsync(l, null, ct);
                        if (!startedHere) continue;
                        RecordsOut.Save(sent with { SentAutomatically = true });
                        Diag.Info($"Records request {l.RequestId} sent automatically once the patient approved.");
                        results.Add(new RecordsAutoSendResult(l.RequestId, l.FromPractice, "sent", null, true));
                    }
                    catch (Exception ex) when (ex is CloudException or HttpRequestException or IOException or UnauthorizedAccessException)
                    {
                        Diag.Warn($"Couldn't send records request {l.RequestId} automatically", ex);
                        var current = RecordsOut.Find(l.RequestId) ?? l;
                        RecordsOut.Save(current with { SendProblem = ex.Message, SendProblemAt = Clock().UtcDateTime });
                        results.Add(new RecordsAutoSendResult(l.RequestId, l.FromPractice, "error", ex.Message, current.SendProblem != ex.Message));
                    }
                }
            }
        }
        finally { autoSendGate.Release(); }
        return results;
    }
}
