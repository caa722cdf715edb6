/*
 * Prepares and sends a patient's records for an outgoing records request, and also backs the
 * practice's document requests, inbox and approval collection. A staff-picked file is checked and
 * hashed into a RecordsOutLocal, the list is ticked as checked, the request is queued, and
 * SendRecordsOutAsync uploads each unsent file and then submits. Every step returns a new
 * RecordsOutLocal and, when the RecordsOut store is set, saves it, so callers must carry on with
 * the returned value. Sends run one at a time behind recordsOutGate, with the request being sent
 * and its progress exposed for the screen. Upload tokens and server limits are cached per request
 * under the recordsOutTokens lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http.Json;
using System.Text.Json;
using ZensaVik.Contracts;
using ZensaVik.Crypto;

namespace ZensaVik.Core;

public sealed partial class CloudClient
{
    /// <summary>Adds a file the staff picked to the records request being prepared here.
    /// Runs the same checks as the patient's drop page: the type is worked out from the
    /// file and kept, and its checksum is recorded.</summary>
    /// <remarks>Returns null if the file was added, or why it wasn't.</remarks>
    public string AddRecordsOutFile(ref RecordsOutLocal local, string path, UploadLimits limits)
    {
        // Each check returns a message the staff can read, and a failed check changes nothing.
        var info = new System.IO.FileInfo(path);
        if (!info.Exists)
            return "That file isn't there any more.";
        if (info.Length > limits.MaxFileBytes)
            return $"{info.Name} is too big to send.";
        var files = local.Files ?? new System.Collections.Generic.List<RecordsOutFile>();
        // Adding a path that is already on the list, compared without regard to case, counts as
        // success and changes nothing.
        if (files.Any(f => string.Equals(f.Path, path, System.StringComparison.OrdinalIgnoreCase)))
            return null;
        // Only files not yet sent count against FilesLeft, so files that were already sent don't
        // use up room for new ones.
        if (files.Count(f => f.SentAt is null) >= limits.FilesLeft)
            return "That's as many files as this request can take.";
        string sum;
        RequestFileTypes.TypeCheck check;
        using (var stream = System.IO.File.OpenRead(path))
        {
            check = RequestFileTypes.Check(stream, info.Name, limits.Types);
            // The type check has read from the stream, so it is rewound so that the checksum
            // covers the whole file from its first byte.
            stream.Position = 0;
            sum = System.Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(stream));
        }
        var problem = check.Problem;
        if (problem is not null)
            return $"{info.Name}: " + problem.Replace(", so it wasn't saved", "")
                       .Replace("so it wasn't saved", "").TrimEnd(' ', ',');
        // Adding a path takes it off Skipped, so a file removed earlier and then added again is no
        // longer treated as skipped.
        local = local with
        {
            Files = [.. files, new RecordsOutFile(path, info.Name, check.Type, info.Length, sum)],
            Skipped = local.Skipped?.Where(p => !string.Equals(p, path,
                             System.StringComparison.OrdinalIgnoreCase)).ToList(),
        };
        // Whatever the store returns becomes the caller's copy; with no store, or a null result,
        // the in-memory copy is used.
        local = RecordsOut?.Save(local) ?? local;
        return null;
    }

    /// <summary>Takes a file back out of the request being prepared. One that's already been sent
    /// stays sent, so the practice and the patient are never shown something different
    /// from what the clinic has on record.</summary>
    public RecordsOutLocal RemoveRecordsOutFile(RecordsOutLocal local, RecordsOutFile file)
    {
        // A file that has been sent can't be removed, and the request comes back unchanged.
        if (file.SentAt is not null) return local;
        // The path is first filtered out of Skipped and then added at the end, so it appears there
        // once. For example, Skipped ["a.pdf"] plus a removed "A.PDF" gives ["A.PDF"].
        var updated = local with
        {
            Files = (local.Files ?? new()).Where(f =>
                !string.Equals(f.Path, file.Path, System.StringComparison.OrdinalIgnoreCase)).ToList(),
            Skipped = [.. (local.Skipped ?? new()).Where(p =>
                !string.Equals(p, file.Path, System.StringComparison.OrdinalIgnoreCase)), file.Path],
        };
        return RecordsOut?.Save(updated) ?? updated;
    }

    public UploadLimits RecordsOutLimits(RecordsOutLocal local)
    {
        // The lastLimits cache is read under the same lock that guards recordsOutTokens.
        lock (recordsOutTokens)
            if (lastLimits.TryGetValue(local.RequestId, out var cached)) return cached;
        // The server's defaults, until it has given limits for this request.
        return new UploadLimits(20, 20, 524_288_000, ["pdf", "xml"]);
    }

    public RecordsOutLocal FilesChecked(RecordsOutLocal local)
    {
        // The stored copy of the request is brought in through KeepingFrom before any change, so
        // the tick is made against what was last saved.
        local = local.KeepingFrom(RecordsOut?.Find(local.RequestId));
        var updated = local with
        {
            CheckedAt = Clock().UtcDateTime,
            CheckedBy = StaffWho(),
            CheckedSha256 = [.. local.ToSend.Select(f => f.Sha256Hex)],
        };
        return RecordsOut?.Save(updated) ?? updated;
    }

    public RecordsOutLocal QueueRecordsOut(RecordsOutLocal local)
    {
        // The stored copy is brought in first, so a send that another path has already finished
        // makes this call return without changing anything.
        local = local.KeepingFrom(RecordsOut?.Find(local.RequestId));
        if (local.SentAt is not null) return local;
        // The checks run in a fixed order (patient matched, approval asked, files ticked), so the
        // staff see the first step still to do.
        if (local.MatchedAt is null)
            throw new CloudException("Confirm the patient first.");
        if (local.ApprovalAskedAt is null)
            throw new CloudException("Ask the patient for their approval first.");
        if (!local.FilesChecked)
            throw new CloudException("Tick that these are the patient's records first.");
        // Queuing clears any earlier send problem and moves the request to the "send" step.
        var updated = local with
        {
            QueuedAt = Clock().UtcDateTime,
            QueuedBy = StaffWho(),
            SendProblem = null,
            SendProblemAt = null,
            Step = "send",
        };
        return RecordsOut?.Save(updated) ?? updated;
    }

    /// <summary>
    /// This is set to the request's id only while a send holds the gate, and is null at all other
    /// times.
    /// </summary>
    public System.Guid? RecordsOutSending { get; private set; }

    /// <summary>
    /// This holds the last progress reported as (file number, file count, fraction of that file),
    /// and each send starts it again at zero.
    /// </summary>
    public (int Done, int Total, double Fraction) RecordsOutProgress { get; private set; }

    public async System.Threading.Tasks.Task<RecordsOutLocal> SendRecordsOutAsync(
        RecordsOutLocal local, System.IProgress<(int, int, double)> progress, System.Threading.CancellationToken ct)
        => (await SendOnceAsync(local, progress, ct)).Local;

    /// <summary>
    /// StartedHere is false when the request turned out to be sent already, so the caller can tell
    /// a send made here from one found finished.
    /// </summary>
    private async System.Threading.Tasks.Task<(RecordsOutLocal Local, bool StartedHere)> SendOnceAsync(
        RecordsOutLocal local, System.IProgress<(int, int, double)> progress, System.Threading.CancellationToken ct)
    {
        // Sends are serialised, so two calls for the same request can't upload the same files at
        // once.
        await recordsOutGate.WaitAsync(ct);
        try
        {
            // The request is reloaded only after the gate is held, so a send that finished while
            // this call waited is seen as sent.
            local = local.KeepingFrom(RecordsOut?.Find(local.RequestId));
            if (local.SentAt is not null) return (local, false);
            RecordsOutSending = local.RequestId;
            RecordsOutProgress = (0, 0, 0);
            // Each report is copied into RecordsOutProgress before being passed on, so the screen
            // can show progress even when the caller's progress is null.
            IProgress<(int, int, double)> reporting = new System.Progress<(int Done, int Total, double Fraction)>(p =>
            {
                RecordsOutProgress = p;
                progress?.Report(p);
            });
            return (await SendCoreAsync(local, reporting, ct), true);
        }
        finally
        {
            // This runs even when the send throws or is cancelled, so the busy marker and the gate
            // are always released.
            RecordsOutSending = null;
            recordsOutGate.Release();
        }
    }

    private async System.Threading.Tasks.Task<RecordsOutLocal> SendCoreAsync(
        RecordsOutLocal local, System.IProgress<(int, int, double)> progress, System.Threading.CancellationToken ct)
    {
        if (!local.MaySend)
            throw new CloudException("Send turns on once the patient approves, or you override.",
                0, "not_approved");
        // The stored link is parsed against this host. If it can't be parsed, the send stops
        // before anything is uploaded.
        var parsed = RecordsOutLink.Parse(local.Link, GetHost())
                     ?? throw new CloudException("The link for this request isn't on this PC. Paste it again.", 0, "link_missing");
        // The key hash from the link has to match the public id, the key id and the encryption key
        // stored for this request, otherwise the send stops with "link_mismatch".
        var keyHashBytes = parsed.KeyHashBytes;
        var publicId = parsed.PublicId;
        // The same check the staff app makes on their own PC, run on the stored link.
        if (!ZensaVik.Crypto.KeyHash.Matches(keyHashBytes, publicId, local.KeyId.ToString("D"),
                System.Buffers.Text.Base64Url.DecodeFromChars(local.EncPublicKey)))
            throw new CloudException("This link doesn't check out: nothing has been sent. Call the practice that asked.",
                0, "link_mismatch");
        string token;
        // A cached token is used only while its ExpiresAt is later than now; otherwise the token
        // is empty.
        lock (recordsOutTokens)
            token = recordsOutTokens.TryGetValue(local.RequestId, out var cached) && cached.ExpiresAt > Clock().UtcDateTime
                ? cached.Token : "";
        if (token.Length == 0)
        {
            // Nothing held here this sitting - open the request again to get one.
            local = (await OpenRecordsOutAsync(parsed,
                System.IO.Path.GetDirectoryName(local.ExportFolder ?? System.IO.Path.GetTempPath()), ct)).Local;
            // The token is read again after reopening the request, from the entry that reopening
            // left in recordsOutTokens.
            lock (recordsOutTokens) token = recordsOutTokens[local.RequestId].Token;
        }
        using var http = Http.Create(TestRecordsOutHandler);
        http.BaseAddress = new System.Uri(GetUrl().TrimEnd('/') + "/");
        // The long timeout lets large files finish within a single request.
        http.Timeout = System.TimeSpan.FromMinutes(30);
        var files = (local.Files ?? new()).ToList();
        var todo = files.Where(f => f.SentAt is null).ToList();
        for (var i = 0; i < todo.Count; i++)
        {
            // The loop index is copied so each progress callback reports its own file. For
            // example, the second of three files at half way reports (2, 3, 0.5).
            var f = todo[i]; int n = i;
            // The getter and setter let the uploader replace the token partway through, and later
            // files and the final submit then use the new one.
            var sum = await RecordsUploader.UploadAsync(http, local.PublicId, () => token, fresh => token = fresh,
                local.KeyId, System.Buffers.Text.Base64Url.DecodeFromChars(local.EncPublicKey),
                f.Path, f.Name, f.Type, StaffKeys!.Sign,
                new System.Progress<double>(p => progress.Report((n + 1, todo.Count, p))), ct);
            // The checksum the upload returns must match the one taken when the file was added, so
            // a file edited since then stops the send.
            if (!string.Equals(sum, f.Sha256Hex, System.StringComparison.OrdinalIgnoreCase))
                throw new CloudException($"{f.Name} changed after it was checked. Remove it and add it again.", 0, "file_changed");
            // Saved after every file, so a send interrupted halfway carries on where it stopped
            // and never uploads the same file twice.
            files[files.IndexOf(f)] = f with { SentAt = Clock().UtcDateTime };
            local = local with { Files = files.ToList() };
            RecordsOut?.Save(local);
        }
        // Submitting happens only after every file has been uploaded and marked.
        try { await RecordsUploader.SubmitAsync(http, local.PublicId, token, ct); }
        catch (CloudException e) when (e.Code == AlreadySent && todo.Count == 0)
        {
            // Everything on the list is marked sent and the server already has the request: this
            // PC finished the whole send moments ago and the page never heard about it.
            Diag.Info("A records request was already submitted from this PC; marked as sent.");
        }
        // SentBy takes the person who queued the request, and falls back to whoever is working now
        // if nobody queued it.
        local = local with
        {
            SentAt = Clock().UtcDateTime, SentBy = local.QueuedBy ?? StaffWho(),
            Step = "finish", QueuedAt = null, SendProblem = null, SendProblemAt = null,
        };
        RecordsOut?.Save(local);
        return local;
    }

    /// <summary>Writes the confirmation note sitting in this request's folder, ready for the staff to print, download or take on to the patient.</summary>
    public RecordsOutLocal MakeRecordsOutNote(RecordsOutLocal local)
    {
        var folder = local.ExportFolder
                     ?? throw new CloudException("This request's folder isn't on this PC.");
        // The name is built from the patient's name and the current time and then passed through
        // SafeName.Unique for this folder.
        var path = SafeName.Unique(folder,
            RecordsOutNote.FileName(local.PatientName, Clock().UtcDateTime));
        // The note carries the consent fingerprint, so it can be matched to the consent that was
        // recorded.
        System.IO.File.WriteAllBytes(path, RecordsOutNote.Pdf(local, ConsentFingerprint(local)));
        // The note's path is saved so that clean-up can delete it later.
        local = local with { NotePdfPath = path };
        RecordsOut?.Save(local);
        return local;
    }

    /// <summary>A SHA-256 fingerprint of the patient's consent, or null if there isn't one.</summary>
    public static string ConsentFingerprint(RecordsOutLocal local)
    {
        var c = local.Data?.Consent;

        // Only a JSON object counts as consent. A missing value, null or any other kind gives
        // null, and no fingerprint is printed.
        return c is { ValueKind: System.Text.Json.JsonValueKind.Object }
            ? System.Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(
                System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(c)))
            : null;
    }

    /// <summary>Deletes this request's folders and files from this PC and clears what is kept
    /// about it, recording when that was done.</summary>
    public RecordsHygiene.Result CleanUpRecordsOut(RecordsOutLocal local, System.Collections.Generic.IReadOnlyList<string> zensaVikFolders)
    {
        // Files are gathered from every folder tied to the request, including subfolders, together
        // with the two PDFs and the original picked files.
        var folders = RecordsOutFolders(local, zensaVikFolders);
        var candidates = new System.Collections.Generic.List<string>();
        foreach (var folder in folders) candidates.AddRange(System.IO.Directory.GetFiles(folder, "*", System.IO.SearchOption.AllDirectories));
        candidates.AddRange(new[] { local.RequestPdfPath, local.NotePdfPath }.OfType<string>());
        candidates.AddRange((local.Files ?? new()).Select(f => f.Path));
        // Paths are de-duplicated without regard to case before being handed to
        // RecordsHygiene.Delete along with the ZensaVik folders.
        var result = RecordsHygiene.Delete(candidates.Distinct(System.StringComparer.OrdinalIgnoreCase), zensaVikFolders);
        // A folder is removed only when it is empty. Anything left in it keeps the folder, and a
        // failure is logged rather than thrown.
        foreach (var folder in folders)
            try { if (System.IO.Directory.Exists(folder) && !System.IO.Directory.EnumerateFileSystemEntries(folder).Any()) System.IO.Directory.Delete(folder); }
            catch (System.Exception ex) when (ex is System.IO.IOException or System.UnauthorizedAccessException)
            { Diag.Warn("Couldn't remove a records out folder", ex); }
        // The record is kept with its sensitive fields cleared and CleanedAt set. The saved copy
        // isn't returned, only the deletion result.
        RecordsOut?.Save(local with
        {
            DataJson = null, Files = null, Mobile = null, ApprovalDob = null, OverrideNote = null,
            RequestPdfPath = null, NotePdfPath = null, CleanedAt = Clock().UtcDateTime,
        });
        return result;
    }

    /// <summary>The folders tied to this request: the one shown to the staff and any under
    /// the given folders whose name ends with the start of its public id.</summary>
    public static IReadOnlyList<string> RecordsOutFolders(RecordsOutLocal local, IReadOnlyList<string> zensaVikFolders)
    {
        var folders = new List<string>();
        if (local.ExportFolder is { } f && System.IO.Directory.Exists(f))
            folders.Add(f);
        // Folder names are matched on a space followed by the first eight characters of the public
        // id. For example, "ab12cd34…" matches "Smith ab12cd34" directly under each root; deeper
        // folders are not searched.
        if (local.PublicId is { Length: >= 8 } id)
            foreach (var root in zensaVikFolders.Where(System.IO.Directory.Exists))
                folders.AddRange(System.IO.Directory.EnumerateDirectories(root, "* " + id[..8]));
        // Full paths de-duplicate the export folder when it is also found by name.
        return folders.Select(System.IO.Path.GetFullPath).Distinct(System.StringComparer.OrdinalIgnoreCase).ToList();
    }

    private string StaffWho()
        => settings.StaffName.Trim() is { Length: > 0 } name ? name : StaffKeys?.DisplayName() ?? System.Environment.UserName;

    public IStaffKeys StaffKeys { get; set; }

    public IReceivedFiles ReceivedFiles { get; set; }

    public ReceivedStore ReceivedRecords { get; set; }

    public ActivityStore Activity { get; set; }

    /// <summary>Why this PC can't collect received files, or null if it can.</summary>
    public string CollectUnavailable() => CollectBlock().Detail;

    /// <summary>The short form of <see cref="CollectUnavailable"/>, for when there isn't much room.</summary>
    public string CollectUnavailableShort() => CollectBlock().Short;

    private (string Detail, string Short) CollectBlock()
    {
        // The order matters: no staff keys blocks first, then an ended collection window, and a
        // retired PC never reaches the licence check.
        if (StaffKeys is null)
            return ("Received files aren't available on this PC yet.", "Not available on this PC yet");
        // A removed PC still collects until its time to collect has passed.
        if (Retired && CollectUntil is { } until && until <= Clock())
            return ("This PC was removed from the practice, and its time to collect files here has ended.",
                    "Time to collect has ended");
        // A removed PC with its own registration still collects; one without has nothing waiting.
        if (Retired && StaffKeys.Registration is not null)
            return (null, null);
        if (Retired)
            return ("Nothing is waiting for you here. This PC was removed from the practice "
                    + "before you asked for any files on it.", "Nothing to collect on this PC");
        if (Licence is null)
            return ("Activate ZensaVik to collect received files.", "Activate ZensaVik to collect");
        return (null, null);
    }

    /// <summary>Why the staff screen can't load requests here, if it can't.</summary>
    public string RequestsUnavailable() => RequestsBlock().Detail;

    public string RequestsUnavailableShort() => RequestsBlock().Short;

    private (string Detail, string Short) RequestsBlock()
    {
        // Retired comes before licence, so a removed PC is told why even if it still holds a
        // licence.
        if (StaffKeys is null)
            return ("Requesting files isn't available on this PC yet.", "Not available on this PC yet");
        if (Retired)
            return ("This PC was removed from the practice, so it can't request files.", "This PC was removed from the practice");
        if (Licence is null)
            return ("Activate ZensaVik to request files.", "Activate ZensaVik to request files");
        if (!Licence.Requests)
            return ("Requesting files isn't in your plan yet.", "Not included in your plan yet");
        return (null, null);
    }

    /// <summary>A preview of the consent question, for the staff app.</summary>
    public string ConsentPreviewUrl(string practice, string doctor, string providerNumber, string location)
        => RecordsConsentPreview.Url(GetUrl(), practice, doctor, providerNumber, location);

    private string GetUrl()
    {
        var server = new System.Uri(settings.ServerUrl);
        var host = server.Host.StartsWith("api.", System.StringComparison.OrdinalIgnoreCase) ?
            "get." + server.Host[4..] : server.Host;
        var b = new System.UriBuilder(server.Scheme, host, server.IsDefaultPort ? -1 : server.Port);
        return b.Uri.ToString().TrimEnd('/');
    }

    public async System.Threading.Tasks.Task<System.Collections.Generic.IReadOnlyList<DocumentTypeInfo>> DocumentTypesAsync(System.Threading.CancellationToken ct)
    {
        // The list is fetched once and then reused, and a null body is stored as an empty list.
        if (documentTypes != null) return documentTypes;
        var body = (await Authorized(http => http.GetAsync("v1/document-types", ct), ct)).Body;
        return documentTypes = System.Text.Json.JsonSerializer.Deserialize<System.Collections.Generic.List<DocumentTypeInfo>>(body, JsonOptions)
            ?? new();
    }

    public async System.Threading.Tasks.Task<RequestCreated> CreateRequestAsync(string documentType, string mobile,
        bool verifyBySms, bool sendSms, int expiresInDays, System.Threading.CancellationToken ct,
        string identityCheck = null, string email = null, LocalOnly local = null, bool photoId = false)
    {
        string e164 = null;
        // Identity checks are optional - the fragment key still protects the link either way.
        // Normalise before anything else, so a malformed number is rejected rather than silently saved without verification.
        if (!string.IsNullOrWhiteSpace(mobile))
            e164 = Mobile.Normalise(mobile)
                   ?? throw new CloudException("That mobile number wasn't accepted. Enter an Australian mobile number, like 0412 345 678.");
        var staffKeyId = await EnsureStaffKeyAsync(ct);
        var info = StaffKeys.Current();
        var publicId = Ids.NewRequestPublicId();
        // The hash ties the public id to this staff key and its encryption key. It is sent to the
        // server and also becomes the link's fragment.
        var hash = System.Buffers.Text.Base64Url.EncodeToString(KeyHash.Compute(
            publicId, staffKeyId.ToString("D"), info.EncPublicKey));
        var (_, body) = await StaffAuthorized(http => http.PostAsJsonAsync("v1/requests",
            new CreateDocumentRequest(documentType, publicId, hash,
                identityCheck is null ? verifyBySms : identityCheck is "sms" or "signin_sms",
                e164, sendSms, expiresInDays, identityCheck,
                string.IsNullOrWhiteSpace(email) ? null : email.Trim(), PhotoId: photoId), JsonOptions, ct), ct);
        var created = System.Text.Json.JsonSerializer.Deserialize<CreateDocumentResponse>(body, JsonOptions);
        // Kept here too, so a history shows who asked even if a download to this PC never happens.
        Keep(ReceivedRecord.Request(created.RequestId, Clock().UtcDateTime, documentType,
            string.IsNullOrWhiteSpace(email) ? null : email.Trim(), StaffKeys.DisplayName()));
        // The activity line shows only the mobile's last three digits, with the subject and ID
        // details taken from the local-only data when present.
        KeepActivity(new ActivityItem("request", created.RequestId, Clock().UtcDateTime,
            ActivityItem.RecipientText(local, email, e164 != null ? Mobile.LastThree(e164) : null),
            local?.Subject?.Name, local?.Subject?.Reference, created.ExpiresAt, "waiting",
            null, false, null, local?.IdName, local?.IdDobText));
        return new RequestCreated($"{GetUrl()}/u/{publicId}#{hash}", created);
    }

    /// <summary>The requests this practice has asked patients for.</summary>
    public async System.Threading.Tasks.Task<System.Collections.Generic.List<DocumentRequestSummary>> RequestsAsync(
        bool open, System.Threading.CancellationToken ct, System.DateTime? since = null)
    {
        // Asking for open requests wins over since. Since is sent as UTC to the second in a fixed
        // invariant format and escaped for the query.
        var path = open ? "v1/requests?status=open"
            : since is { } s ? $"v1/requests?since={System.Uri.EscapeDataString(s.ToUniversalTime().ToString(
                  "yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture))}"
            : "v1/requests";
        // An approved PC is the practice now, with no licence token - its own key is
        // what the server knows it by.
        var body = StaffKeys?.Registration is null
            ? (await Authorized(http => http.GetAsync(path, ct), ct)).Body
            : (await StaffAuthorized(http => http.GetAsync(path, ct), ct)).Body;
        return System.Text.Json.JsonSerializer.Deserialize<System.Collections.Generic.List<DocumentRequestSummary>>(body, JsonOptions) ?? new();
    }

    /// <summary>
    /// Closing always uses the licence-authorised call, unlike listing.
    /// </summary>
    public System.Threading.Tasks.Task CloseRequestAsync(System.Guid requestId, System.Threading.CancellationToken ct)
        => Authorized(http => http.DeleteAsync($"v1/requests/{requestId}", ct), ct);

    /// <summary>The inbox of files waiting for this practice.</summary>
    public async System.Threading.Tasks.Task<InboxResponse> InboxAsync(System.Threading.CancellationToken ct)
    {
        var (_, body) = await StaffAuthorized(http => http.GetAsync("v1/inbox", ct), ct);
        return System.Text.Json.JsonSerializer.Deserialize<InboxResponse>(body, JsonOptions);
    }

    public async System.Threading.Tasks.Task<int> CollectRecordsApprovalsAsync(System.Threading.CancellationToken ct)
    {
        // With no store there is nothing to update, so the inbox isn't fetched.
        if (RecordsOut is null) return 0;
        var inbox = await InboxAsync(ct);
        var collected = 0;
        // Only records approvals are collected here. Each failure is logged and skipped, and only
        // successes are counted.
        foreach (var file in inbox.Files.Where(f => f.DocumentType == "records_approval"))
        {
            var result = await CollectAsync(file, inbox, ct);
            if (result.Problem is null) collected++;
            else Diag.Warn("A patient's approval couldn't be collected: " + result.Problem);
        }
        return collected;
    }
}
