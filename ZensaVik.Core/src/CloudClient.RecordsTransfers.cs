/*
 * Runs the records-transfer workflow against the cloud service: getting the patient's consent by
 * SMS, by emailed link with photo ID, or on paper; building and encrypting the records request for
 * the old practice; and tracking, reminding and updating transfers. Each start method saves a
 * RecordsTransferLocal in RecordsTransfers, and RequestRecordsAsync later builds the encrypted
 * package from that record and saves the updated copy. Request keys stay on the PC inside links,
 * after the '#'. Colleagues who register later get the package key when ShareOpenRequestsAsync
 * re-parses the stored link and seals the key to them. Most network calls need a staff key, so
 * EnsureStaffKeyAsync runs before StaffKeys.Current is read.
 */
using System.Buffers.Text;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using ZensaVik.Contracts;
using ZensaVik.Crypto;

namespace ZensaVik.Core;

public sealed partial class CloudClient
{
    /// <summary>Seals a request's package key to the colleagues it hasn't been
    /// sealed to yet. A colleague who registered after the request was created
    /// couldn't be sealed to then.</summary>
    async Task SealForColleaguesAsync(RecordsOutLocal local, IReadOnlyList<VouchedStaffKey> undelivered, byte[] keyHash, byte[] packageKey, Guid requester, CancellationToken ct)
    {
        // With no own practice pin or no public key on it, nothing is sealed, because colleague
        // keys can only be checked against that pin.
        if (undelivered.Count == 0) return;
        var ownPin = PracticePins?.Own();
        if (ownPin is not { PublicKey: { Length: > 0 } }) return;
        // The current staff key is left out of the list, so a request is never re-sealed to the
        // staff member already holding it.
        var me = StaffKeys?.Registration?.KeyId;
        // Only keys that Vouched accepts against the practice's organisation, pin key, pin version
        // and the current time are sealed to; the rest are dropped without a message.
        var colleagues = Vouched(undelivered.Where(k => me is null || k.StaffKeyId != me), ownPin.OrganisationId, Base64Url.DecodeFromChars(ownPin.PublicKey), ownPin.Version, Clock())
            .Select(k =>
            {
                // Each delivery binds the key hash and package key to this request's public ID,
                // the colleague's key ID and the requester's ID.
                var delivery = DeliveryKeys.Seal(keyHash, packageKey, local.PublicId, k.StaffKeyId.ToString("D"),
                                        Base64Url.DecodeFromChars(k.EncPublicKey), requester.ToString("D"));
                return new DeliveryDto(k.StaffKeyId, Base64Url.EncodeToString(delivery.EphemeralPublicKey), Base64Url.EncodeToString(delivery.Nonce), Base64Url.EncodeToString(delivery.Sealed));
            })
            .ToList();
        // All deliveries go up in one post, and only when at least one key passed. A
        // CloudException is just logged, so a failed share never fails the caller.
        if (colleagues.Count > 0) try { await StaffAuthorized(http => http.PostAsJsonAsync($"v1/records-out/{local.RequestId}/deliveries", colleagues, JsonOptions, ct), ct); }
                                  catch (CloudException e) { Diag.Warn("Couldn't share a records request with colleagues", e); }
    }

    /// <summary>Seal open requests to colleagues who joined after they were made.</summary>
    public async Task ShareOpenRequestsAsync(CancellationToken ct)
    {
        if (RecordsOut is null || PracticePins?.Own() is null) return;
        // A request counts as open only if it hasn't been sent, cleaned up or declined and hasn't
        // yet expired by the injected clock.
        var open = RecordsOut.Load().Where(l => l.SentAt is null && l.CleanedAt is null && l.DeclinedAt is null && l.ExpiresAt > Clock().UtcDateTime);
        foreach (var local in open)
        {
            // The key hash and package key are read back from the stored link. A request whose
            // link won't parse is skipped, since there's nothing to seal.
            var link = RecordsOutLink.Parse(local.Link, GetHost());
            if (link is null) continue;
            try
            {
                // The server lists which colleague keys still lack a delivery. A failure on one
                // request is logged and the loop moves on to the next.
                var (_, json) = await StaffAuthorized(http => http.GetAsync($"v1/records-out/{local.RequestId}/delivery", ct), ct);
                var delivery = JsonSerializer.Deserialize<RecordsOutDelivery>(json, JsonOptions)!;
                // The staff key that made the request is passed as the requester, so the
                // deliveries name the original maker and not whoever runs this sweep.
                if (delivery.Undelivered.Count > 0) await SealForColleaguesAsync(local, delivery.Undelivered, link.KeyHashBytes, link.PackageKeyBytes, local.KeyId, ct);
            }
            catch (CloudException e) { Diag.Warn("Couldn't check a records request's colleagues", e); }
        }
    }

