/*
 * Registers the staff member's key pair with the cloud service and opens signed records-request
 * links. EnsureStaffKeyAsync returns the stored registration while it matches the licensed
 * organisation. Otherwise it signs a message and posts the public keys. OpenRecordsOutAsync calls it
 * first, then opens the link under staff authorisation. It checks the server's key against the
 * link's hash, optionally checks the requester and the package, and decrypts the package. Finally
 * it caches the upload token and limits, writes the request PDF once, and saves a merged local
 * record.
 */
using System.Buffers.Text;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ZensaVik.Contracts;
using ZensaVik.Crypto;

namespace ZensaVik.Core;

public sealed partial class CloudClient
{
#if false // Kept out of the build: RecordsAutoSendResult in CloudClient.ServiceCalls.cs is the copy built.
    public sealed record RecordsAutoSendResult(Guid RequestId, string FromPractice, string State, string Problem, bool Notify);
#endif

    public async Task<Guid> EnsureStaffKeyAsync(CancellationToken ct)
    {
        var staff = StaffKeys ?? throw new CloudException(RequestsUnavailable(), 0);
        // When Retired, nothing new is registered: an existing registration's KeyId is returned,
        // and having none is an error.
        if (Retired)
        {
            return (staff.Registration ?? throw new CloudException(CollectUnavailable(), 0)).KeyId;
        }

        var licence = Licence ?? throw new CloudException("Activate ZensaVik to request files.", 0);
        var organisationId = licence.OrganisationId;
        // Reuses the current key pair and creates one only when none exists.
        var key = staff.Current() ?? staff.Create();
        var registration = staff.Registration;
        // A registration stored under another organisation id is not reused, so the key is
        // registered again for the current licence.
        if (registration is not null && registration.OrganisationId == organisationId)
        {
            return registration.KeyId;
        }

        var deviceId = settings.DeviceId!.Value;
        var account = Base64Url.EncodeToString(staff.AccountHash());
        // The hash covers the encryption key followed by the signing key, and that order has to
        // match the hash the service computes.
        byte[] publicKeys = [.. key.EncPublicKey, .. key.SigPublicKey];
        var keysHash = Base64Url.EncodeToString(SHA256.HashData(publicKeys));
        var ts = Clock().ToUnixTimeSeconds();
        // Sixteen fresh random bytes are signed together with the timestamp, so each registration
        // message differs even for the same keys.
        var nonce = Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(16));
        var sig = staff.Sign(Encoding.UTF8.GetBytes(StaffKeyMessage.For(deviceId, account, keysHash, ts, nonce)));
        var (_, raw) = await Authorized(
            http => http.PostAsJsonAsync(
                "v1/staff-keys",
                new StaffKeyRegistration(
                    account,
                    staff.DisplayName(),
                    Base64Url.EncodeToString(key.EncPublicKey),
                    Base64Url.EncodeToString(key.SigPublicKey),
                    key.Protection,
                    ts,
                    nonce,
                    Base64Url.EncodeToString(sig)),
                JsonOptions,
                ct),
            ct);
        var staffKeyId = JsonSerializer.Deserialize<StaffKeyResponse>(raw, JsonOptions)!.StaffKeyId;
        staff.Registration = new StaffKeyRegistrationInfo(organisationId, staffKeyId);
        // Clears the cached staff token once a new registration is stored, so a token from before
        // it isn't reused.
        staffToken = null;
        return staffKeyId;
    }

    public async Task<RecordsOutOpenResult> OpenRecordsOutAsync(RecordsOutLink link, string folder, CancellationToken ct, Guid? expectRequester = null, Func<byte[], bool>? checkPackage = null)
    {
        var recordsOut = RecordsOut ?? throw new CloudException("Transfer out isn't available on this PC.", 0);
        // StaffAuthorized runs only after a registration is stored.
        await EnsureStaffKeyAsync(ct);
        (_, var raw) = await StaffAuthorized(
            http => http.PostAsJsonAsync("v1/records-out/open", new OpenRecordsOut(link.PublicId, link.KeyHash), JsonOptions, ct),
            ct);
        var opened = JsonSerializer.Deserialize<RecordsOutOpened>(raw, JsonOptions)!;
        var serverKey = Base64Url.DecodeFromChars(opened.EncPublicKey);
        // The returned key id and encryption key must hash to the KeyHash carried in the link,
        // which ties the opened request to that link.
        if (!KeyHash.Matches(link.KeyHashBytes, link.PublicId, opened.KeyId.ToString("D"), serverKey))
        {
            throw new CloudException("This link doesn't check out: nothing has been sent. Call the practice that asked.", 0);
        }
        // When a requester is expected, the key id returned by the service must equal it.
        if (expectRequester is { } wanted && wanted != opened.KeyId)
        {
            throw new CloudException("This link doesn't check out: nothing has been sent. Call the practice that asked.", 0);
        }
        // checkPackage sees the package bytes before they are decrypted.
        if (checkPackage is not null && !checkPackage(Base64Url.DecodeFromChars(opened.EncPackage)))
        {
            throw new CloudException("This request isn't signed by the staff member who asked, so it wasn't opened. Call the practice that asked.", 0);
        }
        PackageContent package;
        try
        {
            package = RequestPackage.Decrypt(link.PackageKeyBytes, link.PublicId, Base64Url.DecodeFromChars(opened.EncPackage));
        }
        catch (Exception exception) when (exception is Srf1Exception or JsonException or FormatException)
        {
            // Only decryption, JSON and format errors become this message; any other exception
            // propagates unchanged.
            throw new CloudException("The request couldn't be opened: the link may be incomplete. Copy the whole link from the email.", 0);
        }

        lock (recordsOutTokens)
        {
            // The token is treated as expiring five minutes early, so 30 minutes from the server
            // gives now plus 25 minutes.
            recordsOutTokens[opened.RequestId] = (opened.UploadToken, Clock().UtcDateTime.AddMinutes(opened.UploadTokenMinutes - 5));
            lastLimits[opened.RequestId] = opened.Limits;
        }

        var data = RecordsPackage.Data(package);
        var existing = recordsOut.Find(opened.RequestId);
        // A known request keeps its folder. A new one gets a folder named from the local date and
        // the first eight characters of PublicId.
        var exportFolder = existing?.ExportFolder ?? Path.Combine(folder, SafeName.Folder($"{Clock().LocalDateTime:yyyy-MM-dd} {link.PublicId[..8]}"));
        Directory.CreateDirectory(exportFolder);
        var pdf = existing?.RequestPdfPath;
        // The stored PDF is reused only while the file still exists; otherwise it is written again
        // from the package.
        string? pdfPath = pdf is not null && File.Exists(pdf) ? pdf : null;
        if (pdfPath is null)
        {
            // The package's first file is taken as the request document; with no files, pdfPath
            // stays null.
            var requestFile = package.Files.FirstOrDefault();
            if (requestFile is not null)
            {
                pdfPath = SafeName.Unique(exportFolder, SafeName.File(requestFile.Name, RequestFileTypes.Extension(requestFile.Type)));
                File.WriteAllBytes(pdfPath, Base64Url.DecodeFromChars(requestFile.Data));
            }
        }
        // A first open starts the record in state "request" with scope "all".
        var local = existing ?? new RecordsOutLocal(
            opened.RequestId,
            link.PublicId,
            link.App(),
            Clock().UtcDateTime,
            opened.FromPractice,
            opened.FromPhone,
            opened.PractitionerName,
            opened.ProviderNumber,
            opened.Urgent,
            opened.ExpiresAt,
            opened.KeyId,
            opened.EncPublicKey,
            "request",
            null,
            null,
            "all",
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            false,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            false,
            null);
        // These fields are refreshed on every open. DataJson and Scope keep their stored values
        // when the package carries no data.
        local = local with
        {
            Link = link.App(),
            RequestPdfPath = pdfPath,
            ExportFolder = exportFolder,
            ExpiresAt = opened.ExpiresAt,
            KeyId = opened.KeyId,
            EncPublicKey = opened.EncPublicKey,
            DataJson = data is null ? existing?.DataJson : JsonSerializer.Serialize(data, RecordsOutStore.Json),
            Scope = data?.Request.Scope ?? existing?.Scope ?? "all",
        };
        recordsOut.Save(local);
        // The service's ClaimedBy value is returned alongside the saved record.
        return new RecordsOutOpenResult(local, opened.ClaimedBy);
    }
}
