using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using ZensaVik.CloudStub;
using ZensaVik.Contracts;
using ZensaVik.Core;

namespace ZensaVik.Tests.Cloud;

/// <summary>
/// CloudClient, built as the program builds it, against the stand-in cloud server that each test
/// starts on a free loopback port. Every PC begins behind the licence check: the test signs its own
/// licence through Licence.TestKeys and seeds the server's device registry with the device.
/// </summary>
public sealed class CloudStandInTests : IDisposable
{
    private const string Kid = "cloud-test";
    private static readonly ECDsa LicenceKey = ECDsa.Create();
    private readonly CloudServer server = new();
    private readonly string folder = Path.Combine(Path.GetTempPath(), "zv-cloud-" + Guid.NewGuid().ToString("N"));
    private readonly string url;
    private readonly CancellationToken ct = CancellationToken.None;

    public CloudStandInTests()
    {
        url = server.Start(0, folder);
        // Licence.TestKeys, which only a test sets, gets this test's own licence key.
        TestLicences.Trust(Kid, LicenceKey);
        server.SignKeyLogWith(Kid, m => LicenceKey.SignData(m, HashAlgorithmName.SHA256));
    }

    public void Dispose()
    {
        server.Dispose();
        try { Directory.Delete(folder, true); } catch (IOException) { }
    }

    [Fact]
    public async Task Token_and_staff_session_open_for_a_seeded_device_and_a_proof_with_another_key_is_refused()
    {
        var org = Guid.NewGuid();
        var cloud = Pc(org);
        // A device token, a staff key registered, and a challenge signed: a staff session.
        Assert.Empty(await cloud.PhotoIdChecksAsync(ct));
        Assert.Equal(org, cloud.StaffKeys.Registration.OrganisationId);

        using var other = ECDsa.Create();
        var impostor = Pc(org, seedKey: other.ExportSubjectPublicKeyInfo());
        var refused = await Assert.ThrowsAsync<CloudException>(() => impostor.DoctorsAsync(ct));
        Assert.Equal(403, refused.Status);
    }

    [Fact]
    public async Task Contacts_and_doctors_saved_and_listed_and_a_bad_provider_number_refused()
    {
        var cloud = Pc(Guid.NewGuid());
        var contact = await cloud.SaveContactAsync(null, new ContactChange(RecipientKinds.Insurer, "Acme Insurance", "Claims", "claims@acme.example", "02 9999 9999", null, true), ct);
        await cloud.SaveContactAsync(contact.Id, new ContactChange(contact.Type, "Acme Insurance Ltd", contact.Team, contact.Email, contact.Phone, null, true), ct);
        var listed = Assert.Single(await cloud.ContactsAsync(ct));
        Assert.Equal(("Acme Insurance Ltd", "0299999999", "Sam Staff"), (listed.Organisation, listed.Phone, listed.VerifiedBy));

        var doctor = await cloud.SaveDoctorAsync(null, new DoctorChange("GP", "Dr Ann Lee", "421k", "Sydney"), ct);
        Assert.Equal("0000421K", Assert.Single(await cloud.DoctorsAsync(ct)).ProviderNumber);
        await Assert.ThrowsAsync<CloudException>(() => cloud.SaveDoctorAsync(null, new DoctorChange("GP", "Dr Bo", "421X", "Perth"), ct));
        await cloud.RemoveDoctorAsync(doctor.Id, ct);
        Assert.Empty(await cloud.DoctorsAsync(ct));
        Assert.Empty(await Pc(Guid.NewGuid()).ContactsAsync(ct));
    }

    [Fact]
    public async Task Activation_is_refused_with_its_message_and_a_refresh_keeps_the_held_licence()
    {
        var settings = new AppSettings { ServerUrl = url };
        var fresh = new CloudClient(settings, new MemoryDeviceKeys(() => new byte[32]), "1.0.0", "test");
        var refused = await Assert.ThrowsAsync<CloudException>(() => fresh.ActivateAsync("ABCD-EFGH-JKLM", "Front desk", ct));
        Assert.Equal(403, refused.Status);
        Assert.Contains("can't issue licences", "Couldn't activate: " + refused.Message);
        Assert.Null(settings.DeviceId);

        var cloud = Pc(Guid.NewGuid());
        var held = cloud.Licence;
        Assert.Same(held, await cloud.RefreshAsync(ct));
    }

    /// <summary>A PC behind the licence check: a licence this test signed, the device seeded at the server, a staff key store.</summary>
    private CloudClient Pc(Guid org, byte[]? seedKey = null)
    {
        var keys = new MemoryDeviceKeys(() => new byte[32]);
        var device = keys.Ensure();
        var deviceId = Guid.NewGuid();
        var settings = new AppSettings
        {
            ServerUrl = url, DeviceId = deviceId, PracticeType = PracticeType.Health, PracticeName = "Test Practice",
            LicenceJwt = SignLicence(deviceId, org, device.SigPublicKey),
        };
        server.SeedDevice(deviceId, seedKey ?? device.SigPublicKey, org, "Test Practice");
        var staff = Path.Combine(folder, deviceId.ToString("N"));
        var cloud = new CloudClient(settings, keys, "1.0.0", "test")
        {
            StaffKeys = new WrappedStaffKeys(RandomNumberGenerator.GetBytes(32), Path.Combine(staff, "staff.key"), Path.Combine(staff, "staff.json"),
                () => new byte[32], () => "Sam Staff"),
            ReceivedFiles = new ReceivedFolder(Path.Combine(staff, "Received")),
        };
        Assert.NotNull(cloud.LoadSaved());
        return cloud;
    }

    private static string SignLicence(Guid deviceId, Guid org, byte[] devicePublicKey) =>
        TestLicences.Sign(LicenceKey, Kid, deviceId, org, devicePublicKey);

    /// <summary>The received files folder, with no virus scanner or internet mark on this machine.</summary>
    private sealed class ReceivedFolder(string folder) : IReceivedFiles
    {
        public string Folder => folder;
        public string Scan(byte[] content, string name) => null!;
        public string SaveFromInternet(string path, string source) => null!;
    }
}
