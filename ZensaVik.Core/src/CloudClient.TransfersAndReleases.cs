/*
 * Handles the practice's side of records transfers and records releases. When a consent form is
 * collected, it files the form as a PDF and saves it to the local transfer store. Records that
 * arrive are filed against the transfer whose link they belong to. Both steps queue prompts in a
 * shared list that callers drain under a lock. Resend, cancel and clean-up close server requests
 * and set the transfer's status before deleting local files and cutting the stored transfer down
 * to its identifiers. Records-out calls hold the request's state in RecordsOutLocal, and each
 * change to a server request must carry the key hash read from the link stored on this PC.
 */
using System;
using System.Buffers.Text;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ZensaVik.Contracts;
using ZensaVik.Crypto;

namespace ZensaVik.Core;

public sealed partial class CloudClient
{
    /// <summary>
    /// Takes only the host part of GetUrl(), so links are matched against the service's host and
    /// not its full base address.
    /// </summary>
    private string GetHost() => new Uri(GetUrl()).Host;

    // ---------- Records consent -------------------------------------

    /// <summary>
    /// The patient's signed consent form has been collected. File it with
    /// the transfer, step it on to identity verification and raise the
    /// prompt - this is the PC's version of a collected receipt.
    /// </summary>
    public async Task<RecordsTransferLocal?> ConsentCollectedAsync(
        Guid consentRequestId, string jsonPath, string consentSha256Hex, CancellationToken ct)
    {
        // A transfer found here means this PC started it; with no store, or no transfer for this
        // consent request, nothing is read, written or prompted.
        var store = RecordsTransfers;
        var local = store?.ForConsent(consentRequestId);
        if (store is null || local is null)
        {
            // Another PC's transfer. Leave it alone completely - it's
            // still referenced by the request on the server, and removing
            // that reference from here orphans it there for good.
            return null;
        }

        // Parse returns a pair; only the answers are used, and with none the JSON is left as it is
        // and the caller gets null.
        var (answers, _) = RecordsConsentAnswers.Parse(File.ReadAllBytes(jsonPath));
        if (answers is null)
        {
            // Nothing has been saved yet, so an unreadable consent leaves the stored transfer and
            // the prompt list untouched.
            return null;
        }

        // Record how the patient's identity was checked, so the staff
        // member can see it before any record comes out.
        string idCheck;
        try
        {
            // Only the three exception types in the filter fall back below; any other failure,
            // cancellation included, leaves this method with nothing saved.
            idCheck = await ConsentCheckAsync(consentRequestId, ct);
        }
        catch (Exception ex) when (ex is CloudException or HttpRequestException or InvalidOperationException)
        {
            // The consent still counts and the check still has to happen.
            // Log what failed rather than swallowing it.
            Diag.Warn("Couldn't read how the consent's identity was checked", ex);
            // The fallback records the check as "sms" with no mobile digits, so the consent is
            // still filed.
            idCheck = RecordsTransferCheck.CheckWords("sms", null);
        }

        // ConsentCollectedAt is set before Audit is built, so the audit carries this collection
        // time and not Audit's own fallback to the clock.
        local = local with { IdCheck = idCheck, ConsentCollectedAt = Clock().UtcDateTime };
        // The PDF goes in the JSON's folder, under a name SafeName.Unique derives from the
        // patient's name and the signing time.
        var pdfPath = SafeName.Unique(Path.GetDirectoryName(jsonPath)!,
            RecordsConsentPdf.FileName(local.PatientName, answers.SignedAt));
        // The audit gets the caller's SHA-256 of the consent JSON, and no review yet, because
        // review happens later in MarkConsentReviewed.
        var pdf = RecordsConsentPdf.Build(answers, Audit(local, consentSha256Hex, null, null), software: settings.ClinicalSoftware);
        File.WriteAllBytes(pdfPath, pdf);

        local = local with
        {
            ConsentPdfPath = pdfPath,
            ConsentJsonPath = jsonPath,
            Summary = answers.Scope.Summary,
            Urgent = answers.Scope.Urgent
        };
        // The saved transfer points at both the JSON and the PDF, and cleanup, resend and the
        // later record PDF all read those paths from it.
        store.Save(local);
        lock (recordsPrompts)
        {
            // Every collected consent adds a prompt, even one already queued for the same
            // transfer, unlike the records-received prompt, which is added at most once.
            recordsPrompts.Add(new RecordsPrompt("consent_signed", local.TransferId));
        }
        return local;
    }

