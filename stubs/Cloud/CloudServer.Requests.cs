/*
 * The stand-in for the vendor's cloud server: document requests and what arrives for them, the
 * staff inbox and collection, request receipts, contacts (a mailbox confirmed from the link it is
 * emailed), doctors, records transfers, records out (a practice releasing records it was asked
 * for, uploading through upload tokens on the get host), and photo ID checks. A request's key
 * hash is checked against its creator's staff key, so a request can only be opened by whoever
 * holds its link.
 */
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using ZensaVik.Contracts;
using ZensaVik.Crypto;

namespace ZensaVik.CloudStub;

public sealed partial class CloudServer
{
    internal sealed class Request
    {
        public Guid Id, OrgId, DeviceId, StaffId;
        public CreateDocumentRequest Ask = null!;
        public DateTime CreatedAt, ExpiresAt;
        public DateTime? ClosedAt, OpenedAt, SentAt, DeclinedAt;
        public Guid? HolderOrg, ClaimedBy;
        public string? DeclineReason, Override;
        public readonly List<Upload> Files = [];
        public readonly Dictionary<Guid, DeliveryDto> Deliveries = [];
        public readonly List<ReceiptEvent> Events = [];
        public readonly List<(string Code, DateTime Until, PhoneCodeRequest? By)> Codes = [];
        public string Kind => Ask.Kind ?? RequestKinds.Documents;
    }

    internal sealed class Upload
    {
        public Guid Id, BlobId;
        public long CiphertextBytes;
        public string? Sha, EncMeta, PlainSha, Result, CollectedSha;
        public FileKeyWrapDto? Wrap;
        public bool? Signed;
        public DateTime? UploadedAt, CollectedAt;
    }

    internal sealed class RecordsTransfer
    {
        public Guid Id, OrgId, StaffId;
        public CreateRecordsTransfer Ask = null!;
        public Guid? RecordsRequestId;
        public string? Status;
        public DateTime CreatedAt;
        public DateTime? RequestedAt, RemindedAt, DoneAt;
    }

    internal sealed class PhotoCheck
    {
        public Guid Id, OrgId, TargetId;
        public string Kind = "";
        public PhotoIdRead Read = null!;
        public DateTime At;
        public PhotoIdDecision? Decision;
    }

    /// <summary>The upload body RecordsUploader posts: the token, then the finished file's hashes, key wrap and signature.</summary>
    internal sealed record UploadBody(string UploadToken, long CiphertextBytes = 0, string? CiphertextSha256 = null,
        string? EncMeta = null, FileKeyWrapDto? Wrap = null, string? PlaintextSha256 = null, string? Signature = null);

    private readonly Dictionary<Guid, Request> requests = [];
    private readonly Dictionary<Guid, RecordsTransfer> recordsTransfers = [];
    private readonly Dictionary<string, (Guid RequestId, Guid? StaffId, DateTime Until)> uploadTokens = [];
    private readonly Dictionary<Guid, PhotoCheck> photoChecks = [];
    private readonly Dictionary<string, (Guid OrgId, Guid ContactId)> mailboxConfirms = [];

    private const int MaxFiles = 20, UploadTokenMinutes = 30;

    /// <summary>What the service asks patients for; the records types accept only their own files.</summary>
    private static readonly List<DocumentTypeInfo> DocumentTypes =
    [
        new("documents", "Documents", ["pdf", "jpeg", "png", "heic", "tiff", "docx", "xlsx"]),
        new("photo_id", "Photo ID", ["pdf", "jpeg", "png", "heic"]),
        new("referral", "Referral", ["pdf", "jpeg", "png", "heic", "docx"]),
        new(RecordsDocumentTypes.Records, "Medical records", ["pdf", "xml"]),
        new(RecordsDocumentTypes.Consent, "Records transfer consent", [RecordsDocumentTypes.ConsentFileType]),
        new(RecordsDocumentTypes.Approval, "Records transfer approval", [RecordsDocumentTypes.ApprovalFileType]),
    ];

