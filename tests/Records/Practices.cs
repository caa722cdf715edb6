using System.Buffers.Text;
using System.Net.Http.Json;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using ZensaVik.CloudStub;
using ZensaVik.Core;

namespace ZensaVik.Tests.Records;

/// <summary>
/// Practices on the stand-in cloud server, each PC behind the licence check as the program builds
/// it (every records store set), and the patient's side of a link as the small calls the
/// stand-in's README names in place of the vendor's web pages.
/// </summary>
public sealed class Practices : IDisposable
{
    private const string Kid = "records-test";
    private static readonly ECDsa LicenceKey = ECDsa.Create();
    public readonly CloudServer Server = new();
    public readonly string Folder = Path.Combine(Path.GetTempPath(), "zv-records-" + Guid.NewGuid().ToString("N"));
    public readonly string Url;
    public readonly HttpClient Get;

    public Practices()
    {
        Url = Server.Start(0, Folder);
        Get = new HttpClient { BaseAddress = new Uri(Url + "/") };
        TestLicences.Trust(Kid, LicenceKey);
        Server.SignKeyLogWith(Kid, m => LicenceKey.SignData(m, HashAlgorithmName.SHA256));
    }

    public void Dispose()
    {
        Get.Dispose();
        Server.Dispose();
        try { Directory.Delete(Folder, true); } catch (IOException) { }
    }

    /// <summary>A PC of a health practice, with transfer out on as a licence answer would turn it on.</summary>
    public CloudClient Pc(Guid org, string practice, string email, string staffName = "Sam Staff")
    {
        var keys = new MemoryDeviceKeys(() => new byte[32]);
        var device = keys.Ensure();
        var deviceId = Guid.NewGuid();
        var settings = new AppSettings
        {
            ServerUrl = Url, DeviceId = deviceId, PracticeType = PracticeType.Health, PracticeName = practice,
            PracticeEmail = email, PracticePhone = "02 9555 0100", LicenceJwt = SignLicence(deviceId, org, practice, device.SigPublicKey),
        };
        Server.SeedDevice(deviceId, device.SigPublicKey, org, practice, email, "0295550100");
        var home = Path.Combine(Folder, deviceId.ToString("N"));
        var secrets = new PlainSecrets();
        var cloud = new CloudClient(settings, keys, "1.0.0", "test")
        {
            StaffKeys = new WrappedStaffKeys(RandomNumberGenerator.GetBytes(32), Path.Combine(home, "staff.key"), Path.Combine(home, "staff.json"),
                () => new byte[32], () => staffName),
            ReceivedFiles = new ReceivedFolder(Path.Combine(home, "Received")),
            RecordsTransfers = new RecordsTransferStore(Path.Combine(home, "records-transfers.dat"), secrets),
            RecordsOut = new RecordsOutStore(Path.Combine(home, "records-out.dat"), secrets),
            PracticePins = new PracticePinStore(Path.Combine(home, "practice-pins.dat"), secrets),
            RegistryLog = new KeyLogStore(Path.Combine(home, "key-log.dat"), secrets),
        };
        Assert.NotNull(cloud.LoadSaved());
        typeof(CloudClient).GetProperty(nameof(CloudClient.RecordsOutOffered))!.SetValue(cloud, true);
        return cloud;
    }

    /// <summary>The last message the server sent to this address or number, as its outbox file reads.</summary>
    public string LastMessageTo(string to) =>
        Directory.GetFiles(Server.Outbox).OrderBy(f => f).Select(File.ReadAllText).Last(m => m.Contains("To: " + to + "\n"));

    /// <summary>
    /// The patient opens a request's link: the page sends its key hash, and where the request
    /// checks identity by SMS, again with the code texted to them. Gives the upload token.
    /// </summary>
    public async Task<string> OpenAsPatientAsync(string publicId, string keyHash, string kind = "u", string? mobile = null, object? photoId = null)
    {
        var page = await Get.PostAsJsonAsync($"{kind}/{publicId}", new { keyHash, photoId });
        if (mobile is not null)
        {
            Assert.Equal(403, (int)page.StatusCode);
            var code = Regex.Match(LastMessageTo(mobile), @"code is (\d{6})").Groups[1].Value;
            page = await Get.PostAsJsonAsync($"{kind}/{publicId}", new { keyHash, code });
        }
        var body = await page.Content.ReadFromJsonAsync<JsonElement>();
        Assert.True(page.IsSuccessStatusCode, body.ToString());
        return body.GetProperty("uploadToken").GetString()!;
    }

    /// <summary>The patient's page uploads one file to the request, for the requester's staff key, and submits.</summary>
    public async Task UploadAsPatientAsync(string publicId, string token, CloudClient requester, string path, string type)
    {
        using var patient = ECDsa.Create();
        await RecordsUploader.UploadAsync(Get, publicId, () => token, t => token = t, requester.StaffKeys.Registration.KeyId,
            requester.StaffKeys.Current().EncPublicKey, path, Path.GetFileName(path), type, m => patient.SignData(m, HashAlgorithmName.SHA256), null, CancellationToken.None);
        await RecordsUploader.SubmitAsync(Get, publicId, token, CancellationToken.None);
    }

    /// <summary>A file in the test folder.</summary>
    public string Write(string name, string text)
    {
        Directory.CreateDirectory(Folder);
        var path = Path.Combine(Folder, name);
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>A small PDF, as a scan or a practice's records export would be.</summary>
    public string Pdf(string name, string text) =>
        Write(name, $"%PDF-1.4\n1 0 obj << /Type /Catalog >> endobj\n% {text}\ntrailer << /Root 1 0 R >>\n%%EOF\n");

    private static string SignLicence(Guid deviceId, Guid org, string practice, byte[] devicePublicKey) =>
        TestLicences.Sign(LicenceKey, Kid, deviceId, org, devicePublicKey, practice);

    private sealed class PlainSecrets : ISecretStore
    {
        public string ProtectForUser(string plain) => plain;
        public string UnprotectForUser(string stored) => stored;
    }

    private sealed class ReceivedFolder(string folder) : IReceivedFiles
    {
        public string Folder => folder;
        public string Scan(byte[] content, string name) => null!;
        public string SaveFromInternet(string path, string source) => null!;
    }
}