    /// <summary>How the patient's identity was checked for the consent,
    /// read from the request's signed receipt.</summary>
    private async Task<string> ConsentCheckAsync(Guid requestId, CancellationToken ct)
    {
        // The request's signed receipt is fetched and parsed; an unreadable receipt throws
        // InvalidOperationException, which ConsentCollectedAsync turns into the "sms" fallback.
        var receipt = ReceiptVerifier.ParseRequest((await RequestReceiptAsync(requestId, ct)).Jws)
            ?? throw new InvalidOperationException("The receipt couldn't be read.");
        // The method comes from the latest "release" event; with no such event, null is passed on
        // to CheckWords together with the last three mobile digits.
        var how = receipt.Payload.Events.LastOrDefault(e => e.Type == "release")?.Method;
        return RecordsTransferCheck.CheckWords(how, receipt.Payload.Request.MobileLast3);
    }

    /// <summary>
    /// Files an arrived records file against the transfer that asked for it, and raises a single
    /// pending records_received prompt for that transfer.
    /// </summary>
    private void RecordsFileCollected(Guid recordsRequestId, string publicId,
        string path, string name, long bytes, string sha256Hex)
    {
        var store = RecordsTransfers;
        if (store is null) return;
        // The transfer is matched by its records request ID, and the first match in the store is
        // the one used.
        var local = store.Load().FirstOrDefault(t => t.RecordsRequestId == recordsRequestId);
        if (local is null)
        {
            // Another PC's transfer. Its records live on that machine and
            // adopting them here would file them in the wrong place.
            return;
        }
        // For example, with publicId "abc" the stored records link must contain "/u/abc#",
        // compared ordinally. A missing link or a different public ID means the file isn't filed.
        if (local.RecordsLink is not { } mine || !mine.Contains("/u/" + publicId + "#", StringComparison.Ordinal))
        {
            // A records request is addressed by its ID, which belongs to
            // whoever asked. A file carrying another transfer's records
            // ticket arrived and would have been filed with this one.
            Diag.Warn("Records arrived for a request ID this transfer didn't make, " +
                "so they weren't filed with it", null);
            return;
        }
        // The new file is added to the end of any earlier files, so several deliveries for one
        // transfer build up in arrival order.
        var list = (local.RecordsFiles ?? []).Append(
            new RecordsReceivedLocal(path, name, bytes, sha256Hex, Clock().UtcDateTime)).ToList();
        store.Save(local with { RecordsFiles = list });
        lock (recordsPrompts)
        {
            // The prompt is added only when none of this kind is already pending for the transfer,
            // so a batch of files raises one prompt until it is taken.
            if (!recordsPrompts.Any(p => p.Kind == "records_received" && p.TransferId == local.TransferId))
            {
                recordsPrompts.Add(new RecordsPrompt("records_received", local.TransferId));
            }
        }
    }

    /// <summary>The records-transfer prompts raised since last asked,
    /// optionally only those that match.</summary>
    public IReadOnlyList<RecordsPrompt> TakeRecordsPrompts(Func<RecordsPrompt, bool>? which = null)
    {
        lock (recordsPrompts)
        {
            // A null filter takes every pending prompt. A filter such as p => p.Kind ==
            // "consent_signed" leaves the others queued for a later call.
            var taken = recordsPrompts.Where(p => which?.Invoke(p) ?? true).ToList();
            // Removal happens in the same lock as selection, so a prompt added by another thread
            // can't be lost between the two steps.
            recordsPrompts.RemoveAll(p => taken.Contains(p));
            return taken;
        }
    }

