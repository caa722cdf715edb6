/*
 * Talks to the licence service on behalf of this PC. ActivateAsync and StartSharedAsync register
 * the device keys and store the first licence through Accept, RefreshAsync replaces that licence,
 * and RemoveAsync ends the activation through Forget. Every later request goes through Authorized.
 * Authorized gets a bearer token from TokenAsync, which signs a timestamped nonce with the device
 * key, and it retries once when the service answers 401. Keep, CollectOnly and Forget move the
 * saved state between three cases: a live seat, a seat freed in the portal that may only collect,
 * and no activation. The contacts, email, caller and provenance calls reuse the same authorised
 * path.
 */
using System.Buffers.Binary;
using System.Buffers.Text;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ZensaVik.Contracts;
using ZensaVik.Crypto;

namespace ZensaVik.Core;

/// <summary>
/// The device side of the licence service: activates this computer, asks for
/// access tokens, refreshes the licence, and removes activation on request.
/// </summary>
public sealed partial class CloudClient(AppSettings settings, IDeviceKeys keys, string appVersion, string osVersion)
{
    /// <summary>
    /// ContactsAsync throws this message in place of the service's own 404 text, still with Status
    /// 404, so callers can tell it apart from other failures.
    /// </summary>
    public const string NotYet = "Contacts aren't available yet. Try again after ZensaVik's next update.";
    private AppSettings settings = settings;
    private IDeviceKeys keys = keys;
    private string appVersion = appVersion;
    private string osVersion = osVersion;
    public const string DefaultUrl = "https://api.securetransfer.example";
    public const string PortalUrl = "https://my.securetransfer.example";
    /// <summary>
    /// Shown as LicenceProblem in three cases: LoadSaved finds the seat freed, CollectOnly runs, or
    /// RefreshAsync hears device_removed.
    /// </summary>
    private const string RetiredProblem = "this PC has been removed from the practice in the ZensaVik portal";

    /// <summary>Test hook: replaces the HTTP transport (tests pass a handler that answers without a network).</summary>
    internal static HttpMessageHandler? TestHandler;

    /// <summary>
    /// The bearer token reused by Authorized until two minutes before tokenExpires. Accept, Forget
    /// and a 401 in Authorized set it back to null so the next call fetches a new one.
    /// </summary>
    private string? token;
    private DateTimeOffset tokenExpires;
    private readonly List<RecordsPrompt> recordsPrompts = new();
    internal static HttpMessageHandler? TestRecordsOutHandler;
    private readonly Dictionary<Guid, (string Token, DateTime ExpiresAt)> recordsOutTokens = new();
    private const int RecordsConfirmDays = 7;
    private readonly Dictionary<Guid, UploadLimits> lastLimits = new();
    private readonly SemaphoreSlim recordsOutGate = new(1, 1);
    private readonly SemaphoreSlim autoSendGate = new(1, 1);
    public const string AlreadySent = "already_sent";
    internal static HttpMessageHandler? TestDownloadHandler;
    private string? staffToken;
    private DateTimeOffset staffTokenExpires;
    private List<DocumentTypeInfo>? documentTypes;
    private const string StorageVersion = "2023-11-03";
    private const int DefaultBlockBytes = 8388608;
    internal static HttpMessageHandler? TestUploadHandler;

    /// <summary>The current licence after <see cref="LoadSaved"/> or a successful refresh; null when none is usable.</summary>
    public Licence? Licence { get; private set; }

    /// <summary>Why the current licence is unusable, when it is; empty otherwise.</summary>
    public string LicenceProblem { get; private set; } = "";

    /// <summary>
    /// The shared contacts list from the last fetch; empty before any. ContactsOn is null until somebody asks,
    /// false when the service has no contacts endpoint, and true once the list has been fetched.
    /// </summary>
    public IReadOnlyList<ContactInfo> Contacts { get; private set; } = Array.Empty<ContactInfo>();

