/*
 * Drives the practice key through its whole life against the server, and uses that key to send
 * records to other practices and to open records sent here. KeyStateAsync compares the server's
 * current practice key with this machine's saved own pin and settles on Create, Enter, Ready or
 * Unavailable. Creating, entering and changing the passphrase all end in VouchAsync, which signs
 * this staff key under the practice key, posts that vouch and saves the own pin. Sending
 * (DeliveriesForAsync) and opening (OpenDeliveredAsync) both run the other practice through Trust,
 * then ConfirmPracticeCode when asked, then Vouched, before sealing or opening keys. PracticePins
 * is the state they all share: when it is null, setup reads as Unavailable and sending returns no
 * deliveries.
 */
using System.Buffers.Text;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using ZensaVik.Contracts;
using ZensaVik.Crypto;

namespace ZensaVik.Core;

/// <summary>
/// The practice key ceremony and delivery routing: creates the practice's key,
/// sets up the people in it to send to each other, and seals a record sent to a
/// practice for each of its people to open with their own key.
/// </summary>
public sealed partial class CloudClient
{
    /// <summary>A staff member's decision on a photo's identity check.</summary>
    public async Task<string> DecidePhotoIdAsync(Guid checkId, PhotoIdDecision decision, CancellationToken ct)
    {
        // StaffAuthorized makes the call as this staff member; only the response body, which is
        // JSON, is used here.
        string body = (await StaffAuthorized(http =>
            http.PostAsJsonAsync($"v1/photo-id-checks/{checkId}/decision", decision, JsonOptions, ct), ct)).Body;
        // The ! assumes the server always sends an object; a JSON null body would throw at
        // result.Status below.
        var result = JsonSerializer.Deserialize<PhotoIdDecided>(body, JsonOptions)!;
        // A null Matched is logged as "not compared", and the reason is added only when one was
        // given.
        Diag.Info($"Photo ID check {checkId}: {result.Status} by staff (matched: {decision.Matched ?? "not compared"}" +
                  $"{(decision.Reason != null ? ", " + decision.Reason : "")}).");
        return result.Status;
    }

    /// <summary>What this machine knows about its practice's practice passphrase.</summary>
    public PracticePinStore? PracticePins { get; init; }

    private async Task<KeyState> KeyStateAsync(CancellationToken ct)
    {
        // If any of these is missing, the result is Unavailable with version 1 and the server is
        // never asked.
        if (PracticePins is null || settings.PracticeType != PracticeType.Health || Licence is null)
            return new KeyState(PracticeKeySetup.Unavailable, null, 1);

        // The server says where the practice's keys stand. 200 with no key means
        // nothing has been set up; a server that refuses means it isn't available.
        Guid me = await EnsureStaffKeyAsync(ct);
        PracticeKeyStatus status;
        // Only a CloudException from this GET becomes Unavailable; anything thrown by
        // EnsureStaffKeyAsync above propagates.
        try
        {
            string body = (await StaffAuthorized(http =>
                http.GetAsync("v1/practice-key", ct), ct)).Body;
            status = JsonSerializer.Deserialize<PracticeKeyStatus>(body, JsonOptions)!;
        }
        catch (CloudException)
        {
            return new KeyState(PracticeKeySetup.Unavailable, null, 1);
        }
        PracticeKeyDto? key = status.Current;
        // A 200 with no current key means Create, at the version the server says comes next.
        if (key is null) return new KeyState(PracticeKeySetup.Create, null, status.NextVersion);

        PracticePin? mine = PracticePins.Own();
        // Ready needs all five checks to pass: an own pin, the same version, a vouch by this staff
        // key, a fingerprint matching the server's key, and a vouch that is still current. For
        // example, if another seat rotates to version 3 while this pin is at 2, the result is
        // Enter.
        bool set = mine is not null && mine.Version == key.Version && mine.VouchedStaffKeyId == me
            && mine.Fingerprint == PracticeKeys.Fingerprint(Base64Url.DecodeFromChars(key.PublicKey))
            && mine.VouchTs is { } ts && PracticeKeys.VouchCurrent(ts, Clock());
        return new KeyState(set ? PracticeKeySetup.Ready : PracticeKeySetup.Enter, key, status.NextVersion);
    }