    private void MapRequests()
    {
        Map("GET", "v1/document-types", Access.Device, _ => DocumentTypes);
        Map("POST", "v1/requests", Access.Staff, CreateRequest);
        Map("GET", "v1/requests", Access.Device, ListRequests);
        Map("DELETE", "v1/requests/{id}", Access.Device, c => { var r = RequestOf(c); r.ClosedAt ??= Now; r.Events.Add(new ReceiptEvent(Receipts.Time(Now), Receipts.Ended, Reason: "closed")); return null; });
        Map("GET", "v1/requests/{id}/receipt", Access.Device, RequestReceipt);
        Map("POST", "v1/requests/{id}/email-ticket", Access.Device, RequestTicket);
        Map("POST", "v1/requests/{id}/email", Access.Device, EmailRequest);
        Map("POST", "v1/requests/{id}/phone-code", Access.Device, RequestPhoneCode);
        Map("GET", "v1/inbox", Access.Staff, Inbox);
        Map("POST", "v1/requests/{id}/files/{fileId}/collected", Access.Staff, Collected);
        Map("GET", "v1/contacts", Access.Device, c => orgs[c.Device.OrgId].Contacts.ToList());
        Map("POST", "v1/contacts", Access.Staff, c => SaveContact(c, null));
        Map("PUT", "v1/contacts/{id}", Access.Staff, c => SaveContact(c, c.Id()));
        Map("POST", "v1/contacts/{id}/confirm-mailbox", Access.Staff, ConfirmMailbox);
        Map("POST", "m/{token}", Access.None, MailboxConfirmed);
        Map("GET", "v1/doctors", Access.Device, c => orgs[c.Device.OrgId].Doctors.ToList());
        Map("POST", "v1/doctors", Access.Staff, c => SaveDoctor(c, null));
        Map("PUT", "v1/doctors/{id}", Access.Staff, c => SaveDoctor(c, c.Id()));
        Map("DELETE", "v1/doctors/{id}", Access.Staff, c => orgs[c.Staff.OrgId].Doctors.RemoveAll(d => d.Id == c.Id()) > 0 ? null : throw NotFound("doctor"));
        Map("POST", "v1/records-transfers", Access.Staff, CreateRecordsTransfer);
        Map("GET", "v1/records-transfers", Access.Device, c => recordsTransfers.Values.Where(t => t.OrgId == c.Device.OrgId)
            .OrderBy(t => t.CreatedAt).Select(t => TransferSummary(t, OptionalStaff(c))).ToList());
        Map("POST", "v1/records-transfers/{id}/records-request", Access.Staff, LinkRecordsRequest);
        Map("POST", "v1/records-transfers/{id}/remind", Access.Device, c => { RecordsTransferOf(c).RemindedAt = Now; return null; });
        Map("POST", "v1/records-transfers/{id}/status", Access.Device, SetRecordsTransferStatus);
        Map("GET", "v1/photo-id-checks", Access.Staff, c => photoChecks.Values.Where(p => p.OrgId == c.Staff.OrgId && p.Decision is null)
            .Select(p => new PhotoIdWaiting(p.Id, p.Kind, p.TargetId, p.At)).ToList());
        Map("GET", "v1/photo-id-checks/{id}", Access.Staff, c => { var p = PhotoCheckOf(c); return new PhotoIdDetails(p.Id, p.Kind, p.TargetId,
            p.Read.FirstName, p.Read.LastName, p.Read.DobDay, p.Read.DobMonth, p.Read.DobYear, p.Read.DocumentType, p.Read.IssuingCountry); });
        Map("POST", "v1/photo-id-checks/{id}/decision", Access.Staff, c => { var p = PhotoCheckOf(c); p.Decision = c.Read<PhotoIdDecision>();
            return new PhotoIdDecided(p.Decision.Approve ? "verified" : "failed"); });
        Map("POST", "v1/records-out/open", Access.Staff, OpenRecordsOut);
        Map("GET", "v1/records-out", Access.Staff, c => requests.Values.Where(r => r.HolderOrg == c.Staff.OrgId && r.Kind == RequestKinds.RecordsRequest)
            .OrderBy(r => r.CreatedAt).Select(r => OutSummary(r, c.Staff)).ToList());
        Map("POST", "v1/records-out/{id}/claim", Access.Staff, ClaimRecordsOut);
        Map("POST", "v1/records-out/{id}/approval-override", Access.Staff, c => { var b = c.Read<ApprovalOverrideBody>(); var r = HeldRequest(c, b.KeyHash);
            r.Override = ApprovalOverrideReasons.All.Contains(b.Reason) ? b.Reason : throw new Refusal(400, "That isn't a reason ZensaVik knows."); return null; });
        Map("POST", "v1/records-out/{id}/decline", Access.Staff, DeclineRecordsOut);
        Map("GET", "v1/records-out/{id}/delivery", Access.Staff, Delivery);
        Map("POST", "v1/records-out/{id}/deliveries", Access.Staff, AddDeliveries);
        Map("POST", "r/v1/u/{publicId}/files", Access.None, StartUpload);
        Map("POST", "r/v1/u/{publicId}/files/{fileId}/complete", Access.None, CompleteUpload);
        Map("POST", "r/v1/u/{publicId}/submit", Access.None, Submit);
        Map("POST", "u/{publicId}", Access.None, OpenRequestPage);
        Map("POST", "c/{publicId}", Access.None, OpenRequestPage);
    }

    private Request RequestOf(Call call) =>
        requests.TryGetValue(call.Id(), out var r) && r.OrgId == call.Device.OrgId ? r : throw NotFound("request");

    private Request? RequestByPublicId(string publicId) => requests.Values.FirstOrDefault(r => r.Ask.PublicId == publicId);

    /// <summary>The staff key of a call that may be made with or without a staff session.</summary>
    private Staff? OptionalStaff(Call call) => call.Header("ZensaVik-Staff-Token") is null ? null : StaffOf(call);

    private static bool Open(Request r) => r.ClosedAt is null && r.DeclinedAt is null && r.ExpiresAt > Now;

    private static string StaffName(Staff? s) => s?.Reg.DisplayName ?? "";

    // ----- Document requests -----