    public bool? ContactsOn { get; private set; }

    /// <summary>Whether this PC is activated but its seat was freed in the portal.</summary>
    public bool Retired => settings.IsActivated && settings.DeviceRetired;

    /// <summary>Until when a freed seat may still collect; null when the service hasn't said.</summary>
    public DateTimeOffset? CollectUntil => settings.DeviceCollectUntil <= 0
        ? null
        : DateTimeOffset.FromUnixTimeSeconds(settings.DeviceCollectUntil);

    /// <summary>
    /// Set only when a licence answer carries it, trimmed; a refresh whose answer omits it keeps
    /// the previous value.
    /// </summary>
    public string? MinAppVersion { get; private set; }

    /// <summary>
    /// Replaced on every successful refresh with whatever CallerChecks.CleanInstruction returns for
    /// the answer's text.
    /// </summary>
    public string? IdentityInstruction { get; private set; }

    /// <summary>
    /// False when the licence answer leaves the switch out, so a service that predates the feature
    /// never offers it.
    /// </summary>
    public bool PhotoIdOffered { get; private set; }

    /// <summary>
    /// Like PhotoIdOffered: false unless a licence answer says true.
    /// </summary>
    public bool RecordsOutOffered { get; private set; }

    /// <summary>
    /// RefreshAsync resets this to None before it calls the service, so a failed refresh leaves
    /// None. ActivateAsync and StartSharedAsync put back their own result afterwards.
    /// </summary>
    public PracticeSync LastPracticeSync { get; private set; } = PracticeSync.None;

    /// <summary>
    /// The shared contacts list, and whether the service has one for this practice at all.
    /// A server that predates the feature answers 404.
    /// </summary>
    /// <exception cref="CloudException">With Status 404 when the server has no contacts endpoint.</exception>
    public async Task<IReadOnlyList<ContactInfo>> ContactsAsync(CancellationToken ct)
    {
        string text;

        try
        {
            // A 404 here is read as the service having no contacts endpoint at all, not as an
            // empty list.
            text = (await Authorized(http => http.GetAsync("v1/contacts", ct), ct)).Body;
        }
        catch (CloudException failed) when (failed.Status == 404)
        {
            // Contacts is left as it was, so ContactsOrLastAsync can still hand back an earlier
            // list.
            ContactsOn = false;

            throw new CloudException(NotYet, 404);
        }

        ContactsOn = true;
        // A JSON null body gives an empty list rather than null, so Contacts is never null.
        Contacts = JsonSerializer.Deserialize<List<ContactInfo>>(text, JsonOptions) ?? [];

        return Contacts;
    }

    /// <summary>
    /// The shared contacts, for a screen that is about to use them: fetches when there is a licence, and falls back
    /// to the last ones fetched when the service can't be reached.
    /// </summary>
    public async Task<IReadOnlyList<ContactInfo>> ContactsOrLastAsync(CancellationToken ct)
    {
        // Without a licence there is nothing to authorise with, so the cached list is returned and
        // the service is never called.
        if (Licence is null)
        {
            return Contacts;
        }

        try
        {
            return await ContactsAsync(ct);
        }
        catch (Exception failed) when (failed is CloudException or HttpRequestException or TaskCanceledException)
        {
            Diag.Warn("Couldn't fetch the shared contacts", failed);

            return Contacts;
        }
    }