    public RecordsTransferStore? RecordsTransfers { get; init; }

    /// <summary>The doctors this organisation lets us copy a records request to.</summary>
    public async Task<IReadOnlyList<DoctorInfo>> DoctorsAsync(CancellationToken ct)
    {
        var (_, json) = await Authorized(http => http.GetAsync("v1/doctors", ct), ct);
        // An empty or null JSON body gives an empty list rather than null.
        return JsonSerializer.Deserialize<List<DoctorInfo>>(json, JsonOptions) ?? [];
    }

    public async Task<bool> RecordsTransfersAvailableAsync(CancellationToken ct)
    {
        // Needs a local transfer store, a licence that allows requests and a general practice.
        // Only then is the doctors endpoint probed, as a live check of access.
        if (RecordsTransfers is null || Licence is null || !Licence.Requests || settings.PracticeType != PracticeType.Health) return false;
        try
        {
            await DoctorsAsync(ct);
            return true;
        }
        catch (CloudException) { return false; }
        catch (HttpRequestException) { return false; }
    }

    public async Task<RecordsTransferLocal> StartRecordsTransferAsync(string firstName, string surname, DateOnly dateOfBirth, string mobile, DoctorInfo doctor, string oldPracticeName, string oldPracticeEmail, CancellationToken ct, bool photoId = false, string? middleName = null)
    {
        var store = RecordsTransfers ?? throw new CloudException("Records transfers aren't available on this PC.", 0, null, null);
        // The mobile is checked before any network call, so a bad number never makes a request on
        // the server.
        var e164 = Mobile.Normalise(mobile) ?? throw new CloudException("That mobile number wasn't accepted. Enter an Australian mobile number, like 0412 345 678.", 0, null, null);
        var keyId = await EnsureStaffKeyAsync(ct);
        var staffKey = StaffKeys.Current();
        var publicId = Ids.NewRequestPublicId();
        // The key hash ties the new public ID to this staff key's ID and encryption public key;
        // the same hash goes to the server and into the request's link.
        var hash = Base64Url.EncodeToString(KeyHash.Compute(publicId, keyId.ToString("D"), staffKey.EncPublicKey));
        var (_, json) = await StaffAuthorized(http => http.PostAsJsonAsync("v1/requests",
            new CreateDocumentRequest("records_consent", publicId, hash, true, e164, true, 7, "sms", null, "records_consent", null, doctor.Id, photoId, false,
                                      null, null, null, null, null, null, null, null, null), JsonOptions, ct), ct);
        var created = JsonSerializer.Deserialize<CreateDocumentResponse>(json, JsonOptions)!;
        // If the SMS couldn't be sent, the new request is closed on a best-effort basis and no
        // transfer is created. The server's message is reworded to drop its suggestion to email
        // the link.
        if (created.SmsProblem is { } problem)
        {
            try { await CloseRequestAsync(created.RequestId, ct); }
            catch (CloudException) { }
            throw new CloudException(problem.Replace(" Email the link instead.", "").Replace(" Email it instead, or try the SMS again later.", " Try again later."), 0, null, null);
        }
        // The transfer is created only after the consent request has gone out, and it points at
        // that request's ID.
        var (_, transferJson) = await StaffAuthorized(http => http.PostAsJsonAsync("v1/records-transfers", new CreateRecordsTransfer(created.RequestId, doctor.Id, false), JsonOptions, ct), ct);
        var transferId = JsonSerializer.Deserialize<RecordsTransferCreated>(transferJson, JsonOptions)!.TransferId;
        var local = new RecordsTransferLocal(transferId, created.RequestId, firstName.Trim(), surname.Trim(), dateOfBirth.ToString("yyyy-MM-dd"), doctor.Id, DoctorLabel(doctor), doctor.ProviderNumber,
            Blank(oldPracticeName), Blank(oldPracticeEmail), Clock().UtcDateTime, false, null, null, null, null, null, null, null, null, null, false, false,
            e164, null, null, null, null, null, photoId, null, Blank(middleName?.Trim()), null);
        store.Save(local);
        // The consent request is logged locally under the current staff member's display name.
        Keep(ReceivedRecord.Request(created.RequestId, Clock().UtcDateTime, "records_consent", null, StaffKeys.DisplayName()));
        return local;
    }