    private object CreateRequest(Call call)
    {
        var ask = call.Read<CreateDocumentRequest>();
        var me = call.Staff;
        if (!MailTicket.IsPublicId(ask.PublicId) || RequestByPublicId(ask.PublicId) is not null)
            throw new Refusal(400, "That request id can't be used.");
        if (!KeyHash.Matches(Decode(ask.KeyHash), ask.PublicId, me.Id.ToString("D"), Decode(me.Reg.EncPublicKey)))
            throw new Refusal(400, "The request's key hash doesn't match your staff key.");
        var r = new Request
        {
            Id = Guid.NewGuid(), OrgId = me.OrgId, DeviceId = call.Device.Id, StaffId = me.Id, Ask = ask,
            CreatedAt = Now, ExpiresAt = Now.AddDays(ask.ExpiresInDays ?? 14),
        };
        r.Events.Add(new ReceiptEvent(Receipts.Time(Now), Receipts.Created, Device: call.Device.Name, Staff: StaffName(me)));
        // A records request goes to the practice whose address it names, and is sealed to its staff.
        if (r.Kind == RequestKinds.RecordsRequest)
            r.HolderOrg = orgs.Values.FirstOrDefault(o => o.Email.Length > 0 && string.Equals(o.Email, ask.RecipientEmail, StringComparison.OrdinalIgnoreCase))?.Id;
        foreach (var d in ask.Deliveries ?? [])
            if (staff.TryGetValue(d.StaffKeyId, out var s) && s.OrgId == r.HolderOrg) r.Deliveries[d.StaffKeyId] = d;
        string? smsId = null, problem = null;
        if (ask.SendSms)
        {
            if (ask.RecipientMobile is not { } mobile || !Regex.IsMatch(mobile, @"^\+614\d{8}$"))
                problem = "The SMS couldn't be sent to that number. Email the link instead.";
            else
                smsId = Send(me.OrgId, "sms", mobile, "SMS", $"{orgs[me.OrgId].Name} asks you, through ZensaVik, to " + (r.Kind switch
                {
                    RequestKinds.RecordsConsent => "agree to your medical records moving to them",
                    RequestKinds.RecordsConfirm => $"approve your records being sent ({ask.Initials})",
                    _ => "send them documents",
                }) + $": {RequestLink(r)}");
        }
        requests[r.Id] = r;
        return new CreateDocumentResponse(r.Id, r.ExpiresAt, smsId!, problem, ask.IdentityCheck, ask.PhotoId, r.Deliveries.Count);
    }

    /// <summary>The link a patient opens: the public id, and the key hash after the '#'.</summary>
    private string RequestLink(Request r) =>
        $"{BaseUrl}/{(r.Kind is RequestKinds.RecordsConsent or RequestKinds.RecordsConfirm ? "c" : "u")}/{r.Ask.PublicId}#{r.Ask.KeyHash}";

    private object ListRequests(Call call)
    {
        var me = OptionalStaff(call);
        var since = DateTime.TryParse(call.Query("since"), null, System.Globalization.DateTimeStyles.AdjustToUniversal, out var s) ? s : DateTime.MinValue;
        return requests.Values
            .Where(r => r.OrgId == call.Device.OrgId && r.CreatedAt >= since && (call.Query("status") != "open" || Open(r)))
            .OrderBy(r => r.CreatedAt)
            .Select(r => new DocumentRequestSummary(r.Id, r.Ask.DocumentType, DocumentTypes.FirstOrDefault(t => t.Code == r.Ask.DocumentType)?.Label ?? "Documents",
                r.ClosedAt is not null ? "closed" : r.ExpiresAt <= Now ? "expired" : r.SentAt is null ? "open"
                    : r.Files.Any(f => f.UploadedAt is not null && f.CollectedAt is null) ? "submitted" : "collected",
                StaffName(staff[r.StaffId]), me?.Id == r.StaffId, Last3(r.Ask.RecipientMobile), r.CreatedAt, r.ExpiresAt,
                r.Files.Count(f => f.UploadedAt is not null && f.CollectedAt is null), r.Files.Count(f => f.CollectedAt is not null),
                r.Files.Count(f => f.Result == "match"), r.Files.Count(f => f.Result == "mismatch")))
            .ToList();
    }

    private object RequestTicket(Call call)
    {
        var r = RequestOf(call);
        var ask = call.Read<MailTicketRequest>();
        if (!Open(r)) throw new Refusal(409, "This request has ended, so it can't be sent.");
        return NewTicket(r.OrgId, r.Id, new MailTicketClaims(r.Kind == RequestKinds.RecordsConsent ? "records_consent" : "records_request",
            r.Ask.PublicId, r.Ask.KeyHash, 0, ask.To, ask.ReplyTo, ask.PracticeName, ask.PracticePhone, 0, r.ExpiresAt.ToLocalTime(),
            r.Ask.IdentityCheck!, ask.Reference!, "", true, ask.Summary, ask.Urgent, null, 0, ""));
    }