    /// <summary>
    /// Send the consent link to a practitioner directly, rather than
    /// handing it over to be forwarded. It goes through the cloud mailer,
    /// so no message is assembled here.
    /// </summary>
    public async Task<LinkEmailResult> EmailRecordsRequestAsync(Guid requestId, string to,
        string link, bool summary, bool urgent, CancellationToken ct)
    {
        // The key is whatever follows the first '.' after '#'. With "…/u/abc#x.KEY" it is "KEY";
        // with no '#' or no dot after it, the link is refused.
        var hash = link.IndexOf('#');
        var dot = hash < 0 ? -1 : link.IndexOf('.', hash);
        // MailTicket.IsKey checks the key before anything is sent, so a truncated link fails here
        // and not at the mailer.
        if (dot < 0 || !MailTicket.IsKey(link[(dot + 1)..]))
            throw new CloudException("The link isn't complete.");
        // The recipient and the practice's details are trimmed, and the key is not in the ticket;
        // it goes to ThroughMailerAsync as a separate argument.
        var ticket = new MailTicketRequest(
            to.Trim(),
            settings.PracticeEmail.Trim(),
            settings.PracticeName.Trim(),
            settings.PracticePhone.Trim(),
            null,
            summary,
            urgent);
        return await ThroughMailerAsync($"v1/requests/{requestId}/email-ticket", ticket,
            link[(dot + 1)..], ct);
    }

    // ---------- Doctors ---------------------------------------------

    /// <summary>Add a referring practitioner to the practice's own list,
    /// or amend one already on it.</summary>
    public async Task<DoctorInfo> SaveDoctorAsync(Guid? id, DoctorChange change, CancellationToken ct)
    {
        await EnsureStaffKeyAsync(ct);
        // A known ID sends a PUT that amends that practitioner, and null sends a POST that adds a
        // new one; either way the body is the same DoctorChange.
        var (_, json) = await StaffAuthorized(http => id is { } existing
            ? http.PutAsJsonAsync($"v1/doctors/{existing}", change, JsonOptions, ct)
            : http.PostAsJsonAsync("v1/doctors", change, JsonOptions, ct), ct);
        // The server's reply is taken as the saved practitioner, so the caller gets the ID that a
        // new entry was given.
        return JsonSerializer.Deserialize<DoctorInfo>(json, JsonOptions)!;
    }

    /// <summary>Take a practitioner off the list.</summary>
    public async Task RemoveDoctorAsync(Guid id, CancellationToken ct)
    {
        await EnsureStaffKeyAsync(ct);
        // A staff key is made sure of first, as in SaveDoctorAsync, before the staff-authorised
        // delete.
        await StaffAuthorized(http => http.DeleteAsync($"v1/doctors/{id}", ct), ct);
    }

    // ---------- Records transfers -----------------------------------

    /// <summary>Correct the patient's details on a transfer.</summary>
    public RecordsTransferLocal CorrectPatient(RecordsTransferLocal local, string firstName, string surname,
        string dateOfBirth, string? middleName = null)
    {
        var store = RecordsTransfers
            ?? throw new CloudException("Records transfers aren't available on this PC.");
        // Names are trimmed and a blank middle name is stored as null. The date of birth is kept
        // as given, and the resend methods later parse it as "yyyy-MM-dd", so it must be in that
        // form.
        var corrected = local with
        {
            PatientFirstName = firstName.Trim(),
            PatientSurname = surname.Trim(),
            DateOfBirth = dateOfBirth,
            PatientMiddleName = Blank(middleName?.Trim())
        };
        // The correction is only saved locally; no server call is made.
        store.Save(corrected);
        return corrected;
    }

