/*
 * The stand-in for the vendor's cloud server: secure links (transfers), the blob store their
 * blocks go to, receipts signed with this server's own receipt key, phone codes, caller and email
 * checks, the provenance check, and the mail and SMS tickets. The mailer half turns a ticket and
 * the link key into the message and writes it to the outbox. A recipient opens a link on the get
 * host (here the same host) with the code they were given, which is what "read back through its
 * link" means here.
 */
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using ZensaVik.Contracts;
using ZensaVik.Crypto;

namespace ZensaVik.CloudStub;

public sealed partial class CloudServer
{
    internal sealed class Blob
    {
        public Guid Id, OrgId;
        public string Cap = NewSecret();
        public DateTime At = Now;
        public readonly Dictionary<string, byte[]> Blocks = [];
        public byte[]? Data;
        /// <summary>
        /// The address carries only sig, the blob's random secret; unlike an Azure SAS address, it
        /// has no expiry, permission or version fields, and the secret stays the same for the life
        /// of the blob.
        /// </summary>
        public string Url(string baseUrl) => $"{baseUrl}/b/{Id}?sig={Cap}";
    }

    internal sealed class Transfer
    {
        public Guid Id, OrgId, DeviceId;
        public string PublicId = "", Share = "", PhoneCode = "", CallerRef = "";
        public CreateTransfer Ask = null!;
        public DateTime CreatedAt, ExpiresAt;
        public DateTime? ReadyAt;
        public readonly Dictionary<int, Guid> Blobs = [];
        public string State = "uploading";
        public CompleteTransfer? Done;
        public int Opens, EmailChecks;
        public readonly List<TransferReceipt> Receipts = [];
        public readonly List<ReceiptEvent> Events = [];
        public readonly List<(string Code, DateTime Until, PhoneCodeRequest? By)> Codes = [];
        public string? EmailStatus, EndedBy;
        public DateTime? EmailedAt;
    }

    /// <summary>What a recipient sends to open a link or a request page: the code, the key hash, and the photo ID read.</summary>
    internal sealed record RecipientOpen(string? Code = null, string? KeyHash = null, PhotoIdRead? PhotoId = null);

    internal sealed record PhotoIdRead(string FirstName, string LastName, int? DobDay, int? DobMonth, int? DobYear, string DocumentType, string IssuingCountry);

    private readonly Dictionary<Guid, Blob> blobs = [];
    private readonly Dictionary<Guid, Transfer> transfers = [];
    private readonly Dictionary<string, (MailTicketClaims Claims, Guid OrgId, Guid TargetId)> tickets = [];
    private readonly Dictionary<long, (Guid OrgId, Guid TargetId, string Status, string? MessageId)> emails = [];

    private const int MaxOpens = 10, CodeLimit = 5, EmailCheckLimit = 5;

