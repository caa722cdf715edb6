/*
 * Wraps the practice's HTTPS calls to the service: collecting patient files with signed receipts,
 * staff-key setup and staff sessions, transfer creation, block-by-block upload, receipts and phone
 * codes. Most calls go through Authorized; calls that need a staff identity go through
 * StaffAuthorized, which adds a staff token obtained by StaffTokenAsync after EnsureStaffKeyAsync
 * has made sure a published staff key exists. The cached staff token and the reserved key version
 * are shared state between those steps. All times come from the Clock seam, and every JSON answer
 * is read with Web-default options so that unreadable replies become a CloudException.
 */
using System.Buffers.Text;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Security.Cryptography;
using ZensaVik.Contracts;

namespace ZensaVik.Core;

/// <summary>
/// A practice's HTTPS calls to the ZensaVik service. Anything the server won't answer
/// becomes a <see cref="CloudException"/>.
/// </summary>
public sealed partial class CloudClient
{
    /// <summary>
    /// Web defaults mean camelCase property names and case-insensitive reading; every request body
    /// and answer in this class uses these options.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>Seam for tests: the current time.</summary>
    internal static Func<DateTimeOffset> Clock = () => DateTimeOffset.UtcNow;

    /// <summary>
    /// Same Web defaults, but null properties are left out when writing.
    /// </summary>
    private static readonly JsonSerializerOptions DetailsJsonOptions = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>Seam for tests: how long to wait before a retry.</summary>
    internal static Func<int, TimeSpan> RetryDelay = attempt => TimeSpan.FromSeconds(attempt);

    /// <summary>Trims a value and cuts it to at most <paramref name="max"/> characters; null when blank.</summary>
    internal static string? Clip(string? s, int max)
    {
        // Null, empty and whitespace-only values all come back as null, never as an empty string.
        if (string.IsNullOrWhiteSpace(s)) return null;
        var trimmed = s.Trim();
        // For example, "  abcdef " with max 3 trims to "abcdef" and returns "abc"; a trimmed value
        // already at or under max is returned whole.
        return trimmed.Length <= max ? trimmed : trimmed.Substring(0, max);
    }