    /// <summary>The service emails a request's link itself; the link holds no secret beyond the key hash the service keeps.</summary>
    private object EmailRequest(Call call)
    {
        var r = RequestOf(call);
        var ask = call.Read<SendRequestEmail>();
        if (!Open(r)) throw new Refusal(409, "This request has ended, so it can't be sent.");
        if (!LinkEmailText.IsAddress(ask.To)) throw new Refusal(400, "That email address doesn't look right.");
        var label = DocumentTypes.FirstOrDefault(t => t.Code == r.Ask.DocumentType)?.Label ?? "documents";
        var email = LinkEmailText.Request(ask.PracticeName, ask.PracticePhone, label, RequestLink(r), r.ExpiresAt.ToLocalTime(), r.Ask.IdentityCheck);
        Send(r.OrgId, "email", ask.To, email.Subject, email.Text(), ask.ReplyTo);
        return new LinkEmailResult("sent", Now);
    }

    private object RequestPhoneCode(Call call)
    {
        var r = RequestOf(call);
        var ask = call.Read<RequestPhoneCodeBody>();
        if (!Open(r)) throw new Refusal(409, "This request has ended, so it has no code to give.");
        if (r.Codes.Count >= CodeLimit) throw new Refusal(429, "This request has had as many codes as it can.");
        var code = RandomNumberGenerator.GetInt32(1_000_000).ToString("D6");
        r.Codes.Add((code, Now.AddMinutes(PhoneCodes.Minutes), new PhoneCodeRequest(ask.StaffName ?? "", ask.CalledBack)));
        return new RequestPhoneCodeResponse(code, Now.AddMinutes(PhoneCodes.Minutes), r.Codes.Count, CodeLimit);
    }

    private object RequestReceipt(Call call)
    {
        var r = RequestOf(call);
        var org = orgs[r.OrgId];
        var label = DocumentTypes.FirstOrDefault(t => t.Code == r.Ask.DocumentType)?.Label ?? "Documents";
        // The receipt carries every SHA-256 as lower-case hex, the form the file-set hash is made of.
        var files = r.Files.Where(f => f.UploadedAt is not null).Select(f => new ReceiptRequestFile(r.Files.IndexOf(f), f.Id, 0, f.CiphertextBytes,
            Hex(f.Sha)!, Hex(f.PlainSha)!, f.Signed, "received", Receipts.Time(f.UploadedAt!.Value),
            f.CollectedAt is { } c ? Receipts.Time(c) : null!, f.Result!, Hex(f.CollectedSha)!, null!)).ToList();
        var set = files.Count > 0 && files.All(f => f.Sha256 is not null) ? FileSet.Hash(files.Select(f => f.Sha256)) : null;
        var payload = new RequestReceiptPayload(Receipts.RequestType, Receipts.Version, Receipts.Time(Now),
            new ReceiptRequest(r.Id, org.Id, org.Name, null!, r.DeviceId, devices[r.DeviceId].Name, r.StaffId, StaffName(staff[r.StaffId]),
                Receipts.Time(r.CreatedAt), Receipts.Time(r.ExpiresAt), r.Ask.ExpiresInDays ?? 14, r.Ask.DocumentType, label,
                r.Ask.IdentityCheck ?? "", Last3(r.Ask.RecipientMobile), r.Ask.RecipientEmail is not null, files.Count, set!,
                Open(r) ? "open" : "closed", r.ClosedAt is { } closed ? Receipts.Time(closed) : null!),
            files, r.Events.ToList());
        return new RequestEvidence(Sign(Receipts.Canonical(payload)), BaseUrl + Receipts.KeysPath);
    }

    // ----- Inbox and collection -----

    /// <summary>The files waiting for this staff key (only it can unwrap them), and how many wait for the practice's other PCs.</summary>
    private object Inbox(Call call)
    {
        var me = call.Staff;
        var waiting = requests.Values.Where(r => r.OrgId == me.OrgId)
            .SelectMany(r => r.Files.Where(f => f.UploadedAt is not null && f.CollectedAt is null).Select(f => (r, f))).ToList();
        return new InboxResponse(me.Id, MaxFileBytes,
            waiting.Where(w => w.r.StaffId == me.Id).Select(w => new InboxFile(w.r.Id, w.r.Ask.PublicId, w.f.Id,
                w.r.Kind == RequestKinds.RecordsConfirm ? RecordsDocumentTypes.Approval : w.r.Ask.DocumentType,
                w.f.UploadedAt!.Value, w.f.CiphertextBytes, w.f.Sha!, w.f.EncMeta!, w.f.Wrap!, blobs[w.f.BlobId].Url(BaseUrl), w.f.PlainSha)).ToList(),
            waiting.Where(w => w.r.StaffId != me.Id).GroupBy(w => devices[staff[w.r.StaffId].DeviceId].Name)
                .Select(g => new WaitingElsewhere(g.Key, g.Count())).ToList());
    }