    /// <summary>Send an emailed consent again: the old request is closed,
    /// the transfer cancelled, and a new one started for the same patient
    /// and practitioner.</summary>
    public async Task<(RecordsTransferLocal, string, DateTime)> ResendEmailConsentAsync(RecordsTransferLocal local,
        IReadOnlyList<DoctorInfo> doctors, CancellationToken ct, IReadOnlyList<string>? zensaVikFolders = null)
    {
        // Every check that can refuse the resend runs before anything is closed or cancelled, so a
        // refusal leaves the transfer as it was.
        var store = RecordsTransfers
            ?? throw new CloudException("Records transfers aren't available on this PC.");
        var to = local.ConsentEmail
            ?? throw new CloudException("This transfer's consent didn't go by email. Start a new transfer for the patient.");
        var doctor = doctors.FirstOrDefault(d => d.Id == local.DoctorId)
            ?? throw new CloudException("Its practitioner isn't in the list any more. Start a new transfer.");
        // Only CloudException is swallowed here; any other failure from the close stops the resend
        // before the transfer is cancelled.
        if (local.ConsentRequestId is { } oldRequest)
        {
            try
            {
                await CloseRequestAsync(oldRequest, ct);
            }
            catch (CloudException)
            {
                // Closing the old link is best effort; the transfer is cancelled regardless.
            }
        }
        // The old transfer is cancelled on the server before the new one starts, and if this call
        // fails no new transfer is created.
        await SetRecordsTransferStatusAsync(local.TransferId, "cancelled", ct);
        // ParseExact with the invariant culture takes only the "yyyy-MM-dd" form, as in
        // "1980-04-07"; any other form throws FormatException.
        var dob = DateOnly.ParseExact(local.DateOfBirth, "yyyy-MM-dd", CultureInfo.InvariantCulture);
        var started = await StartEmailRecordsTransferAsync(local.PatientFirstName, local.PatientSurname, dob, to,
            doctor, local.OldPracticeName, local.OldPracticeEmail, ct, local.PatientMiddleName);
        // Without folders, the old consent files are left on disk, even though the record that
        // points at them is cut down below.
        if (zensaVikFolders is not null)
        {
            RecordsHygiene.Delete(new[] { local.ConsentJsonPath, local.ConsentPdfPath }.OfType<string>(), zensaVikFolders);
        }
        // The old transfer keeps only its identifiers, with no cleaned time, because its files
        // weren't necessarily deleted.
        Forget(store, local);
        return started;
    }

    /// <summary>Send a texted consent again: the old request is closed,
    /// the transfer cancelled, and a new one started for the same patient
    /// and practitioner.</summary>
    public async Task<RecordsTransferLocal> ResendConsentAsync(RecordsTransferLocal local,
        IReadOnlyList<DoctorInfo> doctors, CancellationToken ct, IReadOnlyList<string>? zensaVikFolders = null)
    {
        // Same sequence as the email resend, keyed on the mobile number rather than the consent
        // email.
        var store = RecordsTransfers
            ?? throw new CloudException("Records transfers aren't available on this PC.");
        // Without a mobile number there is nowhere to text the new consent, so the resend is
        // refused before anything changes.
        if (local.Mobile is null)
            throw new CloudException("This transfer has no mobile number. Start a new transfer for the patient.");
        var doctor = doctors.FirstOrDefault(d => d.Id == local.DoctorId)
            ?? throw new CloudException("Its practitioner isn't in the list any more. Start a new transfer.");
        if (local.ConsentRequestId is { } oldRequest)
        {
            try
            {
                await CloseRequestAsync(oldRequest, ct);
            }
            catch (CloudException)
            {
                // Closing the old link is best effort; the transfer is cancelled regardless.
            }
        }
        // Cancelling comes before starting the new transfer, as in the email resend, and a failure
        // here stops the resend.
        await SetRecordsTransferStatusAsync(local.TransferId, "cancelled", ct);
        var dob = DateOnly.ParseExact(local.DateOfBirth, "yyyy-MM-dd", CultureInfo.InvariantCulture);
        // The photo ID and middle name are carried over along with the patient, practitioner and
        // old-practice details.
        var started = await StartRecordsTransferAsync(local.PatientFirstName, local.PatientSurname, dob, local.Mobile,
            doctor, local.OldPracticeName, local.OldPracticeEmail, ct, local.PhotoId, local.PatientMiddleName);
        if (zensaVikFolders is not null)
        {
            RecordsHygiene.Delete(new[] { local.ConsentJsonPath, local.ConsentPdfPath }.OfType<string>(), zensaVikFolders);
        }
        Forget(store, local);
        return started;
    }