    /// <summary>
    /// Saves one inbox file locally, runs the follow-up step for its document type, keeps a local
    /// receipt record and reports the collection to the service with a staff signature. If nothing
    /// was saved (SavedPath null), none of the follow-ups run and the result is returned as it came
    /// back.
    /// </summary>
    public async Task<CollectResult> CollectAsync(InboxFile file, InboxResponse inbox, CancellationToken ct)
    {
        // Fails before any network call when there is nowhere to save received documents.
        var received = ReceivedFiles ?? throw new CloudException("This computer can't save received documents.", 0, null, null);
        var docTypes = await DocumentTypesAsync(ct);
        // An unknown document type leaves type null, so the generic "Documents" label and default
        // format list below are used.
        var type = docTypes.FirstOrDefault(t => t.Code == file.DocumentType);
        // Consent and approval files override the label and accepted types from the type list,
        // accepting only "consent" or "approval" respectively.
        var consent = file.DocumentType == "records_consent";
        var approval = file.DocumentType == "records_approval";
        var result = await Received.CollectAsync(file, inbox.MaxFileBytes, StaffKeys, inbox.StaffKeyId, received,
            consent ? "Records transfer consent" : approval ? "Records transfer approval" : type?.Label ?? "Documents",
            consent ? new List<string> { "consent" } : approval ? new List<string> { "approval" }
                : type?.AcceptedTypes ?? new[] { "pdf", "jpeg", "png", "heic", "tiff", "docx", "xlsx" },
            TestDownloadHandler, DateTime.Now, ct,
            // The secure page address: public, no secret.
            $"{GetUrl()}/u/{file.RequestPublicId}",
            524288000L);
        // Once the patient's signed consent is received, make the records transfer request PDF.
        if (result.SavedPath is not null && result.Type == "consent")
        {
            // Keys off the saved result's Type rather than the file's declared document type,
            // unlike the two branches below. Only IOException, access and crypto failures are
            // swallowed; any other exception still reaches the caller.
            try
            {
                // Sha256 arrives base64url-encoded; the local steps here and below use it as
                // lowercase hex, while the service message below keeps the base64url form.
                var hash = Convert.ToHexStringLower(Base64Url.DecodeFromChars(result.Sha256!));
                await ConsentCollectedAsync(file.RequestId, result.SavedPath, hash, ct);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException)
            {
                // The consent itself is already saved; the request PDF is an extra.
                Diag.Warn("Couldn't make the medical records transfer request PDF", ex);
            }
        }
        // A patient's approval to pass the records on.
        else if (result.SavedPath is not null && approval)
        {
            // Approval handling is synchronous, unlike the awaited consent step.
            try { RecordsApprovalCollected(file.RequestId, file.RequestPublicId, result.SavedPath); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException)
            {
                // A missing or damaged PDF must never hold up the rest of the request.
                Diag.Warn("Couldn't read a patient's approval", ex);
            }
        }
        // A medical records file straight from the patient.
        else if (result.SavedPath is not null && file.DocumentType == "medical_records")
        {
            // The three follow-up branches are exclusive: a file runs at most one of them.
            try
            {
                // Falls back to the saved file's name when the result carries no name.
                RecordsFileCollected(file.RequestId, file.RequestPublicId, result.SavedPath, result.Name ?? Path.GetFileName(result.SavedPath),
                    result.Bytes, Convert.ToHexStringLower(Base64Url.DecodeFromChars(result.Sha256!)));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException)
            {
                // The file itself is already saved.
                Diag.Warn("Couldn't keep a received records file with its transfer", ex);
            }
        }
        // The receipt record and the service report happen only for a saved file, and after the
        // type-specific step, so a failed PDF or approval step never blocks them.
        if (result.SavedPath is not null)
        {
            var sha = result.Sha256!;
            // A missing result is sent and recorded as "no-reference" so the signed message always
            // has a value.
            var found = result.Result ?? "no-reference";
            Keep(ReceivedRecord.File(file.RequestId, file.FileId, Clock().UtcDateTime, result.Name ?? Path.GetFileName(result.SavedPath), result.Type ?? "", result.Bytes,
                Convert.ToHexStringLower(Base64Url.DecodeFromChars(sha)), found));
            // The timestamp and nonce are fixed before the call, so if StaffAuthorized retries
            // with a fresh token the lambda re-signs exactly the same values.
            var ts = Clock().ToUnixTimeSeconds();
            var nonce = Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(16));
            // Tell the service the file was collected, signed with this computer's staff key.
            await StaffAuthorized(http =>
            {
                // The signed text and the JSON body are built from the same sha, found, ts and
                // nonce, so the service can rebuild the message from the body.
                var sig = StaffKeys!.Sign(Encoding.UTF8.GetBytes(
                    CollectedMessage.For(file.RequestId, file.FileId, sha, found, ts, nonce)));
                return http.PostAsJsonAsync($"v1/requests/{file.RequestId}/files/{file.FileId}/collected",
                    new CollectedRequest(sha, found, ts, nonce, Base64Url.EncodeToString(sig)), JsonOptions, ct);
            }, ct);
        }
        return result;
    }

    /// <summary>
    /// A request's evidence receipt. Staff-bounded when this computer has a staff key registration.
    /// </summary>
    public async Task<RequestEvidence> RequestReceiptAsync(Guid requestId, CancellationToken ct)
    {
        // With a staff key registration the receipt is fetched under a staff session; without one,
        // only the practice authorization is used.
        var path = $"v1/requests/{requestId}/receipt";
        var body = StaffKeys?.Registration is not null
            ? (await StaffAuthorized(http => http.GetAsync(path, ct), ct)).Body
            : (await Authorized(http => http.GetAsync(path, ct), ct)).Body;
        // A JSON "null" body comes back as null here despite the non-null return type, unlike
        // Read<T>.
        return JsonSerializer.Deserialize<RequestEvidence>(body, JsonOptions)!;
    }

    internal void KeepActivity(ActivityItem item)
    {
        // A null Activity store simply skips the entry; storage failures are logged and swallowed.
        try { Activity?.Add(item); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException)
        { Diag.Warn("Couldn't add to the recent activity", ex); }
    }

    /// <summary>Record what this computer collected for an evidence receipt — best-effort, never in the way.</summary>
    private void Keep(ReceivedRecord record)
    {
        // Same pattern as KeepActivity: the record is advisory, so storage failures never reach
        // CollectAsync.
        try { ReceivedRecords?.Add(record); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException)
        {
            // An advisory receipt record; a missing one never holds up the save.
            Diag.Warn("Couldn't keep a record for an evidence receipt", ex);
        }
    }