    /// <summary>Adds a contact to the shared list, or changes one already there.</summary>
    /// <exception cref="CloudException">The contact isn't an organisation, or the service refused it.</exception>
    public async Task<ContactInfo> SaveContactAsync(Guid? id, ContactChange change, CancellationToken ct)
    {
        // The type must name a known recipient kind that isn't a person; both an unknown type and
        // a person are refused before any network call.
        RecipientKind? kind = RecipientKinds.Find(settings.Words.Key, change.Type);

        if (kind is null || kind.Person)
        {
            throw new CloudException("Only organisations can be shared contacts.", 0);
        }

        await EnsureStaffKeyAsync(ct);

        // An id means the contact is changed with PUT at its own address; no id means a new one is
        // created with POST. The body is the second item of the pair returned by StaffAuthorized.
        string body = (await StaffAuthorized(http => id is { } existing
            ? http.PutAsJsonAsync($"v1/contacts/{existing}", change, JsonOptions, ct)
            : http.PostAsJsonAsync("v1/contacts", change, JsonOptions, ct), ct)).Item2;
        ContactInfo saved = JsonSerializer.Deserialize<ContactInfo>(body, JsonOptions)!;

        // Replaces the entry with the same id and moves it to the end. For example, [A, B] saved
        // with a changed B becomes [A, B'], and a new C gives [A, B, C].
        Contacts = [.. Contacts.Where(c => c.Id != saved.Id), saved];

        return saved;
    }

    /// <summary>Tells the service that a shared contact's mailbox has been confirmed.</summary>
    public async Task ConfirmContactMailboxAsync(Guid id, CancellationToken ct)
    {
        await EnsureStaffKeyAsync(ct);
        await StaffAuthorized(http => http.PostAsync($"v1/contacts/{id}/confirm-mailbox", null, ct), ct);
    }

    /// <summary>A file's provenance, checked by the service.</summary>
    public async Task<ProvenanceCheckResponse> ProvenanceCheckAsync(string path, CancellationToken ct)
    {
        // The multipart content is built inside the lambda, so a retry after a 401 reopens the
        // file and sends it again from the start.
        string text = (await Authorized(async http =>
        {
            using MultipartFormDataContent content = new();
            using StreamContent file = new(File.OpenRead(path));

            file.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            // The form field is named file, and the filename sent is always picture, whatever the
            // path.
            content.Add(file, "file", "picture");

            return await http.PostAsync("v1/check-files/provenance", content, ct);
        }, ct)).Body;

        return JsonSerializer.Deserialize<ProvenanceCheckResponse>(text, JsonOptions)
               ?? throw new CloudException("ZensaVik sent an answer this version can't read.", 0);
    }

    /// <summary>Asks the service to check an email address for a transfer.</summary>
    public async Task<EmailCheckResponse> CheckEmailAsync(Guid transferId, string email, CancellationToken ct)
    {
        // The address is trimmed before it is sent, so stray spaces from a pasted address don't
        // reach the check.
        EmailCheckResponse checked_ = Read<EmailCheckResponse>((await Authorized(http => http.PostAsJsonAsync($"v1/transfers/{transferId}/email-check",
            new EmailCheckRequest(email.Trim()), JsonOptions, ct), ct)).Body);

        Diag.Info($"Give them a code: email check for link {transferId}: {checked_.Result}");

        return checked_;
    }

    /// <summary>Looks a caller's reference up.</summary>
    public async Task<CallerLookup> LookupCallerAsync(string reference, CancellationToken ct)
    {
        CallerLookup found = Read<CallerLookup>((await Authorized(http => http.PostAsJsonAsync("v1/transfers/lookup",
            new CallerLookupRequest(reference), JsonOptions, ct), ct)).Body);

        Diag.Info($"Someone's calling for a code: found link {found.TransferId} ({(found.FromThisPc ? "sent from this PC" : "sent from another PC")})");

        return found;
    }