    /// <summary>Write the transfer's record PDF into the records folder:
    /// the consent (or the paper consent's details), its audit, the files
    /// received and the timeline.</summary>
    public string MakeTransferRecord(RecordsTransferLocal local, string recordsFolder,
        RecordsTransferSummary? server, ConsentReceiving receivingForPaper)
    {
        // Builds the record from local state, with the server summary filling in times this PC
        // doesn't hold.
        var store = RecordsTransfers
            ?? throw new CloudException("Records transfers aren't available on this PC.");
        var received = (local.RecordsFiles ?? [])
            .Select(f => new RecordsConsentPdf.ReceivedFile(f.Name, f.Bytes, f.Sha256Hex, f.CollectedAt))
            .ToList();
        // A consent JSON path whose file is gone is treated like a paper consent, and the paper
        // layout is used.
        var json = local.ConsentJsonPath is { } jsonPath && File.Exists(jsonPath)
            ? File.ReadAllBytes(jsonPath)
            : null;
        // A JSON file that exists but won't parse throws instead of falling back to the paper
        // layout, so a corrupt consent isn't filed as paper.
        var answers = json is null
            ? null
            : RecordsConsentAnswers.Parse(json).Item1 ?? throw new CloudException("The consent couldn't be read.");
        // Local values win over the server's. The request time falls back to 30 days before
        // RecordsExpiresAt, so an expiry on day 40 gives day 10. Received is the latest
        // CollectedAt among local files.
        var timeline = new RecordsConsentPdf.Timeline(
            local.CreatedAt,
            answers is not null ? answers.SignedAt : server?.SignedAt,
            server?.RequestedAt ?? local.RecordsExpiresAt?.AddDays(-30),
            received.Count > 0 ? received.Max(f => f.CollectedAt) : server?.ReceivedAt);
        var now = Clock().UtcDateTime;
        // The electronic audit hashes the JSON bytes as lowercase SHA-256 hex, the same form used
        // when the consent was reviewed; the paper audit has an empty hash.
        var pdf = answers is not null && json is not null
            ? RecordsConsentPdf.Build(answers,
                Audit(local, Convert.ToHexStringLower(SHA256.HashData(json)), local.ReviewedAt, local.ReviewedBy),
                received, timeline, null)
            : RecordsConsentPdf.BuildPaper(local, receivingForPaper,
                Audit(local, "", local.ReviewedAt, local.ReviewedBy), received, timeline);
        // The records folder is created if it doesn't exist yet, so a first record can be written
        // to a new folder.
        Directory.CreateDirectory(recordsFolder);
        // The file name comes from the patient's name and the current time, made unique within the
        // folder by SafeName.Unique.
        var path = SafeName.Unique(recordsFolder, RecordsConsentPdf.RecordFileName(local.PatientName, now));
        File.WriteAllBytes(path, pdf);
        // The saved path lets CleanUpTransfer delete this record later.
        store.Save(local with { RecordPdfPath = path });
        return path;
    }

    /// <summary>Delete the transfer's files from this PC and keep only
    /// what identifies it.</summary>
    public RecordsHygiene.Result CleanUpTransfer(RecordsTransferLocal local, IReadOnlyList<string> zensaVikFolders)
    {
        var store = RecordsTransfers
            ?? throw new CloudException("Records transfers aren't available on this PC.");
        // Every file the transfer may have left on this PC is gathered, and unset paths are
        // dropped by OfType<string> below.
        var paths = new List<string?> { local.ConsentJsonPath, local.ConsentPdfPath, local.RecordPdfPath, local.PaperConsentPath };
        paths.AddRange((local.RecordsFiles ?? []).Select(f => f.Path));
        // Deletion is handed to RecordsHygiene.Delete along with the ZensaVik folders, and its
        // result is returned as it comes.
        var result = RecordsHygiene.Delete(paths.OfType<string>(), zensaVikFolders);
        // Forgetting comes after deletion and stamps the cleaned time, so the cut-down entry shows
        // the files went.
        Forget(store, local, cleaned: true);
        return result;
    }

    /// <summary>Cancel a transfer: close its links, mark it cancelled on
    /// the server, and clean up what this PC holds of it.</summary>
    public async Task<RecordsHygiene.Result?> CancelRecordsTransferAsync(Guid transferId, RecordsTransferLocal? local,
        IReadOnlyList<string> zensaVikFolders, CancellationToken ct)
    {
        // Both the consent request and the records request are closed if set; with no local
        // transfer, none are.
        foreach (var requestId in new[] { local?.ConsentRequestId, local?.RecordsRequestId }.OfType<Guid>())
        {
            try
            {
                await CloseRequestAsync(requestId, ct);
            }
            catch (CloudException ex)
            {
                Diag.Warn("Couldn't close a cancelled transfer's link", ex);
            }
        }
        // Close failures were only logged, but a failure here propagates, and then nothing local
        // is cleaned up.
        await SetRecordsTransferStatusAsync(transferId, "cancelled", ct);
        // Only a transfer this PC holds gets cleaned up; for another PC's transfer, only the
        // server status changes and null is returned.
        return local is null ? null : CleanUpTransfer(local, zensaVikFolders);
    }