    private object? Collected(Call call)
    {
        var me = call.Staff;
        var r = requests.TryGetValue(call.Id(), out var found) && found.StaffId == me.Id ? found : throw NotFound("request");
        var file = r.Files.FirstOrDefault(f => f.Id == call.Id("fileId") && f.UploadedAt is not null) ?? throw NotFound("file");
        var body = call.Read<CollectedRequest>();
        if (body.Ts is not { } ts || !Verify(me.Reg.SigPublicKey, CollectedMessage.For(r.Id, file.Id, body.PlaintextSha256, body.Result ?? "", ts, body.Nonce ?? ""), body.Sig))
            throw new Refusal(400, "The collection's signature didn't check out.");
        (file.CollectedAt, file.Result, file.CollectedSha) = (Now, body.Result, body.PlaintextSha256);
        r.Events.Add(new ReceiptEvent(Receipts.Time(Now), Receipts.Collected, File: r.Files.IndexOf(file), Result: body.Result,
            Sha256: Hex(body.PlaintextSha256), Device: call.Device.Name, Staff: StaffName(me), StaffSigned: true));
        return null;
    }

    // ----- Contacts and doctors -----

    private object SaveContact(Call call, Guid? id)
    {
        var change = call.Read<ContactChange>();
        var list = orgs[call.Staff.OrgId].Contacts;
        var old = id is null ? null : list.FirstOrDefault(c => c.Id == id) ?? throw NotFound("contact");
        if (string.IsNullOrWhiteSpace(change.Organisation)) throw new Refusal(400, "A contact needs an organisation.");
        var verified = change.Verified ? (old?.VerifiedBy is { Length: > 0 } by ? (by, old.VerifiedAt) : (StaffName(call.Staff), Now)) : (null, null);
        var saved = new ContactInfo(old?.Id ?? Guid.NewGuid(), change.Type, change.Organisation!.Trim(), change.Team, change.Email?.Trim(),
            ContactPhone.Normalise(change.Phone) ?? change.Phone, change.Check, verified.Item1, verified.Item2,
            old?.MailboxConfirmedAt, old?.MailboxBouncedAt, old?.ConfirmSentAt);
        list.RemoveAll(c => c.Id == saved.Id);
        list.Add(saved);
        return saved;
    }

    /// <summary>Emails the contact a link that confirms the mailbox when they open it.</summary>
    private object? ConfirmMailbox(Call call)
    {
        var org = orgs[call.Staff.OrgId];
        var i = org.Contacts.FindIndex(c => c.Id == call.Id());
        if (i < 0) throw NotFound("contact");
        if (!LinkEmailText.IsAddress(org.Contacts[i].Email)) throw new Refusal(400, "This contact has no email address to confirm.");
        var token = NewSecret();
        mailboxConfirms[token] = (org.Id, org.Contacts[i].Id);
        org.Contacts[i] = org.Contacts[i] with { ConfirmSentAt = Now };
        Send(org.Id, "email", org.Contacts[i].Email!, $"Confirm your email address for {org.Name}",
            $"{org.Name} sends you files through ZensaVik. Confirm this is your team's mailbox: {BaseUrl}/m/{token}");
        return null;
    }

    /// <summary>The contact opened the link in the confirmation email.</summary>
    private object? MailboxConfirmed(Call call)
    {
        if (!mailboxConfirms.TryGetValue(call.Arg("token"), out var at)) throw NotFound("confirmation link");
        mailboxConfirms.Remove(call.Arg("token"));
        var list = orgs[at.OrgId].Contacts;
        var i = list.FindIndex(c => c.Id == at.ContactId);
        if (i >= 0) list[i] = list[i] with { MailboxConfirmedAt = Now };
        return null;
    }

    private object SaveDoctor(Call call, Guid? id)
    {
        var change = call.Read<DoctorChange>();
        var list = orgs[call.Staff.OrgId].Doctors;
        if (id is not null && list.All(d => d.Id != id)) throw NotFound("doctor");
        if (string.IsNullOrWhiteSpace(change.Name)) throw new Refusal(400, "A doctor needs a name.");
        var number = ProviderNumbers.Normalise(change.ProviderNumber ?? "") ?? throw new Refusal(400, "That provider number isn't valid.");
        var saved = new DoctorInfo(id ?? Guid.NewGuid(), change.Name.Trim(), number, change.Location, change.Role);
        list.RemoveAll(d => d.Id == saved.Id);
        list.Add(saved);
        return saved;
    }

    // ----- Records transfers -----

    private RecordsTransfer RecordsTransferOf(Call call) =>
        recordsTransfers.TryGetValue(call.Id(), out var t) && t.OrgId == call.Device.OrgId ? t : throw NotFound("records transfer");

    private object CreateRecordsTransfer(Call call)
    {
        var ask = call.Read<CreateRecordsTransfer>();
        var org = orgs[call.Staff.OrgId];
        if (org.Doctors.All(d => d.Id != ask.DoctorId)) throw NotFound("doctor");
        if (!ask.PaperConsent && !(requests.TryGetValue(ask.ConsentRequestId, out var consent) && consent.OrgId == org.Id)) throw NotFound("consent request");
        var t = new RecordsTransfer { Id = Guid.NewGuid(), OrgId = org.Id, StaffId = call.Staff.Id, Ask = ask, CreatedAt = Now };
        recordsTransfers[t.Id] = t;
        return new RecordsTransferCreated(t.Id);
    }

    private object? LinkRecordsRequest(Call call)
    {
        var t = RecordsTransferOf(call);
        var id = call.Read<LinkRecordsRequest>().RecordsRequestId;
        if (!requests.TryGetValue(id, out var r) || r.OrgId != t.OrgId || r.Kind != RequestKinds.RecordsRequest) throw NotFound("records request");
        (t.RecordsRequestId, t.RequestedAt) = (id, Now);
        return null;
    }