#if false // Kept out of the build: the public EnsureStaffKeyAsync in CloudClient.StaffKeys.cs is the one built.
    /// <summary>
    /// Makes sure this computer holds a staff key known to the service and returns its key id,
    /// publishing a newly created key first.
    /// </summary>
    private async Task<Guid> EnsureStaffKeyAsync(CancellationToken ct)
    {
        if (StaffKeys is null) throw new InvalidOperationException("Staff key storage isn't available on this computer.");
        // Loads the account's key setup; a setup-less state falls back to an empty key list and
        // the legacy current key.
        var state = await AccountClipboard.LoadAsync(settings.PracticeId, settings.ClipboardSalt, ct);
        var setup = state.Setup ?? new PracticeKeyServiceSetup([], null, null, null);
        var current = setup.Current
            ?? state.LegacyCurrent
            ?? throw new CloudException("Your account needs repairing. Sign out and sign back in.", 428, "key_confirmation_required", null);
        // Reserves a version above both the server's current key and any version already reserved
        // here, e.g. current 3 with NextStaffKeyVersion 5 gives 6.
        var reservedVersion = Math.Max(current.KeyVersion, settings.NextStaffKeyVersion) + 1;
        var all = setup.Keys;
        // A legacy current key missing from the list is appended so the key store sees it as a
        // server-known key.
        if (state.LegacyCurrent is not null && !all.Any(k => k.KeyId == state.LegacyCurrent.KeyId)) all = [.. all, state.LegacyCurrent];
        var serverKeys = new ZensaVik.Contracts.StaffKeys(current.KeyId, current.KeyVersion,
            all.Select(k => new ZensaVik.Contracts.PracticeStaffKey(k.KeyId, k.KeyVersion, k.PublicKey)).ToList());
        // The reservation is saved before Ensure runs, so a failed or interrupted creation never
        // reuses the same version number.
        settings.NextStaffKeyVersion = reservedVersion;
        await Settings.SaveAsync(settings, ct);
        var result = StaffKeys.Ensure(serverKeys, reservedVersion);
        // No registration means an existing key was accepted and there is nothing to publish.
        if (result.Registration is null) return result.KeyId;
        try
        {
            var registration = result.Registration;
            // Publishing uses the practice authorization only, since a staff session needs this
            // key to exist first.
            await Authorized(http => http.PostAsJsonAsync("v1/staff-keys", registration, JsonOptions, ct), ct);
        }
        catch
        {
            // Publication failed: cancel the pending key creation.
            await AccountClipboard.CancelCreationAsync(settings.PracticeId, result.KeyId, ct);
            // Rethrows the original failure after the pending creation is cancelled.
            throw;
        }
        return result.KeyId;
    }