    /// <summary>Keep only what identifies the transfer; the patient's
    /// details and file paths go.</summary>
    private void Forget(RecordsTransferStore store, RecordsTransferLocal local, bool cleaned = false)
    {
        // Only a cleanup stamps the time; a resend forgets with this left null.
        DateTime? cleanedAt = cleaned ? Clock().UtcDateTime : null;
        // The constructor is positional, so a change to the order of RecordsTransferLocal's
        // parameters must be matched here. Three empty strings and the nulls and falses replace
        // every patient detail and path.
        store.Save(new RecordsTransferLocal(
            local.TransferId, local.ConsentRequestId, "", "", "",
            local.DoctorId, local.DoctorName, local.ProviderNumber, null, null,
            local.CreatedAt, local.PaperConsent, null, null, null, null,
            local.RecordsRequestId, null, null, null, null, false, false,
            null, null, null, null, null, cleanedAt, false, null, null, null));
    }

    /// <summary>Mark the consent as reviewed by the signed-in staff member,
    /// and rebuild its PDF so the review shows in the audit.</summary>
    public RecordsTransferLocal MarkConsentReviewed(RecordsTransferLocal local)
    {
        var store = RecordsTransfers
            ?? throw new CloudException("Records transfers aren't available on this PC.");
        // The same time and staff member go into both the saved review and the rebuilt audit, so
        // the two agree.
        var at = Clock().UtcDateTime;
        var by = StaffWho();
        var reviewed = local with { ReviewedAt = at, ReviewedBy = by };
        // The PDF is rebuilt only when both paths are set, the JSON still exists and it parses;
        // otherwise the review is only saved.
        if (local.ConsentJsonPath is { } jsonPath && local.ConsentPdfPath is { } pdfPath && File.Exists(jsonPath))
        {
            var json = File.ReadAllBytes(jsonPath);
            var answers = RecordsConsentAnswers.Parse(json).Item1;
            if (answers is not null)
            {
                // The existing PDF is overwritten at its stored path, so the path saved on the
                // transfer stays valid.
                File.WriteAllBytes(pdfPath, RecordsConsentPdf.Build(answers,
                    Audit(reviewed, Convert.ToHexStringLower(SHA256.HashData(json)), at, by),
                    null, null, settings.ClinicalSoftware));
            }
        }
        // The review is saved even when the PDF couldn't be rebuilt.
        store.Save(reviewed);
        return reviewed;
    }

    /// <summary>
    /// The reference is the first eight characters of the transfer's GUID, upper-cased: 3f2a9c1e-…
    /// gives "Records transfer 3F2A9C1E". With no collection time, the current time stands in.
    /// </summary>
    private RecordsConsentPdf.Audit Audit(RecordsTransferLocal local, string sha,
        DateTime? reviewedAt, string? reviewedBy) =>
        new RecordsConsentPdf.Audit(
            "Records transfer " + local.TransferId.ToString()[..8].ToUpperInvariant(),
            RecordsTransferCheck.IdentityWords(local),
            sha,
            local.ConsentCollectedAt ?? Clock().UtcDateTime,
            StaffWho(),
            reviewedAt,
            reviewedBy);

    /// <summary>
    /// Whitespace-only and null both become null, and any other value is trimmed.
    /// </summary>
    private static string? Blank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    /// <summary>
    /// Gives "Name, Location" when a location is set and the name alone otherwise.
    /// </summary>
    private static string DoctorLabel(DoctorInfo d) =>
        string.IsNullOrWhiteSpace(d.Location) ? d.Name : $"{d.Name}, {d.Location}";

    // ---------- Usage -------------------------------------------------

    /// <summary>What this instance has used against its allowance.</summary>
    public async Task<UsageResponse> UsageAsync(CancellationToken ct)
    {
        // Goes through Authorized rather than StaffAuthorized, with no staff-key step first.
        var (_, json) = await Authorized(http => http.GetAsync("v1/usage", ct), ct);
        return JsonSerializer.Deserialize<UsageResponse>(json, JsonOptions)!;
    }