    private object? SetRecordsTransferStatus(Call call)
    {
        var t = RecordsTransferOf(call);
        var status = call.Read<RecordsTransferStatusChange>().Status;
        if (status is not ("cancelled" or "done")) throw new Refusal(400, "A records transfer can only be cancelled or marked done.");
        (t.Status, t.DoneAt) = (status, Now);
        return null;
    }

    /// <summary>Where a records transfer stands, worked out from its consent request and its records request.</summary>
    private RecordsTransferSummary TransferSummary(RecordsTransfer t, Staff? me)
    {
        var consent = requests.GetValueOrDefault(t.Ask.ConsentRequestId);
        var records = t.RecordsRequestId is { } rid ? requests[rid] : null;
        var signedAt = t.Ask.PaperConsent ? t.CreatedAt : consent?.Files.Where(f => f.UploadedAt is not null).Min(f => f.UploadedAt);
        var status = t.Status ?? (records?.DeclinedAt is not null ? "declined" : records?.SentAt is not null ? "received"
            : records is not null ? "waiting_records" : signedAt is not null ? "signed" : "waiting_consent");
        var doctor = orgs[t.OrgId].Doctors.FirstOrDefault(d => d.Id == t.Ask.DoctorId);
        return new RecordsTransferSummary(t.Id, t.Ask.PaperConsent ? null : t.Ask.ConsentRequestId, t.RecordsRequestId, t.Ask.DoctorId,
            doctor?.Name ?? "", status, t.Ask.PaperConsent, StaffName(staff[t.StaffId]), me?.Id == t.StaffId, t.CreatedAt, signedAt,
            t.RequestedAt, records?.SentAt, t.DoneAt, records?.OpenedAt, records?.OpenedAt is null ? null : "link",
            records is { SentAt: null, ClaimedBy: not null }, records?.DeclinedAt, records?.DeclineReason, t.RemindedAt);
    }

    // ----- Records out: the practice asked, releasing records -----

    /// <summary>A request the caller's practice holds, changed only by whoever has its link's key hash.</summary>
    private Request HeldRequest(Call call, string? keyHash)
    {
        var r = requests.TryGetValue(call.Id(), out var found) && found.HolderOrg == call.Staff.OrgId ? found : throw NotFound("records request");
        return SameText(keyHash, r.Ask.KeyHash) ? r : throw new Refusal(403, "This link doesn't match the request.");
    }

    private UploadLimits Limits(Request r) => new(MaxFiles, MaxFiles - r.Files.Count(f => f.UploadedAt is not null), MaxFileBytes,
        DocumentTypes.FirstOrDefault(t => t.Code == r.Ask.DocumentType)?.AcceptedTypes ?? ["pdf"]);

    private string IssueUploadToken(Request r, Guid? staffId)
    {
        var token = NewSecret();
        uploadTokens[token] = (r.Id, staffId, Now.AddMinutes(UploadTokenMinutes));
        return token;
    }

    private object OpenRecordsOut(Call call)
    {
        var ask = call.Read<OpenRecordsOut>();
        var r = RequestByPublicId(ask.PublicId) ?? throw NotFound("records request");
        if (!SameText(ask.KeyHash, r.Ask.KeyHash) || r.Ask.EncPackage is null) throw new Refusal(403, "This link doesn't match a records request.");
        if (!Open(r)) throw new Refusal(410, "This records request has ended.");
        r.HolderOrg ??= call.Staff.OrgId;
        if (r.HolderOrg != call.Staff.OrgId) throw new Refusal(403, "This records request was sent to another practice.");
        r.OpenedAt ??= Now;
        var from = orgs[r.OrgId];
        var doctor = DoctorFor(r);
        return new RecordsOutOpened(r.Id, IssueUploadToken(r, call.Staff.Id), UploadTokenMinutes, r.Ask.EncPackage, r.StaffId,
            staff[r.StaffId].Reg.EncPublicKey, Limits(r), from.Name, from.Phone, doctor?.Name ?? "", doctor?.ProviderNumber ?? "",
            r.Ask.Urgent, r.ExpiresAt, r.ClaimedBy is { } by ? StaffName(staff[by]) : null!);
    }

    private DoctorInfo? DoctorFor(Request r) =>
        recordsTransfers.Values.FirstOrDefault(t => t.RecordsRequestId == r.Id) is { } t
            ? orgs[r.OrgId].Doctors.FirstOrDefault(d => d.Id == t.Ask.DoctorId) : null;