#endif

    /// <summary>
    /// Returns the cached staff token, or opens a new staff session by signing a server challenge
    /// with the staff key.
    /// </summary>
    private async Task<string> StaffTokenAsync(CancellationToken ct)
    {
        // The cache lasts until StaffAuthorized clears it after an invalid-token answer.
        if (staffToken is not null) return staffToken;
        if (StaffKeys is null) throw new InvalidOperationException("Staff key storage isn't available on this computer.");
        var keyId = await EnsureStaffKeyAsync(ct);
        var result = await Authorized(async http =>
        {
            var start = await http.PostAsJsonAsync("v1/staff-sessions", new ZensaVik.Contracts.StaffSessionStart(keyId), JsonOptions, ct);
            var startBody = await start.Content.ReadAsStringAsync(ct);
            // A failed session start is turned into the service's own error instead of a generic
            // status failure.
            if (!start.IsSuccessStatusCode) throw Error(start, startBody);
            var challenge = Read<ZensaVik.Contracts.StaffSessionChallenge>(startBody);
            // The challenge is standard base64, while the signature goes back as base64url.
            var signature = StaffKeys.Sign(Convert.FromBase64String(challenge.ChallengeB64));
            var response = await http.PostAsJsonAsync("v1/staff-sessions/" + challenge.SessionId,
                new ZensaVik.Contracts.StaffSession(Base64Url.EncodeToString(signature)), JsonOptions, ct);
            // The challenge answer's failure surfaces as an HttpRequestException rather than
            // through OnFailure.
            response.EnsureSuccessStatusCode();
            return response;
        }, ct);
        var session = Read<ZensaVik.Contracts.StaffSessionToken>(result.Body);
        staffToken = session.Token;
        return staffToken;
    }

    /// <summary>
    /// Runs a call with both the practice authorization and the staff token header, allowing two
    /// attempts in total.
    /// </summary>
    private async Task<(HttpResponseMessage Response, string Body)> StaffAuthorized(
        Func<HttpClient, Task<HttpResponseMessage>> call, CancellationToken ct)
    {
        for (var attempt = 0; ; attempt++)
        {
            var token = await StaffTokenAsync(ct);
            try
            {
                return await Authorized(http =>
                {
                    // Remove before Add keeps exactly one staff token header on the client, even
                    // if a header from an earlier attempt is present.
                    http.DefaultRequestHeaders.Remove(StaffHeaders.StaffToken);
                    http.DefaultRequestHeaders.Add(StaffHeaders.StaffToken, token);
                    return call(http);
                }, ct);
            }
            catch (CloudException ex) when (attempt == 0 && ex.Code == "staff_token_invalid")
            {
                // One automatic retry with a fresh staff token; a second invalid-token answer reaches the caller.
                staffToken = null;
            }
        }
    }

    /// <summary>Whether this practice may create secure message links right now: a subscription and the Core module.</summary>
    public bool SecureLinksAvailable
    {
        // All four conditions must hold; an expired licence is judged against Clock(), so tests
        // can move time past expiry.
        get { var l = Licence; return l is not null && l.SecureLinks && l.Core && !l.Expired(Clock()); }
    }

    /// <summary>
    /// Why nobody may create a ZensaVik link right now and what to do about it, if anything. Local
    /// and instant: nothing contacts the cloud.
    /// </summary>
    public LinkBlock SendBlock()
        => SecureLinks.Block(Licence, Clock(), settings.IsActivated, Retired);


    /// <summary>
    /// The request is posted as is, and the answer must parse or a CloudException is thrown.
    /// </summary>
    public async Task<CreateTransferResponse> CreateTransferAsync(CreateTransfer request, CancellationToken ct)
        => Read<CreateTransferResponse>((await Authorized(http =>
            http.PostAsJsonAsync("v1/transfers", request, JsonOptions, ct), ct)).Body);

    /// <summary>
    /// Asks the service for a fresh upload address for one file of the transfer, by its index.
    /// </summary>
    public async Task<string> UploadUrlAsync(Guid transferId, int index, CancellationToken ct)
        => Read<UploadUrlResponse>((await Authorized(http =>
            http.PostAsync($"v1/transfers/{transferId}/files/{index}/upload-url", null, ct), ct)).Body).Url;

    /// <summary>
    /// Streams one sealed file up, block by block, reporting bytes sent.
    /// A pause is just the caller cancelling; the blocks already sent stay uploaded.
    /// </summary>
    public async Task UploadFileAsync(Guid transferId, TransferUpload upload, Stream ciphertext,
        long length, IProgress<long>? progress, CancellationToken ct)
    {
        // The length is checked before any bytes are read, so an oversized file sends nothing.
        if (length > upload.MaxCiphertextBytes)
            throw new CloudException("A file is bigger than ZensaVik expected. Start the send again.", 0, null, null);

        var url = upload.Url;
        // A zero or negative block size from the service falls back to DefaultBlockBytes.
        var blockBytes = upload.BlockBytes > 0 ? upload.BlockBytes : DefaultBlockBytes;

        using var http = Http.Create(TestUploadHandler);
        http.Timeout = TimeSpan.FromMinutes(10); // one block can take a while to cross a slow uplink
        // One buffer is reused for every block; it is at least one byte, so a zero-length file
        // still gets a valid buffer. For example, a 4 MiB block size and a 10 MiB file gives a 4
        // MiB buffer and blocks of 4, 4 and 2 MiB.
        var buffer = new byte[(int)Math.Min(blockBytes, Math.Max(length, 1))];
        var ids = new List<string>();
        long sent = 0;
        while (sent < length)
        {
            // The last block is cut to what remains; ReadExactlyAsync throws if the stream ends
            // before length bytes are read.
            var size = (int)Math.Min(buffer.Length, length - sent);
            await ciphertext.ReadExactlyAsync(buffer.AsMemory(0, size), ct);
            // Ids are numbered in sending order, so the list committed below keeps the file's byte
            // order.
            var id = BlockId(ids.Count);
            await Send($"comp=block&blockid={Uri.EscapeDataString(id)}", () =>
            {
                // The content is built anew on each attempt, so a retry never reuses a content
                // object that was already sent.
                var content = new ByteArrayContent(buffer, 0, size);
                content.Headers.ContentLength = size;
                return content;
            });
            // An id is recorded only after its block succeeded, so progress and the block list
            // never count a failed block.
            ids.Add(id);
            sent += size;
            progress?.Report(sent);
        }

        // The final PUT commits the sent blocks in order; a zero-length file commits an empty
        // list.
        var list = "<?xml version=\"1.0\" encoding=\"utf-8\"?><BlockList>"
                 + string.Concat(ids.Select(b => "<Latest>" + b + "</Latest>")) + "</BlockList>";
        await Send("comp=blocklist", () => new StringContent(list, new UTF8Encoding(false), "application/xml"));

        async Task Send(string query, Func<HttpContent> body)
        {
            // Attempts 0 to 4 give at most five tries; only the last one turns a transport failure
            // into a CloudException.
            for (var attempt = 0; ; attempt++)
            {
                // A caller's cancellation stops the loop before the next try; the filters below
                // never swallow it.
                ct.ThrowIfCancellationRequested();
                try
                {
                    using var response = await http.PutAsync(With(url, query), body(), ct);
                    // A non-retryable status fails at once with the service's error details.
                    if (response.IsSuccessStatusCode) return;
                    // Anything else — a transport failure, a timeout, a momentary error from ZensaVik's end — or an expired secure link
                    // is retried a few times: a block already sent stays uploaded, so only the failed one is redone.
                    if (!Retryable(response) || attempt >= 4) throw FailureWith(response, await Details(response), string.Empty);
                }
                catch (HttpRequestException ex) when (attempt >= 4)
                {
                    throw new CloudException("The upload kept timing out. Start the send again.", 0, null, null, ex);
                }
                catch (TaskCanceledException ex) when (!ct.IsCancellationRequested && attempt >= 4)
                {
                    throw new CloudException("The upload kept timing out. Start the send again.", 0, null, null, ex);
                }
                catch (IOException ex) when (attempt >= 4)
                {
                    throw new CloudException("The internet connection dropped during the upload. Start the send again.", 0, null, null, ex);
                }
                catch (Exception e) when (e is HttpRequestException or IOException || e is TaskCanceledException && !ct.IsCancellationRequested)
                {
                }
                await Pause(attempt, ct);
            }
        }
    }

    /// <summary>
    /// Zero-padding to six digits keeps every id the same length: "block-" plus six digits is 12
    /// ASCII bytes, which encode to 16 base64 characters with no padding.
    /// </summary>
    internal static string BlockId(int n) => Convert.ToBase64String(Encoding.ASCII.GetBytes("block-" + n.ToString("D6")));

    /// <summary>
    /// Appends the query with "&amp;" when the address already has a query string, otherwise with
    /// "?".
    /// </summary>
    private static string With(string url, string query)
        => url + (url.Contains('?') ? "&" : "?") + query;

    public async Task<CompleteTransferResponse> CompleteTransferAsync(Guid transferId, CompleteTransfer request, CancellationToken ct)
        => Read<CompleteTransferResponse>((await Authorized(http =>
            http.PostAsJsonAsync($"v1/transfers/{transferId}/complete", request, JsonOptions, ct), ct)).Body);

    public async Task<List<TransferSummary>> TransfersAsync(DateTime since, CancellationToken ct)
    {
        // The time is converted to UTC and written with a trailing Z, then escaped for the query
        // string.
        var from = Uri.EscapeDataString(since.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'"));
        // A JSON "null" answer becomes an empty list.
        return JsonSerializer.Deserialize<List<TransferSummary>>(
            (await Authorized(http => http.GetAsync($"v1/transfers?since={from}", ct), ct)).Body,
            JsonOptions) ?? [];
    }

    public async Task<TransferSummary> TransferAsync(Guid transferId, CancellationToken ct)
        => Read<TransferSummary>((await Authorized(http =>
            http.GetAsync($"v1/transfers/{transferId}", ct), ct)).Body);

    /// <summary>A sent transfer's evidence receipt.</summary>
    public async Task<TransferEvidence> TransferReceiptAsync(Guid transferId, CancellationToken ct)
        => Read<TransferEvidence>((await Authorized(http =>
            http.GetAsync($"v1/transfers/{transferId}/receipt", ct), ct)).Body);

    /// <summary>
    /// Gets the receipt-signing public keys from the service's well-known path.
    /// Null if they can't be fetched.
    /// </summary>
    public async Task<ReceiptKeySet?> ReceiptKeysAsync(CancellationToken ct)
    {
        // Uses its own client and no practice authorization, since the keys sit at a public path.
        using var http = Client();
        try
        {
            using var resp = await Send(() => http.GetAsync(Receipts.KeysPath.TrimStart('/'), ct));
            // Any unsuccessful status, or a CloudException from sending, gives null instead of an
            // error, so callers must handle a missing key set.
            if (!resp.IsSuccessStatusCode) return null;
            return ReceiptVerifier.ReadKeys(await resp.Content.ReadAsStringAsync(ct));
        }
        catch (CloudException) { return null; }
    }

    /// <summary>Revokes a transfer this computer sent.</summary>
    public Task RevokeTransferAsync(Guid transferId, CancellationToken ct)
        => Authorized(http => http.DeleteAsync($"v1/transfers/{transferId}", ct), ct);

    /// <summary>Issues a transfer's phone code.</summary>
    public Task<PhoneCodeResponse> IssuePhoneCodeAsync(Guid transferId, string? staffName, CancellationToken ct)
        => IssuePhoneCodeAsync(transferId, staffName, null, ct);

    /// <summary>Issues a transfer's phone code, passing on whether the email was matched.</summary>
    public async Task<PhoneCodeResponse> IssuePhoneCodeAsync(Guid transferId, string? staffName, bool? emailMatched, CancellationToken ct)
    {
        // The staff name is cleaned to at most 100 characters before sending; a null emailMatched
        // is passed on unchanged.
        var response = await Authorized(http => http.PostAsJsonAsync(
            $"v1/transfers/{transferId}/phone-code",
            new PhoneCodeRequest(RecordSubject.Clean(staffName, 100), true, true, emailMatched),
            JsonOptions, ct), ct);
        var result = Read<PhoneCodeResponse>(response.Body);
        // Logs how many codes this link has used against its limit.
        Diag.Info($"Give them a code: code {result.IssuedSoFar} of {result.Limit} issued for link {transferId}");
        return result;
    }

    /// <summary>
    /// Any JSON error, or a body that deserialises to null such as "null", becomes one
    /// CloudException with an update message.
    /// </summary>
    private static T Read<T>(string body)
    {
        try { return JsonSerializer.Deserialize<T>(body, JsonOptions) ?? throw new JsonException("empty"); }
        catch (JsonException)
        {
            throw new CloudException("The ZensaVik service sent an answer this version can't read. Update ZensaVik.", 0, null, null);
        }
    }

    /// <summary>
    /// A key setup paired with its current key and the next key version.
    /// </summary>
    private sealed record KeyState(PracticeKeySetup Setup, PracticeKeyDto? Current, int NextVersion);

    /// <summary>
    /// Pairs a local outgoing-records item with whoever has claimed it, if anyone.
    /// </summary>
    public sealed record RecordsOutOpenResult(RecordsOutLocal Local, string? ClaimedBy);

    public sealed partial record RecordsAutoSendResult(Guid RequestId, string? FromPractice, string? State, string? Problem, bool Notify);
}