    // ---------- Records Out (records released TO a practice) --------

    /// <summary>Where records-out work is kept on this PC; null when this
    /// install doesn't keep it.</summary>
    public RecordsOutStore? RecordsOut { get; init; }

    /// <summary>Whether records-out is offered here: somewhere to keep the
    /// work, the offer itself, and a health practice.</summary>
    public bool RecordsOutAvailable => RecordsOut is not null && RecordsOutOffered
        && settings.PracticeType == PracticeType.Health;

    /// <summary>Read a records-release link addressed to this service's host.</summary>
    public RecordsOutLink? ParseRecordsOutLink(string text) => RecordsOutLink.Parse(text, GetHost());

    /// <summary>Every request this instance raised.</summary>
    public async Task<IReadOnlyList<RecordsOutSummary>> RecordsOutListAsync(CancellationToken ct)
    {
        await EnsureStaffKeyAsync(ct);
        var (_, json) = await StaffAuthorized(
            http => http.GetAsync("v1/records-out", ct), ct);
        // A null reply gives an empty list, so callers never get null.
        return JsonSerializer.Deserialize<List<RecordsOutSummary>>(json, JsonOptions) ?? [];
    }

    /// <summary>Claim a request on the server for this practice, or take
    /// it over from whoever holds it.</summary>
    public async Task ClaimRecordsOutAsync(RecordsOutLocal local, bool takeOver, CancellationToken ct) =>
        // The server checks the link's key hash, so only a practice
        // holding the link can claim the request.
        await StaffAuthorized(http => http.PostAsJsonAsync($"v1/records-out/{local.RequestId}/claim",
            new ClaimRecordsOut(takeOver, LinkKeyHash(local)), JsonOptions, ct), ct);

    /// <summary>The key hash from the link this PC keeps for a request;
    /// without it the server won't accept a change to the request.</summary>
    private string LinkKeyHash(RecordsOutLocal local)
    {
        // The link is re-parsed against the current host, so a link that's missing, or one that
        // doesn't match the host, throws instead of sending a wrong key hash.
        var parsed = RecordsOutLink.Parse(local.Link, GetHost());
        return parsed?.KeyHash ?? throw new CloudException(
            "The link for this request isn't on this PC. Open it from the email again.");
    }

    /// <summary>Record what was worked out here without anything going
    /// to the cloud.</summary>
    public RecordsOutLocal SaveRecordsOut(RecordsOutLocal local) => RecordsOut?.Save(local) ?? local;

    /// <summary>
    /// The practice has found the patient and got a mobile number from
    /// them, out of band. Re-normalised here rather than trusted to the
    /// caller, because the whole point is that this is the number the
    /// request is confirmed against - one that doesn't read as a real
    /// number must not become a confirmation that can never be met.
    /// </summary>
    public RecordsOutLocal PatientMatched(RecordsOutLocal local, string mobile)
    {
        // An empty number or one that won't normalise throws before anything is saved.
        var number = Mobile.Normalise(mobile)
            ?? throw new CloudException("That mobile number wasn't accepted. Enter an Australian mobile number, like 0412 345 678.");
        // Matching moves the request to the "export" step and records who matched the patient and
        // when.
        var updated = local with
        {
            MatchedAt = Clock().UtcDateTime,
            MatchedBy = StaffWho(),
            Mobile = number,
            Step = "export",
        };
        // With no store, the update is still returned but kept nowhere.
        RecordsOut?.Save(updated);
        return updated;
    }