    /// <summary>Reads the licence saved on this PC; null, with a reason in LicenceProblem, when none is usable.</summary>
    public Licence? LoadSaved()
    {
        // Cleared first, so every early return below leaves Licence null and gives only the reason
        // set on its own branch.
        Licence = null;
        LicenceProblem = "";

        if (!settings.IsActivated)
        {
            // Not activated is no problem on its own; a reason is given only when the saved
            // activation couldn't be read.
            if (settings.LicenceUnreadable)
            {
                LicenceProblem = "Windows couldn't open this PC's saved activation for you";
            }

            return null;
        }

        // Without the device keys there is no public key to check the licence's signature with, so
        // the saved licence can't be used.
        DeviceKeyInfo? mine = keys.Current();

        if (mine is null)
        {
            LicenceProblem = "this computer's ZensaVik keys are missing; activate it again";
            Diag.Warn($"Activated, but this PC's device keys are missing (device {settings.DeviceId})");

            return null;
        }

        if (settings.DeviceRetired)
        {
            LicenceProblem = RetiredProblem;

            return null;
        }

        // The newest issue time seen so far and the current clock are passed to Licence.Read, and
        // any reason it gives becomes LicenceProblem.
        Licence = Licence.Read(settings.LicenceJwt, mine.SigPublicKey, Newest, Clock.Invoke(), out string problem);
        LicenceProblem = problem;

        if (Licence is null)
        {
            Diag.Warn($"The saved licence can't be used: {problem}");
        }

        return Licence;
    }

    /// <summary>
    /// Seconds since the epoch, raised by Keep and never lowered. When nothing has been saved yet
    /// it is zero, which gives the epoch itself.
    /// </summary>
    private DateTimeOffset Newest => DateTimeOffset.FromUnixTimeSeconds(settings.LicenceNewestIat);

    public async Task<Licence?> RefreshAsync(CancellationToken ct)
    {
        if (!settings.IsActivated)
        {
            return null;
        }

        LastPracticeSync = PracticeSync.None;

        try
        {
            string body = (await Authorized(http =>
            {
                // Safe to add on each call, because Authorized makes a new HttpClient for every
                // attempt, so the headers are never doubled on a retry.
                http.DefaultRequestHeaders.Add(AppHeaders.AppVersion, appVersion);
                http.DefaultRequestHeaders.Add(AppHeaders.OsVersion, osVersion);

                return http.GetAsync("v1/licence", ct);
            }, ct)).Body;
            // The response is checked against the key held now. A refreshed licence that fails
            // Licence.Read throws, and the catch for CloudException below can then keep the old
            // one.
            DeviceKeyInfo mine = keys.Current()!;
            LicenceResponse answer = JsonSerializer.Deserialize<LicenceResponse>(body, JsonOptions)!;
            Licence fresh = Licence.Read(answer.Licence, mine.SigPublicKey, Newest, Clock.Invoke(), out string problem)
                            ?? throw new CloudException($"The licence from ZensaVik couldn't be checked: {problem}.", 0);
            Keep(fresh);

            if (answer.RecipientSignIn is { } providers)
            {
                // Lower-cased, de-duplicated and sorted. For example, Google, google and Apple
                // become apple and google.
                settings.SignInProviders = providers.Select(p => p.ToLowerInvariant()).Distinct().Order().ToList();
            }

            if (answer.ServerEmail is { } mail)
            {
                // The answer says whether server email is on, and settings keep the opposite,
                // ServerEmailOff.
                settings.ServerEmailOff = !mail;
            }

            if (answer.MinAppVersion is not null)
            {
                MinAppVersion = answer.MinAppVersion.Trim();
            }

            IdentityInstruction = CallerChecks.CleanInstruction(answer.IdentityInstruction);
            PhotoIdOffered = answer.PhotoId ?? false;
            RecordsOutOffered = answer.RecordsOut ?? false;

            // Saved before the practice details are merged; those details are saved separately,
            // and only if something changed.
            settings.Save();
            Diag.Info($"Licence refreshed: {Describe(fresh)}");

            LastPracticeSync = answer.Organisation is { } org ? KeepPracticeDetails(org, "licence check") : PracticeSync.None;
        }
        catch (CloudException signOutExpected) when (signOutExpected.Code == "device_retired")
        {
            // The seat was freed in the portal. Keep the keys and activation details.
            Diag.Warn($"Licence refresh: this PC's seat was freed in the portal; it can only collect from now on, until {CollectUntil?.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm'Z'") ?? "the service says otherwise"}");
            // Keeps DeviceId and the keys, unlike Forget, so the PC can still say why it stopped
            // on its next launch.
            CollectOnly();
        }
        catch (CloudException signOutExpected) when (signOutExpected.Code == "device_removed")
        {
            Diag.Warn("Licence refresh: this PC was removed in the portal (device_removed); activation cleared");
            // Forget resets LicenceProblem, so it is set again afterwards to explain the removal.
            Forget();
            LicenceProblem = RetiredProblem;
        }
        catch (CloudException cachedWins) when (Licence is not null || Retired)
        {
            // When there's no network or the service is unavailable, keep the one we already hold.
            Diag.Warn("Licence refresh failed; keeping the saved licence", cachedWins);
        }
        catch (Exception failed)
        {
            Diag.Warn("Licence refresh failed", failed);

            throw;
        }