    public async Task<(RecordsTransferLocal, string, DateTime)> StartEmailRecordsTransferAsync(string firstName, string surname, DateOnly dateOfBirth, string email, DoctorInfo doctor, string oldPracticeName, string oldPracticeEmail, CancellationToken ct, string? middleName = null)
    {
        var store = RecordsTransfers ?? throw new CloudException("Records transfers aren't available on this PC.", 0, null, null);
        if (!LinkEmailText.IsAddress(email)) throw new CloudException("That email address doesn't look right. Check it and try again.", 0, null, null);
        var keyId = await EnsureStaffKeyAsync(ct);
        var staffKey = StaffKeys.Current();
        var publicId = Ids.NewRequestPublicId();
        var hash = Base64Url.EncodeToString(KeyHash.Compute(publicId, keyId.ToString("D"), staffKey.EncPublicKey));
        // A fresh 32-byte secret keys the photo ID fingerprints; it is sent to the server only as
        // the fingerprints it produced.
        var secret = RandomNumberGenerator.GetBytes(32);
        // Fingerprints cover the full joined name and date of birth, keyed from both the secret
        // and the public ID.
        var prints = PhotoIdFingerprint.Make(PhotoIdFingerprint.Key(secret, publicId), PersonName.Join(firstName, middleName, surname), dateOfBirth);
        var (_, json) = await StaffAuthorized(http => http.PostAsJsonAsync("v1/requests",
            new CreateDocumentRequest("records_consent", publicId, hash, false, null, false, 7, "photo_id", null, "records_consent", null, doctor.Id, true, false,
                                      null, null, null, null, null, null, null, null, prints), JsonOptions, ct), ct);
        var created = JsonSerializer.Deserialize<CreateDocumentResponse>(json, JsonOptions)!;
        var (_, transferJson) = await StaffAuthorized(http => http.PostAsJsonAsync("v1/records-transfers", new CreateRecordsTransfer(created.RequestId, doctor.Id, false), JsonOptions, ct), ct);
        var transferId = JsonSerializer.Deserialize<RecordsTransferCreated>(transferJson, JsonOptions)!.TransferId;
        var local = new RecordsTransferLocal(transferId, created.RequestId, firstName.Trim(), surname.Trim(), dateOfBirth.ToString("yyyy-MM-dd"), doctor.Id, DoctorLabel(doctor), doctor.ProviderNumber,
            Blank(oldPracticeName), Blank(oldPracticeEmail), Clock().UtcDateTime, false, null, null, null, null, null, null, null, null, null, false, false,
            null, null, null, null, null, null, true, null, Blank(middleName?.Trim()), email.Trim());
        store.Save(local);
        Keep(ReceivedRecord.Request(created.RequestId, Clock().UtcDateTime, "records_consent", null, StaffKeys.DisplayName()));
        // The secret follows the hash after the '#'. Browsers don't send the fragment to the
        // server, so only the emailed link carries it. The caller gets the link and the expiry,
        // for EmailConsentAsync.
        return (local, $"{GetUrl()}/c/{publicId}#{hash}.{Base64Url.EncodeToString(secret)}", created.ExpiresAt);
    }

    public async Task<LinkEmailResult> EmailConsentAsync(Guid requestId, string to, string link, CancellationToken ct)
    {
        // Finds the key as the text after the first '.' that follows '#'. For "…/c/abc#H.S" that
        // gives "S"; a link without '#' or without a later '.' is refused.
        var hashAt = link.IndexOf('#');
        var keyAt = hashAt < 0 ? -1 : link.IndexOf('.', hashAt);
        if (keyAt < 0 || !MailTicket.IsKey(link.Substring(keyAt + 1))) throw new CloudException("The link isn't complete.", 0, null, null);
        var ticket = new MailTicketRequest(to.Trim(), settings.PracticeEmail.Trim(), settings.PracticeName.Trim(), settings.PracticePhone.Trim(), null, false, false);
        // The key goes to the mailer path as a separate argument from the ticket, which only holds
        // the recipient and the practice's contact details.
        return await ThroughMailerAsync($"v1/requests/{requestId}/email-ticket", ticket, link.Substring(keyAt + 1), ct);
    }