    /// <summary>Where the practice's setup stands, for the settings page. Nothing is created by asking.</summary>
    public async Task<PracticeKeySetup> PracticeKeySetupAsync(CancellationToken ct) =>
        (await KeyStateAsync(ct)).Setup;

    // The seat's own practice code, for the settings page to show for the practice's
    // people to read out to other practices. Null until the seat has created or
    // entered the practice passphrase.
    public string? OwnPracticeCode
    {
        get
        {
            PracticePin? pin = PracticePins?.Own();
            // A null or empty saved public key gives null, so no code is shown.
            return pin?.PublicKey is { Length: > 0 } k ? PracticeKeys.PracticeCode(Base64Url.DecodeFromChars(k)) : null;
        }
    }

    /// <summary>Creates the practice's practice passphrase and sets this machine up under it; returns the passphrase to show, once.</summary>
    public async Task<string> CreatePracticeKeyAsync(CancellationToken ct)
    {
        KeyState state = await KeyStateAsync(ct);
        // Every state other than Create throws, including Unavailable, so creation never starts
        // from any other state.
        if (state.Setup != PracticeKeySetup.Create)
            throw new CloudException("Your practice already has a practice passphrase. Enter it to carry on.", 0);

        // Licence is non-null here because KeyStateAsync returns Create only after its Licence
        // check has passed.
        Guid orgId = Licence!.OrganisationId;
        string passphrase = PracticeKeys.NewPassphrase();
        (ECDsa key, LockedPracticeKey locked) = PracticeKeys.Create(passphrase, orgId, state.NextVersion);
        // The locked key is posted before the vouch, so if the post fails, no vouch is sent and no
        // pin is saved.
        using (key)
        {
            // Set up for this seat's people, vouching our own key under it.
            await StaffAuthorized(http =>
                http.PostAsJsonAsync("v1/practice-key", Dto(locked, state.NextVersion), JsonOptions, ct), ct);
            await VouchAsync(key, orgId, state.NextVersion, locked.PublicKey, ct);
        }
        // The caller must show this now, because nothing here keeps it.
        return passphrase;
    }

    /// <summary>Sets this machine up under the practice passphrase typed in; throws if it is wrong.</summary>
    public async Task EnterPassphraseAsync(string passphrase, CancellationToken ct)
    {
        // A non-null Current means KeyStateAsync got past its guard, so Licence is set.
        PracticeKeyDto? key = (await KeyStateAsync(ct)).Current;
        if (key is null) throw new CloudException("Your practice hasn't made its practice passphrase yet.", 0);

        Guid orgId = Licence!.OrganisationId;
        using ECDsa practiceKey = PracticeKeys.Unlock(Locked(key), passphrase, orgId, key.Version);
        await VouchAsync(practiceKey, orgId, key.Version, Base64Url.DecodeFromChars(key.PublicKey), ct);
    }

    /// <summary>Changes the practice passphrase: a new one, the old key endorsing it.</summary>
    public async Task<string> ChangePassphraseAsync(string currentPassphrase, CancellationToken ct)
    {
        // The old key is unlocked with the current passphrase first, so a wrong passphrase throws
        // before any new key exists.
        PracticeKeyDto? old = (await KeyStateAsync(ct)).Current;
        if (old is null) throw new CloudException("Your practice hasn't made its practice passphrase yet.", 0);

        Guid orgId = Licence!.OrganisationId;
        using ECDsa oldKey = PracticeKeys.Unlock(Locked(old), currentPassphrase, orgId, old.Version);
        string passphrase = PracticeKeys.NewPassphrase();
        // The new version is always the current one plus one (for example 4 to 5), not the
        // server's NextVersion.
        int version = old.Version + 1;
        (ECDsa newKey, LockedPracticeKey locked) = PracticeKeys.Create(passphrase, orgId, version);
        using (newKey)
        {
            // The old key signs the old version, the new version and the new public key. Trust
            // hands this kind of endorsement to pins.Check, where a practice pinned at the old key
            // can come back Rotated.
            byte[] endorsement = PracticeKeys.Endorse(oldKey, orgId, old.Version, version, locked.PublicKey);
            await StaffAuthorized(http => http.PostAsJsonAsync("v1/practice-key/rotate",
                new RotatePracticeKey(Dto(locked, version), Base64Url.EncodeToString(endorsement)), JsonOptions, ct), ct);
            // This staff member is vouched again under the new key; other staff keep their
            // old-version vouches, which Vouched drops.
            await VouchAsync(newKey, orgId, version, locked.PublicKey, ct);
        }
        return passphrase;
    }