        // Raised after every branch that doesn't throw, including the ones that retire the seat or
        // forget it.
        Changed?.Invoke();

        return Licence;
    }

    public event Action? Changed;
    public ISharedHostSignIn? SharedHost { get; set; }

    /// <summary>Called with this person's data key when an activation answer carries one; the bytes are wiped after the call.</summary>
    public Action<byte[], OrganisationInfo>? UserKeyArrived { get; set; }

    /// <summary>Exchanges an activation key for this PC's licence, then checks the licence once more.</summary>
    public async Task<OrganisationInfo> ActivateAsync(string activationKey, string deviceName, CancellationToken ct)
    {
        OrganisationInfo org;

        try
        {
            // Failures are logged and thrown again, except cancellation, which isn't logged as a
            // failure.
            org = await Activate(activationKey, deviceName, ct);
        }
        catch (Exception failed) when (failed is not OperationCanceledException)
        {
            Diag.Warn("Activation failed", failed);
            throw;
        }

        // RefreshAsync resets LastPracticeSync, so the activation's own result is kept here and
        // put back afterwards.
        PracticeSync sync = LastPracticeSync;

        try
        {
            await RefreshAsync(ct);
        }
        catch (Exception failedCheck) when (failedCheck is CloudException or HttpRequestException)
        {
            Diag.Warn("The licence check after activating didn't work", failedCheck);
        }

        LastPracticeSync = sync;

        return org;
    }

    private async Task<OrganisationInfo> Activate(string activationKey, string deviceName, CancellationToken ct)
    {
        // Creates the device keys if there are none yet; their public halves go into the
        // registration.
        DeviceKeyInfo mine = keys.Ensure();

        // A proof is asked for, interactively, only when a shared-host sign-in has been
        // provided.
        SharedHostProof? proof = SharedHost is null ? null : await SharedHost.ProveAsync(interactive: true, ct);
        ActivationRequest request = new(activationKey.Trim(), Registration(deviceName, mine), proof);

        using HttpClient http = Client();
        // Sent without a bearer token, because a device can't get a token until it has a DeviceId.
        HttpResponseMessage resp = await Send(() => http.PostAsJsonAsync("v1/activation", request, JsonOptions, ct));
        string body = await resp.Content.ReadAsStringAsync(ct);

        if (!resp.IsSuccessStatusCode)
        {
            throw Error(resp, body);
        }

        return Accept(body, mine, proof is null ? "Activated" : "Activated on a shared host");
    }

    /// <summary>The wire shape shared by activating with a portal key and starting on a shared host.</summary>
    private DeviceRegistration Registration(string deviceName, DeviceKeyInfo mine)
        => new(deviceName, "windows", osVersion, appVersion,
               Base64Url.EncodeToString(keys.HardwareIdHash()),
               Base64Url.EncodeToString(mine.SigPublicKey),
               mine.EncPublicKey is null ? null : Base64Url.EncodeToString(mine.EncPublicKey),
               mine.Protection);

    /// <summary>
    /// Starts ZensaVik on a shared host as a seat on the practice named in the proof, without an activation key,
    /// then checks the licence once more.
    /// </summary>
    /// <exception cref="CloudException">The service refused the proof or the registration.</exception>
    public async Task<OrganisationInfo> StartSharedAsync(ZensaVik.Contracts.SharedHostProof proof, Guid? organisationId, string deviceName, CancellationToken ct)
    {
        DeviceKeyInfo mine = keys.Ensure();
        SharedActivationRequest request = new(proof, Registration(deviceName, mine), organisationId);

        using HttpClient http = Client();
        HttpResponseMessage resp = await Send(() => http.PostAsJsonAsync("v1/activation/shared", request, JsonOptions, ct));
        string body = await resp.Content.ReadAsStringAsync(ct);

        if (!resp.IsSuccessStatusCode)
        {
            throw Error(resp, body);
        }

        // Accept raises Changed and sets LastPracticeSync before the follow-up check below.
        OrganisationInfo org = Accept(body, mine, "Started on a shared host");

        PracticeSync sync = LastPracticeSync;

        try
        {
            await RefreshAsync(ct);
        }
        catch (Exception failedCheck) when (failedCheck is CloudException or HttpRequestException)
        {
            Diag.Warn("The licence check after starting on a shared host didn't work", failedCheck);
        }

        LastPracticeSync = sync;

        return org;
    }

    /// <summary>Reads an activation or enrolment answer: keeps the device and the licence, forgets nothing else.</summary>
    private OrganisationInfo Accept(string body, DeviceKeyInfo mine, string what)
    {
        ActivationResponse answer = JsonSerializer.Deserialize<ActivationResponse>(body, JsonOptions)
                                    ?? throw new CloudException("The ZensaVik service sent an answer this version can't read. Update ZensaVik.", 0);
        // Checked against the earliest possible time instead of Newest, so the issue time kept
        // from an earlier activation isn't held against the new licence.
        Licence fresh = Licence.Read(answer.Licence, mine.SigPublicKey, DateTimeOffset.MinValue, Clock.Invoke(), out string problem)
                        ?? throw new CloudException($"The licence from ZensaVik couldn't be checked: {problem}.", 0);

        // Absent or empty means no data key came with this answer, and the callback isn't called.
        if (answer.UserKey is { Length: > 0 } wrapped)
        {
            byte[] userKey = Base64Url.DecodeFromChars(wrapped.AsSpan());

            try
            {
                UserKeyArrived?.Invoke(userKey, answer.Organisation);
            }
            finally
            {
                // Wiped even when the callback throws, so a handler that needs the key later must
                // copy it during the call.
                System.Security.Cryptography.CryptographicOperations.ZeroMemory(userKey);
            }
        }

        settings.DeviceId = answer.DeviceId;
        Keep(fresh);
        settings.Save();
        LastPracticeSync = KeepPracticeDetails(answer.Organisation, "activation");
        // Tokens issued to the previous device no longer fit the new DeviceId, so both are
        // dropped.
        token = null;
        staffToken = null;
        Diag.Info($"{what}: device {answer.DeviceId}, organisation {fresh.OrganisationId}, {Describe(fresh)}, keys in {mine.Protection}{(answer.UserKey is null ? "" : ", with this person's data key")}");
        Changed?.Invoke();

        return answer.Organisation;
    }

    /// <summary>Tells the service this PC is leaving, then clears its activation here; true when the service heard.</summary>
    public async Task<bool> RemoveAsync(CancellationToken ct)
    {
        bool notified = false;

        if (settings.IsActivated)
        {
            try
            {
                // Only a CloudException is caught below; any other exception leaves the method
                // before Forget runs.
                await Authorized(http => http.DeleteAsync("v1/devices/self", ct), ct);
                notified = true;
            }
            catch (CloudException gone) when (gone.Code is "device_removed" or "device_retired")
            {
                // Already ended it elsewhere; there's nothing left for the service to release.
                notified = true;
            }
            catch (CloudException failed)
            {
                // No network: activation is still removed here; the seat stays in use until it's freed in the portal.
                Diag.Warn("Remove activation: the service couldn't be told", failed);
            }
        }

        Diag.Info($"Activation removed from this PC (device {settings.DeviceId?.ToString() ?? "none"}{(notified ? ")" : "; seat still in use until freed in the portal)")}");
        Forget();
        Changed?.Invoke();

        return notified;
    }

    /// <summary>The devices the service lists for this account.</summary>
    public async Task<List<DeviceSummary>> DevicesAsync(CancellationToken ct)
    {
        string body = (await Authorized(http => http.GetAsync("v1/devices", ct), ct)).Body;

        return JsonSerializer.Deserialize<List<DeviceSummary>>(body, JsonOptions) ?? [];
    }

    /// <summary>Sends an authorised request, fetching or refreshing a token as needed.</summary>
    private async Task<(HttpResponseMessage Response, string Body)> Authorized(Func<HttpClient, Task<HttpResponseMessage>> call, CancellationToken ct)
    {
        // At most two passes: the first may end in a 401 and a retry, and the second always
        // returns or throws.
        for (int attempt = 0; ; attempt++)
        {
            using HttpClient http = Client();
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", await TokenAsync(ct));

            HttpResponseMessage resp = await Send(() => call(http));
            string body = await resp.Content.ReadAsStringAsync(ct);

            if (resp.IsSuccessStatusCode)
            {
                return (resp, body);
            }

            CloudException failed = Error(resp, body);

            // A refused token earns one retry with a new one.
            if (attempt == 0 && resp.StatusCode == HttpStatusCode.Unauthorized)
            {
                Diag.Info("Access token refused; getting a new one");
                token = null;

                continue;
            }

            throw failed;
        }
    }

    /// <summary>The cached access token, or a new one issued for the device's signed proof of itself.</summary>
    private async Task<string> TokenAsync(CancellationToken ct)
    {
        // A token is reused until two minutes before it expires. For example, with ExpiresIn of
        // 900 seconds it serves for 13 minutes, and the next call then gets a new one.
        if (token is not null && Clock.Invoke() < tokenExpires - TimeSpan.FromMinutes(2))
        {
            return token;
        }

        if (settings.DeviceId is not { } deviceId)
        {
            throw new CloudException("This PC isn't activated.", 0);
        }

        long ts = Clock.Invoke().ToUnixTimeSeconds();
        // The proof signed for the token is made of the device id, the current Unix time and 16
        // fresh random bytes. The signature goes with them as base64url.
        string nonce = Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(16));
        byte[] sig = keys.Sign(Encoding.UTF8.GetBytes(TokenMessage.For(deviceId, ts, nonce)));

        using HttpClient http = Client();
        HttpResponseMessage resp = await Send(() => http.PostAsJsonAsync("v1/token", new TokenRequest(deviceId, ts, nonce, Base64Url.EncodeToString(sig)), JsonOptions, ct));
        string body = await resp.Content.ReadAsStringAsync(ct);

        if (!resp.IsSuccessStatusCode)
        {
            throw Error(resp, body);
        }

        TokenResponse granted = JsonSerializer.Deserialize<TokenResponse>(body, JsonOptions)!;
        token = granted.AccessToken;
        tokenExpires = Clock.Invoke().AddSeconds(granted.ExpiresIn);

        // The token says whether this seat may only collect from now on.
        if (granted.CollectUntil is { } until)
        {
            settings.DeviceCollectUntil = until.ToUnixTimeSeconds();

            if (!settings.DeviceRetired)
            {
                Diag.Warn("This PC's seat was freed in the portal; it can only collect from now on");
                CollectOnly();
            }
        }

        return token;
    }

    private void Keep(Licence licence)
    {
        Licence = licence;
        LicenceProblem = "";
        settings.LicenceJwt = licence.Raw;
        // Math.Max means a licence with an older issue time never lowers the value. For example, a
        // stored 1000 and a new licence at 900 leave it at 1000.
        settings.LicenceNewestIat = Math.Max(settings.LicenceNewestIat, licence.IssuedAt.ToUnixTimeSeconds());

        // A fresh licence means the seat is in use again.
        settings.DeviceRetired = false;
        settings.DeviceCollectUntil = 0;
    }

    /// <summary>The seat has gone: keep the device so it can say as much on the next launch, and collect received files alone until then.</summary>
    private void CollectOnly()
    {
        settings.DeviceRetired = true;
        Licence = null;
        LicenceProblem = RetiredProblem;
        staffToken = null;

        // A failed save is logged rather than thrown, so a refresh that retires the seat still
        // completes.
        try { settings.Save(); } catch (Exception failed) { Diag.Warn("Couldn't save the settings after this PC's seat was freed", failed); }
    }

    /// <summary>Takes the practice details from the account, saving them only when something changed.</summary>
    private PracticeSync KeepPracticeDetails(OrganisationInfo org, string when)
    {
        // Worked out before Apply runs, from the account id held until now; it only affects the
        // warning below.
        bool reparented = settings.PracticeAccountId is { } owned && owned != org.Id;
        PracticeSync merged = PracticeAccount.Apply(settings, org);

        // When nothing changed, nothing is written and nothing is logged.
        if (!merged.Changed)
        {
            return merged;
        }

        if (reparented)
        {
            Diag.Warn($"Practice details: this PC's details were from another ZensaVik account; now from organisation {org.Id} ({when})");
        }

        try
        {
            settings.SavePracticeFromAccount();
        }
        catch (Exception saveFailed) when (saveFailed is IOException or UnauthorizedAccessException)
        {
            Diag.Warn("Couldn't save the practice details from the account", saveFailed);
        }

        // Changed with no fields means the details were only marked as taken from the account.
        Diag.Info(merged.Fields.Count == 0
            ? $"Practice details: marked as from the account ({when}), nothing to change"
            : $"Practice details aligned with the account ({when}): {string.Join(", ", merged.Fields)} {(merged.Replaced ? "replaced what was typed on this PC" : "updated")}");

        return merged;
    }

    private void Forget()
    {
        // Along with the keys, every piece of activation state goes, so LoadSaved will next find
        // the PC not activated.
        settings.DeviceId = null;
        settings.LicenceJwt = "";
        settings.DeviceRetired = false;
        settings.DeviceCollectUntil = 0;
        Licence = null;
        token = null;
        staffToken = null;

        // Each step logs its own failure and carries on, so the remaining steps run even when one
        // fails.
        try { keys.Delete(); } catch (Exception failed) { Diag.Warn("Couldn't delete this PC's device keys", failed); }
        try { settings.Save(); } catch (Exception failed) { Diag.Warn("Couldn't save the settings after clearing the activation", failed); }

        // Leaving the account releases the practice details taken from it.
        if (PracticeAccount.Release(settings))
        {
            try
            {
                settings.SavePracticeFromAccount();
            }
            catch (Exception failed) when (failed is IOException or UnauthorizedAccessException)
            {
                Diag.Warn("Couldn't save the practice details after clearing the activation", failed);
            }
        }
    }

    /// <summary>The licence in one line, for the log.</summary>
    private static string Describe(Licence l) =>
        $"plan {l.Plan}, state {l.State}, edition {l.Edition}, expires {l.Expires.UtcDateTime:yyyy-MM-dd'T'HH:mm}Z, refresh after {l.RefreshAfter.UtcDateTime:yyyy-MM-dd'T'HH:mm}Z" +
        (l.GraceUntil is { } grace ? $", grace until {grace.UtcDateTime:yyyy-MM-dd'T'HH:mm}Z" : "");
}