    private void MapTransfers()
    {
        Map("PUT", "b/{id}", Access.None, PutBlob);
        Map("GET", "b/{id}", Access.None, c => BlobOf(c).Data ?? throw NotFound("file"));
        Map("POST", "v1/transfers", Access.Device, CreateTransfer);
        Map("GET", "v1/transfers", Access.Device, c => transfers.Values
            .Where(t => t.OrgId == c.Device.OrgId && t.CreatedAt >= (DateTime.TryParse(c.Query("since"), null, System.Globalization.DateTimeStyles.AdjustToUniversal, out var s) ? s : DateTime.MinValue))
            .OrderBy(t => t.CreatedAt).Select(Summary).ToList());
        Map("GET", "v1/transfers/{id}", Access.Device, c => Summary(TransferOf(c)));
        Map("DELETE", "v1/transfers/{id}", Access.Device, RevokeTransfer);
        Map("POST", "v1/transfers/{id}/files/{index}/upload-url", Access.Device, c =>
            new UploadUrlResponse(blobs[TransferOf(c).Blobs.TryGetValue(int.TryParse(c.Arg("index"), out var i) ? i : -1, out var b) ? b : throw NotFound("file")].Url(BaseUrl)));
        Map("POST", "v1/transfers/{id}/complete", Access.Device, CompleteTransfer);
        Map("GET", "v1/transfers/{id}/receipt", Access.Device, c => TransferReceipt(TransferOf(c)));
        Map("GET", ".well-known/zensavik-receipt-keys", Access.None, _ => ReceiptKeys());
        Map("POST", "v1/transfers/{id}/phone-code", Access.Device, IssuePhoneCode);
        Map("POST", "v1/transfers/{id}/email-check", Access.Device, CheckEmail);
        Map("POST", "v1/transfers/lookup", Access.Device, LookupCaller);
        Map("POST", "v1/transfers/{id}/mailbox-delivery", Access.Device, _ => throw new Refusal(404, "That practice has no ZensaVik mailbox."));
        Map("POST", "v1/mailboxes/lookup", Access.Device, _ => throw new Refusal(404, "That address has no ZensaVik mailbox."));
        Map("POST", "v1/check-files/provenance", Access.Device, Provenance);
        Map("POST", "v1/transfers/{id}/email-ticket", Access.Device, c => Ticket(c, TransferOf(c)));
        Map("POST", "v1/transfers/{id}/sms-ticket", Access.Device, c => Ticket(c, TransferOf(c), sms: true));
        Map("POST", "mail/send", Access.None, c => Mail(c.Read<MailerSend>(), "email"));
        Map("POST", "mail/sms", Access.None, c => Mail(c.Read<MailerSend>(), "sms"));
        Map("POST", "v1/link-emails/{id}/outcome", Access.Device, EmailOutcome);
        Map("POST", "d/{publicId}", Access.None, OpenTransfer);
    }

    private Blob NewBlob(Guid orgId)
    {
        var blob = new Blob { Id = Guid.NewGuid(), OrgId = orgId };
        return blobs[blob.Id] = blob;
    }

    /// <summary>A blob reached by its capability address: the id and the secret in <c>sig</c>.</summary>
    private Blob BlobOf(Call call) =>
        blobs.TryGetValue(call.Id(), out var blob) && SameText(call.Query("sig"), blob.Cap)
            ? blob : throw new Refusal(403, "That file address isn't valid.");

    /// <summary>Bytes kept this month for a practice: what its committed uploads hold.</summary>
    private long StoredBytes(Guid orgId, DateTime since) =>
        blobs.Values.Where(b => b.OrgId == orgId && b.At >= since).Sum(b => (long?)b.Data?.Length ?? 0);

    /// <summary>Azure-like block upload: blocks by id, then the list that commits them in order.</summary>
    private object? PutBlob(Call call)
    {
        var blob = BlobOf(call);
        // The comp query picks the operation as in Azure Blob Storage: block is Put Block,
        // blocklist is Put Block List, and any other value is a whole Put Blob. Unlike Azure, this
        // stub reads no headers, so a Put Blob without x-ms-blob-type is still taken, and the body
        // is stored as it is.
        switch (call.Query("comp"))
        {
            case "block":
                // Unlike Azure, the block id is not checked to be valid Base64, and it need not be
                // the same length as the blob's other block ids.
                blob.Blocks[call.Query("blockid") ?? throw new Refusal(400, "A block needs its id.")] = call.Body;
                break;
            case "blocklist":
                // All three tags are looked up alike among the uploaded blocks. Azure instead
                // searches the committed blocks, the uncommitted blocks, or both with uncommitted
                // first (Latest), depending on the tag.
                var ids = Regex.Matches(Encoding.UTF8.GetString(call.Body), "<(?:Latest|Committed|Uncommitted)>([^<]*)</").Cast<Match>().Select(m => m.Groups[1].Value).ToList();
                if (ids.Any(id => !blob.Blocks.ContainsKey(id))) throw new Refusal(400, "The block list names a block that wasn't uploaded.");
                blob.Data = ids.SelectMany(id => blob.Blocks[id]).ToArray();
                // Every kept block is dropped once a list commits, so a later list cannot name
                // this commit's blocks under Committed, as Azure allows. Azure also drops the
                // uncommitted blocks that a list leaves out.
                blob.Blocks.Clear();
                break;
            default:
                blob.Data = call.Body;
                break;
        }
        return null;
    }