    public async Task<RecordsTransferLocal> StartPaperRecordsTransferAsync(string firstName, string surname, DateOnly dateOfBirth, DoctorInfo doctor, string scanPath, string oldPracticeName, string oldPracticeEmail, CancellationToken ct, string idType = "Driver's licence", string? middleName = null)
    {
        var store = RecordsTransfers ?? throw new CloudException("Records transfers aren't available on this PC.", 0, null, null);
        await EnsureStaffKeyAsync(ct);
        // Paper consent has no consent request: the transfer is created with an empty request ID
        // and the paper flag set.
        var (_, transferJson) = await StaffAuthorized(http => http.PostAsJsonAsync("v1/records-transfers", new CreateRecordsTransfer(Guid.Empty, doctor.Id, true), JsonOptions, ct), ct);
        var transferId = JsonSerializer.Deserialize<RecordsTransferCreated>(transferJson, JsonOptions)!.TransferId;
        // The in-person ID check wording is recorded now, from the current staff member and the ID
        // type, and the scan path is kept for the package.
        var local = new RecordsTransferLocal(transferId, null, firstName.Trim(), surname.Trim(), dateOfBirth.ToString("yyyy-MM-dd"), doctor.Id, DoctorLabel(doctor), doctor.ProviderNumber,
            Blank(oldPracticeName), Blank(oldPracticeEmail), Clock().UtcDateTime, true, null, null, null, null, null, null, null, null, scanPath, false, false,
            null, RecordsTransferCheck.InPersonWords(StaffWho(), idType), idType, null, null, null, false, null, Blank(middleName?.Trim()), null);
        // Unlike the SMS and email paths, nothing is logged with Keep, since no consent request
        // was made on the server.
        store.Save(local);
        return local;
    }

    public async Task<RecordsRequestMade> RequestRecordsAsync(RecordsTransferLocal local, string oldPracticeName, string oldPracticeEmail, IReadOnlyList<(string, string, byte[])> consentFiles, CancellationToken ct, string practiceName = "", string practicePhone = "", Func<PracticeCodeCheck, string>? confirmPracticeCode = null)
    {
        var store = RecordsTransfers ?? throw new CloudException("Records transfers aren't available on this PC.", 0, null, null);
        var keyId = await EnsureStaffKeyAsync(ct);
        var staffKey = StaffKeys.Current();
        var publicId = Ids.NewRequestPublicId();
        var hash = Base64Url.EncodeToString(KeyHash.Compute(publicId, keyId.ToString("D"), staffKey.EncPublicKey));
        // A fresh 32-byte package key encrypts the records request. The server gets only the
        // ciphertext; the key travels in the link and in sealed deliveries.
        var packageKey = RandomNumberGenerator.GetBytes(32);
        var data = await PackageDataAsync(local, practiceName, practicePhone, ct);
        var content = RequestPackage.ContentJson(RecordsPackage.Build(consentFiles, data));
        // Encryption is bound to the public ID, so the package can't be reused under a different
        // request.
        var package = RequestPackage.Encrypt(packageKey, publicId, content, null);
        var email = oldPracticeEmail.Trim();
        var (deliveries, requestSig, sigTs, deliveredTo, note, logSeq, logHash) =
            await DeliveriesForAsync(email, publicId, package, Base64Url.DecodeFromChars(hash), packageKey, keyId, confirmPracticeCode, ct);
        var (_, json) = await StaffAuthorized(http => http.PostAsJsonAsync("v1/requests",
            new CreateDocumentRequest("medical_records", publicId, hash, false, null, false, null, "signin", email, "records_request", Base64Url.EncodeToString(package), null, false, local.Urgent,
                                      null, null, null, deliveries, requestSig, sigTs, logSeq, logHash, null), JsonOptions, ct), ct);
        var created = JsonSerializer.Deserialize<CreateDocumentResponse>(json, JsonOptions)!;
        // The records request is linked to the transfer on the server before the local copy is
        // updated, so a failure here leaves the local record unchanged.
        await StaffAuthorized(http => http.PostAsJsonAsync($"v1/records-transfers/{local.TransferId}/records-request", new LinkRecordsRequest(created.RequestId), JsonOptions, ct), ct);
        var link = $"{GetUrl()}/u/{publicId}#{hash}.{Base64Url.EncodeToString(packageKey)}";
        var updated = local with { OldPracticeName = oldPracticeName.Trim(), OldPracticeEmail = email, RecordsRequestId = created.RequestId, RecordsLink = link, RecordsExpiresAt = created.ExpiresAt };
        store.Save(updated);
        Keep(ReceivedRecord.Request(created.RequestId, Clock().UtcDateTime, "medical_records", email, StaffKeys.DisplayName()));
        // The identity check falls back to "signin" when the server gives none. Only when the
        // server reports a delivery is deliveredTo returned; otherwise the note explains why.
        return new RecordsRequestMade(link, created.ExpiresAt, created.IdentityCheck ?? "signin", updated, created.Delivered > 0 ? deliveredTo : null, created.Delivered > 0 ? null : note);
    }