    private RecordsOutSummary OutSummary(Request r, Staff me)
    {
        var from = orgs[r.OrgId];
        var doctor = DoctorFor(r);
        var status = r.DeclinedAt is not null ? "declined" : r.SentAt is not null ? "sent" : r.ClosedAt is not null ? "closed"
            : r.ExpiresAt <= Now ? "expired" : r.Files.Count > 0 ? "preparing" : r.OpenedAt is not null ? "opened" : "new";
        return new RecordsOutSummary(r.Id, r.Ask.PublicId, from.Name, from.Phone, doctor?.Name ?? "", doctor?.ProviderNumber ?? "",
            r.Ask.Urgent, status, r.ClaimedBy is { } by ? StaffName(staff[by]) : "", r.ClaimedBy == me.Id, r.CreatedAt, r.ExpiresAt,
            recordsTransfers.Values.FirstOrDefault(t => t.RecordsRequestId == r.Id)?.RemindedAt, r.SentAt, r.DeclineReason, r.Override,
            r.SentAt is null ? null : from.Name, r.Deliveries.ContainsKey(me.Id));
    }

    private object? ClaimRecordsOut(Call call)
    {
        var ask = call.Read<ClaimRecordsOut>();
        var r = HeldRequest(call, ask.KeyHash);
        if (r.ClaimedBy is { } by && by != call.Staff.Id && !ask.TakeOver)
            throw new Refusal(409, $"{StaffName(staff[by])} is already working on this request.", "claimed");
        r.ClaimedBy = call.Staff.Id;
        return null;
    }

    private object? DeclineRecordsOut(Call call)
    {
        var ask = call.Read<DeclineRecordsOut>();
        var r = HeldRequest(call, ask.KeyHash);
        if (!RecordsDeclineReasons.All.Contains(ask.Reason)) throw new Refusal(400, "That isn't a reason ZensaVik knows.");
        if (r.SentAt is not null) throw new Refusal(409, "These records have already been sent.", CloudAlreadySent);
        (r.DeclinedAt, r.DeclineReason) = (Now, ask.Reason);
        r.Events.Add(new ReceiptEvent(Receipts.Time(Now), Receipts.Ended, Reason: ask.Reason));
        return null;
    }

    private const string CloudAlreadySent = "already_sent";

    /// <summary>What a staff member needs to open a request sealed to them, and which colleagues it isn't sealed to yet.</summary>
    private object Delivery(Call call)
    {
        var r = requests.TryGetValue(call.Id(), out var found) && found.HolderOrg == call.Staff.OrgId ? found : throw NotFound("records request");
        var from = orgs[r.OrgId];
        var version = from.Current?.Version;
        var previous = from.Keys.Count > 1 ? from.Keys[^2].Key : null;
        var mine = orgs[call.Staff.OrgId].Current?.Version;
        return new RecordsOutDelivery(r.Deliveries.GetValueOrDefault(call.Staff.Id)!, staff[r.StaffId].Vouched, from.Id, from.Name, version,
            from.Current?.PublicKey!,
            staff.Values.Where(s => s.OrgId == call.Staff.OrgId && s.Vouch?.Version == mine && mine is not null && !r.Deliveries.ContainsKey(s.Id))
                .Select(s => s.Vouched).ToList(),
            r.Ask.RequestSignature, r.Ask.RequestSignatureTs, previous?.Version, previous?.PublicKey, from.Keys.Count > 1 ? from.Keys[^1].Endorsement : null,
            from.Current is { } key && Listed(from.Id, key), null, null, r.Ask.KeyLogSeq, r.Ask.KeyLogHash);
    }

    private object? AddDeliveries(Call call)
    {
        var r = requests.TryGetValue(call.Id(), out var found) && found.HolderOrg == call.Staff.OrgId ? found : throw NotFound("records request");
        foreach (var d in call.Read<List<DeliveryDto>>())
            if (staff.TryGetValue(d.StaffKeyId, out var s) && s.OrgId == call.Staff.OrgId) r.Deliveries[d.StaffKeyId] = d;
        return null;
    }

    // ----- Uploads on the get host, by upload token -----

    private (Request Request, Guid? StaffId) Granted(Call call, string? token)
    {
        if (token is null || !uploadTokens.TryGetValue(token, out var grant) || grant.Until < Now
            || requests[grant.RequestId].Ask.PublicId != call.Arg("publicId"))
            throw new Refusal(403, "This upload has timed out. Open the request again.");
        return (requests[grant.RequestId], grant.StaffId);
    }

    private object StartUpload(Call call)
    {
        var body = call.Read<UploadBody>();
        var (r, _) = Granted(call, body.UploadToken);
        if (!Open(r) || r.SentAt is not null) throw new Refusal(409, "This request isn't taking files any more.", r.SentAt is null ? null : CloudAlreadySent);
        if (r.Files.Count >= MaxFiles) throw new Refusal(400, "That's as many files as this request can take.");
        if (body.CiphertextBytes <= 0 || body.CiphertextBytes > Srf1.CiphertextLength(MaxFileBytes))
            throw new Refusal(413, "The file is too big to send.", "file_too_large");
        var blob = NewBlob(r.HolderOrg ?? r.OrgId);
        var file = new Upload { Id = Guid.NewGuid(), BlobId = blob.Id, CiphertextBytes = body.CiphertextBytes };
        r.Files.Add(file);
        return new { fileId = file.Id, url = blob.Url(BaseUrl), blockBytes = 4 << 20 };
    }