    private Transfer TransferOf(Call call) =>
        transfers.TryGetValue(call.Id(), out var t) && t.OrgId == call.Device.OrgId ? t : throw NotFound("secure link");

    /// <summary>The status as of now: a live link ends when it expires or has been opened as often as allowed.</summary>
    private static string StatusOf(Transfer t) =>
        t.State != "active" ? t.State : t.ExpiresAt < Now ? "expired" : t.Opens >= MaxOpens ? "exhausted" : "active";

    private object CreateTransfer(Call call)
    {
        var ask = call.Read<CreateTransfer>();
        if (ask.Files is not { Count: > 0 }) throw new Refusal(400, "A secure link needs at least one file.");
        if (ask.Files.Any(f => f.PlaintextBytes > MaxFileBytes)) throw new Refusal(413, "A file is bigger than your practice's plan allows. Remove it, or send it another way.", "file_too_large");
        var org = call.Device.OrgId;
        var reserved = ask.Files.Sum(f => Srf1.CiphertextLength(f.PlaintextBytes));
        var left = MonthlyBytes - StoredBytes(org, new DateTime(Now.Year, Now.Month, 1, 0, 0, 0, DateTimeKind.Utc));
        if (reserved > left) throw new Refusal(403, "Your practice has used this month's secure link data.", "data_limit");
        var t = new Transfer
        {
            Id = Guid.NewGuid(), OrgId = org, DeviceId = call.Device.Id, Ask = ask, PublicId = Ids.NewRequestPublicId(),
            Share = NewSecret(), PhoneCode = RandomNumberGenerator.GetInt32(1_000_000).ToString("D6"),
            CallerRef = CallerReferences.New(), CreatedAt = Now, ExpiresAt = Now.AddDays(ask.ExpiresInDays),
        };
        t.Codes.Add((t.PhoneCode, t.ExpiresAt, null));
        t.Events.Add(new ReceiptEvent(Receipts.Time(Now), Receipts.Created));
        var uploads = ask.Files.Select(f =>
        {
            var blob = NewBlob(org);
            t.Blobs[f.Index] = blob.Id;
            return new TransferUpload(f.Index, blob.Url(BaseUrl), Srf1.CiphertextLength(f.PlaintextBytes), 4 << 20);
        }).ToList();
        transfers[t.Id] = t;
        var byPhone = ask.CodeChannel == "phone" || ask.IdentityCheck == "phone";
        return new CreateTransferResponse(t.Id, t.PublicId, t.Share, byPhone ? t.PhoneCode : null!, t.ExpiresAt, uploads,
            new DataUse(reserved, left - reserved), ask.IdentityCheck, CallerReferences.Format(t.CallerRef), ask.PhotoId);
    }

    /// <summary>Every file must be in its blob, with the length and SHA-256 the sender names.</summary>
    private object CompleteTransfer(Call call)
    {
        var t = TransferOf(call);
        var done = call.Read<CompleteTransfer>();
        if (t.State != "uploading") throw new Refusal(409, "This secure link is already complete.");
        foreach (var index in t.Blobs.Keys)
        {
            var file = done.Files?.FirstOrDefault(f => f.Index == index);
            var data = blobs[t.Blobs[index]].Data;
            if (file is null || data is null || data.LongLength != file.CiphertextBytes
                || Base64Url.EncodeToString(SHA256.HashData(data)) != file.CiphertextSha256)
                throw new Refusal(400, "The ZensaVik service refused one of the files because it wasn't properly encrypted.", "upload_rejected") { Index = index };
        }
        t.Done = done;
        t.State = "active";
        t.ReadyAt = Now;
        t.Events.Add(new ReceiptEvent(Receipts.Time(Now), Receipts.Ready));
        return new CompleteTransferResponse("active", $"{BaseUrl}/d/{t.PublicId}");
    }

    private object? RevokeTransfer(Call call)
    {
        var t = TransferOf(call);
        if (t.State is "uploading" or "active")
        {
            t.State = "revoked";
            t.EndedBy = "sender";
            t.Events.Add(new ReceiptEvent(Receipts.Time(Now), Receipts.Ended, Reason: "revoked"));
            // Its files go with it: their addresses serve nothing from now on.
            foreach (var blob in t.Blobs.Values) blobs[blob].Data = null;
        }
        return null;
    }