    async Task<RecordsPackageData> PackageDataAsync(RecordsTransferLocal local, string practiceName, string practicePhone, CancellationToken ct)
    {
        JsonElement? consent = null;
        ConsentReceiving? receiving = null;
        var path = local.ConsentJsonPath;
        // A missing or absent consent file leaves both the consent and the receiving answers
        // empty, and the package is built without them.
        if (path is not null && File.Exists(path))
        {
            var bytes = File.ReadAllBytes(path);
            receiving = RecordsConsentAnswers.Parse(bytes).Item1?.Receiving;
            // The element is cloned so it stays usable apart from its JsonDocument. Unparseable
            // JSON drops the raw consent and leaves the parsed answers as they are.
            try { consent = JsonDocument.Parse(bytes).RootElement.Clone(); }
            catch (JsonException) { consent = null; }
        }
        string? receipt = null;
        // A receipt is fetched only for an online consent whose JSON was read. If that fails, the
        // request is still built, just without the receipt.
        if (local.ConsentRequestId is Guid consentRequestId && consent is not null)
        {
            try { receipt = (await RequestReceiptAsync(consentRequestId, ct)).Jws; }
            catch (Exception e) when (e is CloudException or HttpRequestException) { Diag.Warn("Couldn't add the consent's receipt to the records request", e); }
        }
        // The patient's consent answers come before local values. For example, a blank consent
        // practice name falls back to practiceName, and to "" if that is blank too.
        var request = new RecordsPackageRequest(
            Blank(receiving?.Practice) ?? Blank(practiceName) ?? "",
            Blank(receiving?.Doctor) ?? Blank(local.DoctorName),
            Blank(receiving?.ProviderNumber) ?? Blank(local.ProviderNumber),
            Blank(receiving?.Phone) ?? Blank(practicePhone),
            local.IdCheck,
            local.ReviewedBy ?? StaffWho(),
            local.ReviewedAt ?? Clock().UtcDateTime,
            local.Summary ? "summary" : "all",
            local.Urgent,
            local.PaperConsent,
            Blank(settings.ClinicalSoftware),
            new RecordsPackagePatient(local.PatientFirstName.Trim(), local.PatientSurname.Trim(), local.DateOfBirth));
        return new RecordsPackageData(consent, receipt, request);
    }

    public async Task RemindRecordsAsync(Guid transferId, CancellationToken ct)
    {
        // The empty object gives a valid JSON body. A failed reminder is only logged and never
        // thrown.
        try { await Authorized(http => http.PostAsJsonAsync($"v1/records-transfers/{transferId}/remind", new { }, JsonOptions, ct), ct); }
        catch (CloudException e) { Diag.Warn("Couldn't record the reminder", e); }
    }

    public async Task<IReadOnlyList<RecordsTransferSummary>> RecordsTransferListAsync(CancellationToken ct)
    {
        string json;
        // Staff authorisation is used once this PC has a registered staff key; until then the
        // practice-level login is used.
        if (StaffKeys?.Registration is null) (_, json) = await Authorized(http => http.GetAsync("v1/records-transfers", ct), ct);
        else (_, json) = await StaffAuthorized(http => http.GetAsync("v1/records-transfers", ct), ct);
        return JsonSerializer.Deserialize<List<RecordsTransferSummary>>(json, JsonOptions) ?? [];
    }

    /// <summary>
    /// Unlike RemindRecordsAsync, failures here reach the caller.
    /// </summary>
    public Task SetRecordsTransferStatusAsync(Guid transferId, string status, CancellationToken ct) =>
        Authorized(http => http.PostAsJsonAsync($"v1/records-transfers/{transferId}/status", new RecordsTransferStatusChange(status), JsonOptions, ct), ct);

    public async Task<RequestPhoneCodeResponse> RecordsPhoneCodeAsync(Guid recordsRequestId, string staffName, CancellationToken ct)
    {
        // The true flag and the staff member's name go to the server with the phone-code request
        // for this records request.
        var (_, json) = await Authorized(http => http.PostAsJsonAsync($"v1/requests/{recordsRequestId}/phone-code", new RequestPhoneCodeBody(true, staffName), JsonOptions, ct), ct);
        return JsonSerializer.Deserialize<RequestPhoneCodeResponse>(json, JsonOptions)!;
    }
}