    /// <summary>The file is in its blob at the length and hash named; the uploader's signature is checked when a staff key opened the request.</summary>
    private object? CompleteUpload(Call call)
    {
        var body = call.Read<UploadBody>();
        var (r, staffId) = Granted(call, body.UploadToken);
        var file = r.Files.FirstOrDefault(f => f.Id == call.Id("fileId")) ?? throw NotFound("file");
        var data = blobs[file.BlobId].Data;
        if (data is null || data.LongLength != body.CiphertextBytes || body.CiphertextBytes != file.CiphertextBytes
            || Base64Url.EncodeToString(SHA256.HashData(data)) != body.CiphertextSha256 || body.Wrap is null || body.EncMeta is null)
            throw new Refusal(400, "The ZensaVik service refused one of the files because it wasn't properly encrypted.", "upload_rejected");
        var signed = staffId is { } s && Verify(staff[s].Reg.SigPublicKey,
            $"ZensaVik-upload-v1\n{r.Ask.PublicId}\n{file.Id:D}\n{body.CiphertextBytes}\n{body.CiphertextSha256}\n{body.PlaintextSha256}", body.Signature);
        if (staffId is not null && !signed) throw new Refusal(400, "The upload's signature didn't check out.");
        (file.Sha, file.EncMeta, file.Wrap, file.PlainSha, file.Signed, file.UploadedAt) =
            (body.CiphertextSha256, body.EncMeta, body.Wrap, body.PlaintextSha256, staffId is null ? null : signed, Now);
        r.Events.Add(new ReceiptEvent(Receipts.Time(Now), Receipts.Upload, File: r.Files.IndexOf(file), Release: Releases(r.Events), Sha256: Hex(file.PlainSha),
            DeviceSigned: file.Signed, Bytes: file.CiphertextBytes));
        return null;
    }

    private object? Submit(Call call)
    {
        var (r, _) = Granted(call, call.Read<UploadBody>().UploadToken);
        if (r.SentAt is not null) throw new Refusal(409, "These records have already been sent.", CloudAlreadySent);
        if (!r.Files.Any(f => f.UploadedAt is not null)) throw new Refusal(400, "Nothing has been uploaded to send.");
        r.SentAt = Now;
        return null;
    }

    /// <summary>
    /// The patient's side of a request link: the key hash from the link, a code when the request
    /// checks identity by SMS or phone, and a photo ID check when it asks for one. Gives an upload token.
    /// </summary>
    private object OpenRequestPage(Call call)
    {
        var r = RequestByPublicId(call.Arg("publicId")) ?? throw NotFound("request");
        var ask = call.Read<RecipientOpen>();
        if (!SameText(ask.KeyHash, r.Ask.KeyHash)) throw new Refusal(403, "This link isn't complete.");
        if (!Open(r)) throw new Refusal(410, "This request has ended.");
        var byText = r.Ask.IdentityCheck is "sms" or "signin_sms" || r.Ask.IdentityCheck is null && r.Ask.VerifyBySms;
        if (byText || r.Ask.IdentityCheck == "phone")
        {
            if (ask.Code is null && byText && r.Ask.RecipientMobile is { } mobile)
            {
                var sms = RandomNumberGenerator.GetInt32(1_000_000).ToString("D6");
                r.Codes.Add((sms, Now.AddMinutes(15), null));
                Send(r.OrgId, "sms", mobile, "SMS", $"Your ZensaVik code is {sms}");
                throw new Refusal(403, "We've texted you a code.", "code_sent");
            }
            if (!r.Codes.Any(c => c.Until > Now && SameText(c.Code, ask.Code))) throw new Refusal(403, "That code isn't right.");
        }
        if (r.Ask.PhotoId) PhotoIdCleared("request", r.Id, r.OrgId, ask.PhotoId);
        r.Events.Add(new ReceiptEvent(Receipts.Time(Now), Receipts.Release, Release: Releases(r.Events) + 1,
            Method: r.Ask.IdentityCheck ?? (byText ? "sms" : "none")));
        return new { uploadToken = IssueUploadToken(r, null), uploadTokenMinutes = UploadTokenMinutes, limits = Limits(r), practice = orgs[r.OrgId].Name };
    }

    // ----- Photo ID -----

    private PhotoCheck PhotoCheckOf(Call call) =>
        photoChecks.TryGetValue(call.Id(), out var p) && p.OrgId == call.Staff.OrgId ? p : throw NotFound("photo ID check");

    /// <summary>Returns once the practice has approved a photo ID for this link; until then records the read and refuses.</summary>
    private void PhotoIdCleared(string kind, Guid targetId, Guid orgId, PhotoIdRead? read)
    {
        var check = photoChecks.Values.Where(p => p.TargetId == targetId).OrderBy(p => p.At).LastOrDefault();
        if (check?.Decision is { Approve: true }) return;
        if (check is null || check.Decision is not null)
        {
            if (read is null) throw new Refusal(403, "This link needs a photo of your ID first.", "photo_id");
            check = new PhotoCheck { Id = Guid.NewGuid(), OrgId = orgId, TargetId = targetId, Kind = kind, Read = read, At = Now };
            photoChecks[check.Id] = check;
        }
        throw new Refusal(403, "The practice is checking your photo ID. Try again once they have.", "photo_id_waiting");
    }
}