    /// <summary>
    /// Dto and Locked convert between the same fields in opposite directions, using base64url for
    /// every byte field.
    /// </summary>
    private static PracticeKeyDto Dto(LockedPracticeKey k, int version) => new(version,
        Base64Url.EncodeToString(k.PublicKey), Base64Url.EncodeToString(k.Salt), k.Iterations,
        Base64Url.EncodeToString(k.Nonce), Base64Url.EncodeToString(k.Locked));

    private static LockedPracticeKey Locked(PracticeKeyDto d) => new(Base64Url.DecodeFromChars(d.PublicKey),
        Base64Url.DecodeFromChars(d.Salt), d.Iterations, Base64Url.DecodeFromChars(d.Nonce), Base64Url.DecodeFromChars(d.Locked));

    private async Task VouchAsync(ECDsa practiceKey, Guid orgId, int version, byte[] publicKey, CancellationToken ct)
    {
        // Makes sure this machine has a staff key and gets its id. That id is what the pin records
        // and what KeyStateAsync later compares with.
        Guid me = await EnsureStaffKeyAsync(ct);
        StaffKeyInfo mine = StaffKeys!.Current();
        long ts = Clock().ToUnixTimeSeconds();
        // The vouch binds the practice key to the organisation, version, staff id, both staff
        // public keys and the timestamp.
        byte[] vouch = PracticeKeys.Vouch(practiceKey, orgId, version, me, mine.EncPublicKey, mine.SigPublicKey, ts);
        await StaffAuthorized(http => http.PostAsJsonAsync($"v1/staff-keys/{me}/vouch",
            new VouchBody(version, ts, Base64Url.EncodeToString(vouch)), JsonOptions, ct), ct);
        // The same ts is posted and pinned, so KeyStateAsync's VouchCurrent check ages from the
        // moment of the vouch. The pin is saved only after the post has succeeded.
        PracticePins!.Save(new PracticePin(orgId, settings.PracticeName, PracticeKeys.Fingerprint(publicKey), version,
            Clock().UtcDateTime, true, true, me, Base64Url.EncodeToString(publicKey), ts));
    }

    /// <summary>
    /// Trusts a practice that is pinned, or rotated from its pin with an endorsement,
    /// or whose exact key the key log vouches, so nobody is asked to check a code;
    /// null when trusted, else the answer to confirm.
    /// </summary>
    private PracticeCodeCheck? Trust(Guid orgId, string name, byte[] publicKey, int version,
        byte[]? previousKey, int? previousVersion, byte[]? endorsement, bool listed = false)
    {
        PracticePinStore pins = PracticePins!;
        // pins.Check compares the offered key, and any previous key and endorsement, against the
        // pin for this organisation.
        switch (pins.Check(orgId, publicKey, version, previousKey, previousVersion, endorsement))
        {
            case PinCheck.Same:
                return null;
            // The existing pin keeps its other fields; only the key, version, fingerprint and name
            // move to the rotated key.
            case PinCheck.Rotated:
                PracticePin pin = pins.Find(orgId)!;
                pins.Save(pin with { Fingerprint = PracticeKeys.Fingerprint(publicKey), Version = version,
                    PublicKey = Base64Url.EncodeToString(publicKey), Name = name });
                return null;
            // The pin exists but the key differs without a valid rotation, so the caller must ask
            // for the code; the third argument marks this case.
            case PinCheck.Changed:
                return new PracticeCodeCheck(orgId, name, true, false);
            default:
                // Not pinned. When the key log vouches the exact key itself, we carry
                // on without a code; otherwise the answer says whether the log had a
                // problem.
                if (listed && RegistryTrusts(orgId, version, publicKey))
                {
                    // A key trusted through the registry is pinned with FromRegistry set, no vouch, and
                    // both flags false.
                    pins.Save(new PracticePin(orgId, name, PracticeKeys.Fingerprint(publicKey),
                        version, Clock().UtcDateTime, false, false, null,
                        Base64Url.EncodeToString(publicKey), null, FromRegistry: true));
                    return null;
                }
                // The last flag is true only when the practice was listed and the key log reports
                // a problem.
                return new PracticeCodeCheck(orgId, name, false, listed && RegistryLog?.Load().Problem != null);
        }
    }