    private TransferSummary Summary(Transfer t) => new(
        t.Id, StatusOf(t), t.CreatedAt, t.ExpiresAt, MaxOpens, t.Opens, t.Ask.CodeChannel, Last3(t.Ask.RecipientMobile),
        t.Blobs.Count, t.Ask.Files.Sum(f => f.PlaintextBytes), t.Receipts.ToList(), t.Ask.IdentityCheck, t.EndedBy, t.PublicId,
        0, 0, t.EmailStatus, t.EmailedAt, CallerReferences.Format(t.CallerRef));

    private object TransferReceipt(Transfer t)
    {
        var org = orgs[t.OrgId];
        var payload = new ReceiptPayload(Receipts.Type, Receipts.Version, Receipts.Time(Now),
            new ReceiptLink(t.PublicId, t.Id, org.Id, org.Name, null!, t.DeviceId, devices[t.DeviceId].Name, Receipts.Time(t.CreatedAt),
                t.ReadyAt is { } ready ? Receipts.Time(ready) : "", Receipts.Time(t.ExpiresAt), t.Ask.ExpiresInDays, t.Ask.IdentityCheck ?? "",
                t.Ask.CodeChannel, Last3(t.Ask.RecipientMobile), t.Ask.RecipientEmail is not null, t.Blobs.Count,
                t.Ask.Files.Sum(f => f.PlaintextBytes), t.Done?.FileSetSha256!, StatusOf(t), t.Ask.ReceiptEmail),
            t.Done?.Files.Select(f => new ReceiptFile(f.Index, f.CiphertextBytes, f.CiphertextSha256,
                t.Receipts.Count(r => r.FilesSaved.Contains(f.Index)), null)).ToList() ?? [],
            t.Events.ToList());
        return new TransferEvidence(Sign(Receipts.Canonical(payload)), BaseUrl + Receipts.KeysPath);
    }

    private object ReceiptKeys()
    {
        var q = receiptKey.ExportParameters(false).Q;
        return new ReceiptKeySet([new ReceiptKey("EC", "P-256", Base64Url.EncodeToString(q.X!), Base64Url.EncodeToString(q.Y!), receiptKid, "sig", "ES256")]);
    }

    private object IssuePhoneCode(Call call)
    {
        var t = TransferOf(call);
        var ask = call.Read<PhoneCodeRequest>();
        if (StatusOf(t) != "active") throw new Refusal(409, "This secure link has ended, so it has no code to give.");
        if (t.Codes.Count(c => c.By is not null) >= CodeLimit) throw new Refusal(429, "This secure link has had as many codes as it can.");
        var code = RandomNumberGenerator.GetInt32(1_000_000).ToString("D6");
        t.Codes.Add((code, Now.AddMinutes(PhoneCodes.Minutes), ask));
        return new PhoneCodeResponse(code, Now.AddMinutes(PhoneCodes.Minutes), t.Codes.Count(c => c.By is not null), CodeLimit);
    }

    private object CheckEmail(Call call)
    {
        var t = TransferOf(call);
        var email = call.Read<EmailCheckRequest>().Email?.Trim();
        if (t.EmailChecks >= EmailCheckLimit) throw new Refusal(429, "Too many tries. Wait a while and try again.");
        t.EmailChecks++;
        var result = t.Ask.RecipientEmail is not { } to ? "no_address"
            : string.Equals(to.Trim(), email, StringComparison.OrdinalIgnoreCase) ? "match" : "no_match";
        return new EmailCheckResponse(result, EmailCheckLimit - t.EmailChecks);
    }

    private object LookupCaller(Call call)
    {
        var typed = CallerReferences.Normalise(call.Read<CallerLookupRequest>().Reference);
        var t = transfers.Values.FirstOrDefault(x => x.OrgId == call.Device.OrgId && x.CallerRef == typed)
            ?? throw new Refusal(404, "No secure link from your practice has that reference.", "reference_not_found");
        return new CallerLookup(t.Id, CallerReferences.Format(t.CallerRef), StatusOf(t), t.CreatedAt, t.ExpiresAt,
            devices[t.DeviceId].Name, t.Ask.StaffName ?? "", Last3(t.Ask.RecipientMobile), t.Ask.IdentityCheck ?? "",
            t.Ask.RecipientEmail is not null, t.Opens, t.Codes.Count(c => c.By is not null), CodeLimit,
            t.DeviceId == call.Device.Id, t.EndedBy);
    }