    /// <summary>Ask for the patient's approval by text: a confirmation
    /// request sent to the matched mobile, carrying the patient's initials
    /// and the scope asked for.</summary>
    public async Task<RecordsOutLocal> AskApprovalAsync(RecordsOutLocal local, CancellationToken ct)
    {
        if (local.Mobile is null)
            throw new CloudException("Check the patient and their mobile first.");
        // The staff key returned is used below in "D" GUID form, together with the current staff
        // key's encryption public key, to derive the request's key hash.
        var key = await EnsureStaffKeyAsync(ct);
        var info = StaffKeys!.Current()!;
        // A new public ID is made for each ask, so asking again creates a separate confirmation
        // request.
        var publicId = Ids.NewRequestPublicId();
        // The hash is Base64Url-encoded from KeyHash.Compute over the public ID, the key and the
        // encryption public key.
        var hash = Base64Url.EncodeToString(KeyHash.Compute(publicId, key.ToString("D"), info.EncPublicKey));
        // The initials are checked before any server call, so a request with no name fails without
        // creating anything.
        var initials = RecordsApprovalCheck.Initials(local.PatientFirstName, local.PatientSurname);
        // The patient is asked about their initials, so with none recorded
        // there is nothing to ask - override, after calling the patient.
        if (initials.Length == 0)
            throw new CloudException("The request has no patient name to ask about. Override instead, after calling the patient.");
        // A "records_confirm" request goes by "sms" to the matched mobile, linked to this
        // records-out request by its ID and carrying the initials and the scope.
        var (_, createJson) = await StaffAuthorized(http => http.PostAsJsonAsync("v1/requests", new CreateDocumentRequest(
                "",
                publicId,
                hash,
                true,
                local.Mobile,
                true,
                7,
                "sms",
                null,
                "records_confirm",
                null,
                null,
                false,
                false,
                local.RequestId,
                initials,
                local.Scope,
                null,
                null,
                null,
                null,
                null,
                null),
            JsonOptions, ct), ct);
        // The reply carries the new request's ID, used below to record which confirmation is
        // awaited.
        var created = JsonSerializer.Deserialize<CreateDocumentResponse>(createJson, JsonOptions)!;
        // A reported SMS problem is thrown as its message, and the local state is neither updated
        // nor saved.
        if (created.SmsProblem is { } problem)
            throw new CloudException(problem);
        // Any earlier answer and outcome are cleared, so a new ask never shows a previous answer
        // as if it were this one.
        var updated = local with
        {
            ConfirmRequestId = created.RequestId,
            ConfirmPublicId = publicId,
            ApprovalAskedAt = Clock().UtcDateTime,
            ApprovalAnswer = null,
            ApprovalDob = null,
            ApprovalAnsweredAt = null,
            ApprovalOutcome = null,
        };
        RecordsOut?.Save(updated);
        return updated;
    }

    /// <summary>
    /// Release the contents without the patient having confirmed, once
    /// somebody has called the patient and recorded how - the reason and,
    /// for "other", what was actually said.
    /// </summary>
    public async Task<RecordsOutLocal> OverrideApprovalAsync(RecordsOutLocal local,
        string reason, string? note, bool dobChecked, CancellationToken ct)
    {
        // The server is told first, with the link's key hash; the local override is recorded only
        // if that call succeeds.
        await StaffAuthorized(http => http.PostAsJsonAsync(
            $"v1/records-out/{local.RequestId}/approval-override",
            new ApprovalOverrideBody(reason, LinkKeyHash(local)), JsonOptions, ct), ct);
        // The override takes the request out of the queue. The note is kept, trimmed, only for the
        // "other" reason, and for any other reason it is cleared.
        var updated = local with
        {
            QueuedAt = null,
            QueuedBy = null,
            Override = reason,
            OverrideNote = reason == "other" ? note?.Trim() : null,
            OverrideDobChecked = dobChecked,
            OverrideBy = StaffWho(),
            OverrideAt = Clock().UtcDateTime,
        };
        RecordsOut?.Save(updated);
        return updated;
    }

    /// <summary>Decline a request, with the reason, on the server and on
    /// this PC.</summary>
    public async Task<RecordsOutLocal> DeclineRecordsOutAsync(RecordsOutLocal local, string reason, CancellationToken ct)
    {
        // As with overrides, the server decline must succeed before the local record changes.
        await StaffAuthorized(http => http.PostAsJsonAsync($"v1/records-out/{local.RequestId}/decline",
            new DeclineRecordsOut(reason, LinkKeyHash(local)), JsonOptions, ct), ct);
        // Declining also takes the request out of the queue, but QueuedBy is left as it was.
        var updated = local with { DeclinedAt = Clock().UtcDateTime, DeclineReason = reason, QueuedAt = null };
        RecordsOut?.Save(updated);
        return updated;
    }
}