    /// <summary>
    /// What the practice's people say without the meaningless symbols: capitals, no
    /// hyphen, the letters ambiguous in handwriting read as digits. Case, hyphens
    /// and those substitutions are formatting, not meaning.
    /// </summary>
    private static bool CodeMatches(byte[] publicKey, string typed)
    {
        // The expected code has its hyphens stripped so it can be compared with the typed code
        // after normalising.
        string expected = PracticeKeys.PracticeCode(publicKey).Replace("-", "");
        // A null entry is treated as empty and fails the length check. For example, "ab-cd ef gh
        // io" becomes "ABCDEFGH10".
        string said = new string((typed ?? "").ToUpperInvariant()
            .Where(c => !char.IsWhiteSpace(c) && c != '-')
            .Select(c => c == 'O' ? '0' : c is 'I' or 'L' ? '1' : c).ToArray());
        // Exactly ten characters must remain; the fixed-time comparison runs on their ASCII bytes.
        return said.Length == 10
            && CryptographicOperations.FixedTimeEquals(
                System.Text.Encoding.ASCII.GetBytes(said), System.Text.Encoding.ASCII.GetBytes(expected));
    }

    /// <summary>
    /// The practice's people have said its practice code over: when it matches, the
    /// practice is pinned and checked on its own from here; otherwise this throws.
    /// </summary>
    private void ConfirmPracticeCode(Guid orgId, string name, byte[] publicKey, int version, string typed)
    {
        if (!CodeMatches(publicKey, typed))
            throw new CloudException("That isn't " + name + "'s practice code. Check it with them again.", 0);
        // The pin marks the key as confirmed by code (third flag true) with no vouch, so Trust
        // returns Same for this key from now on.
        PracticePins!.Save(new PracticePin(orgId, name, PracticeKeys.Fingerprint(publicKey), version,
            Clock().UtcDateTime, true, false, null, Base64Url.EncodeToString(publicKey), null));
    }

    /// <summary>
    /// Keeps only keys at this version, with a vouch that is still current, whose vouch signature
    /// verifies under the practice key. A staff key vouched at version 2 drops out once the
    /// practice is at 3, until it is vouched again.
    /// </summary>
    private static IEnumerable<VouchedStaffKey> Vouched(IEnumerable<VouchedStaffKey> keys,
        Guid orgId, byte[] practiceKey, int version, DateTimeOffset now) =>
        keys.Where(k => k.Version == version && PracticeKeys.VouchCurrent(k.Ts, now)
            && PracticeKeys.VerifyVouch(practiceKey, orgId, version, k.StaffKeyId,
                Base64Url.DecodeFromChars(k.EncPublicKey), Base64Url.DecodeFromChars(k.SigPublicKey), k.Ts,
                Base64Url.DecodeFromChars(k.Vouch)));