    /// <summary>
    /// Looks in the picture for what marks AI content: a C2PA manifest (content credentials), the
    /// IPTC "trained algorithmic media" source type, the generating software, and its creation time.
    /// </summary>
    private object Provenance(Call call)
    {
        var text = Encoding.ASCII.GetString(call.Body);
        var model = Regex.Match(text, "(?:softwareAgent|claim_generator|CreatorTool)[\"'=:>\\x00-\\x1F\\x60-\\x7F]{1,4}([ -~]{2,80}?)[\"'<\\x00]");
        var when = Regex.Match(text, "CreateDate[\"'=>]{1,3}([0-9]{4}-[0-9]{2}-[0-9]{2}T[0-9:.+\\-Z]+)");
        return new ProvenanceCheckResponse(
            text.Contains("trainedAlgorithmicMedia"),
            text.Contains("jumb") && text.Contains("c2pa"),
            model.Success ? model.Groups[1].Value : "",
            when.Success && DateTimeOffset.TryParse(when.Groups[1].Value, out var at) ? at : null);
    }

    // ----- Mail and SMS: ticket, mailer, outcome -----

    /// <summary>A single-use ticket holding what the mailer needs except the link key, which only the sender has.</summary>
    private object Ticket(Call call, Transfer t, bool sms = false)
    {
        if (StatusOf(t) != "active") throw new Refusal(409, "This secure link has ended, so it can't be sent.");
        var ask = sms ? null : call.Read<MailTicketRequest>();
        var to = sms ? call.Read<SmsTicketRequest>() : null;
        return NewTicket(call.Device.OrgId, t.Id, new MailTicketClaims(sms ? "transfer_sms" : "transfer", t.PublicId, null!, 0,
            ask?.To ?? to!.Mobile, ask?.ReplyTo ?? "", ask?.PracticeName ?? to!.PracticeName, ask?.PracticePhone ?? to!.PracticePhone,
            t.Blobs.Count, t.ExpiresAt.ToLocalTime(), t.Ask.IdentityCheck!, ask?.Reference!, t.Ask.CodeChannel, false,
            ask?.Summary ?? false, ask?.Urgent ?? false, null, 0, ""));
    }

    private object NewTicket(Guid orgId, Guid targetId, MailTicketClaims claims)
    {
        var emailId = emails.Count + 1L;
        var until = Now.Add(MailTicket.Lifetime);
        claims = claims with { EmailId = emailId, Exp = new DateTimeOffset(until).ToUnixTimeSeconds(), Nonce = NewSecret() };
        var ticket = NewSecret();
        tickets[ticket] = (claims, orgId, targetId);
        emails[emailId] = (orgId, targetId, "queued", null);
        return new MailTicketResponse(ticket, emailId, until);
    }

    /// <summary>The mailer: the ticket (used once, before it expires) and the key make the message, which goes to the outbox.</summary>
    private object Mail(MailerSend ask, string kind)
    {
        if (!tickets.TryGetValue(ask.Ticket ?? "", out var held)) throw new Refusal(403, "That mail ticket isn't valid.");
        tickets.Remove(ask.Ticket!);
        var c = held.Claims;
        if (DateTimeOffset.UtcNow.ToUnixTimeSeconds() > c.Exp) throw new Refusal(403, "That mail ticket has expired. Try again.");
        if (!string.Equals(ask.To?.Trim(), c.To.Trim(), StringComparison.OrdinalIgnoreCase) || (kind == "sms") != (c.Kind == "transfer_sms"))
            throw new Refusal(403, "That mail ticket is for another message.");
        var host = new Uri(BaseUrl).Authority;
        string Local(string s) => s.Replace("https://" + host, BaseUrl);
        string id;
        if (kind == "sms")
        {
            var link = MailTicket.Link(host, c, ask.Key) ?? throw new Refusal(400, "That link key isn't right.");
            id = Send(held.OrgId, "sms", c.To, "SMS", $"{c.PracticeName} sent you files with ZensaVik: {Local(link)} If they asked you to, call {c.PracticePhone} for your code.");
        }
        else
        {
            var email = MailTicket.Email(host, c, ask.Key) ?? throw new Refusal(400, "That email couldn't be made from its ticket.");
            id = Send(held.OrgId, "email", c.To, email.Subject, Local(email.Text()), c.ReplyTo);
        }
        if (transfers.TryGetValue(held.TargetId, out var t)) (t.EmailStatus, t.EmailedAt) = ("sent", Now);
        return new MailerResult("sent", id);
    }