    /// <summary>
    /// Seals the package's keys to each vouched staff member at the practice found
    /// for an email address, and signs the request in the sender's own name. The
    /// practice's key is confirmed, and pinned for next time, the way any other
    /// practice's is.
    /// </summary>
    internal async Task<(IReadOnlyList<DeliveryDto>? Deliveries, string? RequestSig, long? RequestSigTs,
        string? PracticeName, string? Why, long? KeyLogSeq, string? KeyLogHash)> DeliveriesForAsync(
        string email, string publicId, byte[] encPackage, byte[] keyHash, byte[] packageKey,
        Guid me, Func<PracticeCodeCheck, string?>? confirm, CancellationToken ct)
    {
        // With no pin store, the send falls back with every field null, including Why.
        if (PracticePins is null) return (null, null, null, null, null, null, null);
        PracticeKeysResponse to;
        try
        {
            string practicesBody = (await StaffAuthorized(http =>
                http.PostAsJsonAsync("v1/practices/lookup", new PracticeLookup(email), JsonOptions, ct), ct)).Body;
            // Any CloudException from the lookup, such as an address that isn't found, also gives
            // all nulls.
            to = JsonSerializer.Deserialize<PracticeKeysResponse>(practicesBody, JsonOptions)!;
        }
        catch (CloudException) { return (null, null, null, null, null, null, null); }
        // The sender's own practice must be Ready, since the request is signed by a vouched staff
        // key.
        if ((await KeyStateAsync(ct)).Setup != PracticeKeySetup.Ready)
            return (null, null, null, null, to.Name + " uses ZensaVik. Set up your practice passphrase to send straight to them next time.", null, null);

        byte[] pub = Base64Url.DecodeFromChars(to.PublicKey);
        // The key log is synced before Trust, and its state later provides the anchor signed into
        // the request.
        KeyLogState log = await SyncKeyLogAsync(ct);
        PracticeCodeCheck? asked = Trust(to.OrganisationId, to.Name, pub, to.Version,
            Dec(to.PreviousPublicKey), to.PreviousVersion, Dec(to.Endorsement), to.Listed);
        if (asked is not null)
        {
            // A missing confirm callback, or one that returns null, turns this into an email-only
            // send with a reason.
            string? typed = confirm?.Invoke(asked);
            if (typed is null) return (null, null, null, null, "It went by email only. Check " + to.Name + "'s practice code by phone to send straight to them.", null, null);
            // A wrong code throws here, which stops the send.
            ConfirmPracticeCode(to.OrganisationId, to.Name, pub, to.Version, typed);
        }

        DateTimeOffset now = Clock();
        var deliveries = Vouched(to.StaffKeys, to.OrganisationId, pub, to.Version, now)
            .Select(k =>
            {
                // Each colleague gets keyHash and packageKey sealed to their encryption key, bound
                // to the public id, their staff id and the sender's id. OpenDeliveredAsync passes
                // these back in the same roles.
                Delivery d = DeliveryKeys.Seal(keyHash, packageKey, publicId, "" + k.StaffKeyId,
                    Base64Url.DecodeFromChars(k.EncPublicKey), "" + me, null, null);
                return new DeliveryDto(k.StaffKeyId, Base64Url.EncodeToString(d.EphemeralPublicKey),
                    Base64Url.EncodeToString(d.Nonce), Base64Url.EncodeToString(d.Sealed));
            }).ToList();
        // When no staff key passes Vouched, nothing is sealed and the reason says so.
        if (deliveries.Count == 0)
            return (null, null, null, null, "Nobody at " + to.Name + " has set up ZensaVik for records yet, so it went by email only.", null, null);

        long ts = now.ToUnixTimeSeconds();
        // A log with a problem, or with nothing in it yet, signs no anchor.
        long? seq = log is { Problem: null, LastSeq: > 0 } ? log.LastSeq : null;
        byte[]? last = seq is null ? null : log!.LastHash;
        // The signature covers the public id, the encrypted package, keyHash, the timestamp and
        // the anchor. The receiver checks the same fields with VerifyRequest.
        byte[] sig = StaffKeys!.Sign(System.Text.Encoding.UTF8.GetBytes(
            PracticeKeys.RequestMessage(publicId, encPackage, keyHash, ts, seq, last)));
        return (deliveries, Base64Url.EncodeToString(sig), ts, to.Name, null, seq,
            last is null ? null : Base64Url.EncodeToString(last));
    }

    private static byte[]? Dec(string? s) => s is null ? null : Base64Url.DecodeFromChars(s);

    /// <summary>
    /// Opens a records request delivered to this staff member: the sharing key
    /// unwraps from this staff member's own delivery, verified against the
    /// requesting staff member's own signed message. Calls confirm when the
    /// requester's practice code was not already pinned; returning null stops.
    /// </summary>
    public async Task<RecordsOutOpenResult> OpenDeliveredAsync(
        RecordsOutSummary request, string folder, Func<PracticeCodeCheck, string?> confirm, CancellationToken ct)
    {
        // me must equal the recipient id the sender sealed to, or DeliveryKeys.Open cannot match
        // the delivery.
        Guid me = await EnsureStaffKeyAsync(ct);
        string bodyOut = (await StaffAuthorized(http =>
            http.GetAsync($"v1/records-out/{request.RequestId}/delivery", ct), ct)).Body;
        var delivery = JsonSerializer.Deserialize<RecordsOutDelivery>(bodyOut, JsonOptions)!;
        DeliveryDto? mine = delivery.Mine;
        // No delivery was sealed to this staff key.
        if (mine is null)
            throw new CloudException("This request hasn't reached your ZensaVik yet. Open it from the email's link.", 0);
        // All five requester fields are needed to trust and verify the request; any missing one
        // means the email link has to be used instead.
        if (delivery.Requester is not { } requester || delivery.RequesterPracticeKey is null
            || delivery.RequesterPracticeKeyVersion is not { } version || delivery.RequestSignature is null
            || delivery.RequestSignatureTs is not { } sigTs)
            throw new CloudException(request.FromPractice + " hasn't set up its practice passphrase, so open this request from the email's link.", 0);
        byte[] practiceKey = Base64Url.DecodeFromChars(delivery.RequesterPracticeKey);
        // The key log first: compared against the point the request was signed at
        // when it names one, else brought up to date.
        if (delivery.RequestKeyLogSeq is not null) await CompareKeyLogAsync(delivery.RequestKeyLogSeq, delivery.RequestKeyLogHash, ct);
        else await SyncKeyLogAsync(ct);
        // The requester's practice goes through the same trust path a sender applies to its
        // recipient.
        PracticeCodeCheck? asked = Trust(delivery.RequesterOrganisationId, request.FromPractice,
            practiceKey, version, Dec(delivery.RequesterPreviousKey), delivery.RequesterPreviousVersion,
            Dec(delivery.RequesterEndorsement), delivery.RequesterListed);
        if (asked is not null)
        {
            // Returning null from confirm stops here, before any key is unsealed.
            string typed = confirm(asked) ?? throw new CloudException("Check " + request.FromPractice
                + "'s practice code by phone first, or open the request from the email's link.", 0);
            ConfirmPracticeCode(delivery.RequesterOrganisationId, request.FromPractice, practiceKey, version, typed);
        }
        // The requesting staff key itself must be vouched under the same practice key and version.
        if (!Vouched([requester], delivery.RequesterOrganisationId, practiceKey, version, Clock()).Any())
            throw new CloudException("The staff member at " + request.FromPractice
                + " who asked isn't vouched for by their practice. Call them, or open it from the email's link.", 0);

        // Open uses this staff member's own key agreement, with the ids in the roles Seal gave
        // them: recipient me, the public id, then the sender.
        IKeyAgreement agreement = StaffKeys!.KeyAgreement();
        (byte[] keyHash, byte[] packageKey) = DeliveryKeys.Open(agreement, "" + me, request.PublicId, "" + requester.StaffKeyId,
            new Delivery(Base64Url.DecodeFromChars(mine.EphemeralPublicKey),
                Base64Url.DecodeFromChars(mine.Nonce), Base64Url.DecodeFromChars(mine.Sealed)));
        // The unsealed keys make the same link an email would carry.
        var link = new RecordsOutLink(request.PublicId, Base64Url.EncodeToString(keyHash), Base64Url.EncodeToString(packageKey));
        // OpenRecordsOutAsync is handed a check on the encrypted package: the requester's signing
        // key must verify the signature over exactly the fields the sender signed.
        RecordsOutOpenResult opened = await OpenRecordsOutAsync(link, folder, ct, requester.StaffKeyId,
            enc => PracticeKeys.VerifyRequest(Base64Url.DecodeFromChars(requester.SigPublicKey),
                request.PublicId, enc, keyHash, sigTs, Base64Url.DecodeFromChars(delivery.RequestSignature),
                delivery.RequestKeyLogSeq, Dec(delivery.RequestKeyLogHash)));
        // Colleagues the request didn't reach yet are sealed their own delivery once
        // the package is open here.
        await SealForColleaguesAsync(opened.Local, delivery.Undelivered, keyHash, packageKey, requester.StaffKeyId, ct);
        // This returns only after the colleagues the request hadn't reached have been sealed their
        // own deliveries.
        return opened;
    }
}