    private object? EmailOutcome(Call call)
    {
        var report = call.Read<LinkEmailOutcomeReport>();
        if (!long.TryParse(call.Arg("id"), out var id) || !emails.TryGetValue(id, out var row) || row.OrgId != call.Device.OrgId) throw NotFound("email");
        emails[id] = row with { Status = report.Status, MessageId = report.MessageId };
        if (transfers.TryGetValue(row.TargetId, out var t)) (t.EmailStatus, t.EmailedAt) = (report.Status, Now);
        return null;
    }

    // ----- The recipient's side of a link -----

    /// <summary>
    /// A recipient opens a link with a code they were given (read out, or texted now when they
    /// ask without one), and a photo ID check when the link needs one. They get the server's key
    /// share, the sealed file list and where each file is.
    /// </summary>
    private object OpenTransfer(Call call)
    {
        var t = transfers.Values.FirstOrDefault(x => x.PublicId == call.Arg("publicId")) ?? throw NotFound("secure link");
        if (StatusOf(t) != "active") throw new Refusal(410, "This secure link has ended.");
        var ask = call.Read<RecipientOpen>();
        if (ask.Code is null && t.Ask.CodeChannel == "sms" && t.Ask.RecipientMobile is { } mobile)
        {
            var sms = RandomNumberGenerator.GetInt32(1_000_000).ToString("D6");
            t.Codes.Add((sms, Now.AddMinutes(15), null));
            Send(t.OrgId, "sms", mobile, "SMS", $"Your ZensaVik code is {sms}");
            throw new Refusal(403, "We've texted you a code.", "code_sent");
        }
        var used = t.Codes.FindLastIndex(c => c.Until > Now && SameText(c.Code, ask.Code));
        if (used < 0) throw new Refusal(403, "That code isn't right.");
        if (t.Ask.PhotoId) PhotoIdCleared("transfer", t.Id, t.OrgId, ask.PhotoId);
        t.Opens++;
        var (_, until, code) = t.Codes[used];
        // A code given by phone works once (GiveCode.ReadOut): it is used up here, and still counts towards CodeLimit.
        if (code is not null) t.Codes[used] = (t.Codes[used].Code, DateTime.MinValue, code);
        // An opening with a code given by phone is recorded that way, with who gave it, when and what they checked.
        var method = code is null ? t.Ask.IdentityCheck : "phone";
        t.Receipts.Add(new TransferReceipt(Now, "local", t.Blobs.Keys.ToList(), method, null,
            code?.StaffName, code?.CalledBack, code?.RecordsChecked, code?.EmailMatched));
        t.Events.Add(new ReceiptEvent(Receipts.Time(Now), Receipts.Release, Release: Releases(t.Events) + 1, Method: method,
            CodeGivenAt: code is null ? null : Receipts.Time(until.AddMinutes(-PhoneCodes.Minutes)), Staff: code?.StaffName,
            CalledBack: code?.CalledBack, RecordsChecked: code?.RecordsChecked, EmailMatched: code?.EmailMatched));
        return new
        {
            serverKeyShare = t.Share,
            encManifest = t.Done!.EncManifest,
            files = t.Done.Files.Select(f => new { f.Index, f.CiphertextBytes, f.CiphertextSha256, url = blobs[t.Blobs[f.Index]].Url(BaseUrl) }),
        };
    }
}
