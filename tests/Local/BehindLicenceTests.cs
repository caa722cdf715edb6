using System.Buffers.Text;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ZensaVik.CloudStub;
using ZensaVik.Contracts;
using ZensaVik.Core;

namespace ZensaVik.Tests.Local;

/// <summary>
/// The two local jobs that end behind the licence in the program: the setup wizard's test send and Activation's
/// "remove this PC". Each PC starts behind the check with a licence this test signs through Licence.TestKeys, its
/// device seeded at the stand-in cloud, which is started on a free loopback port.
/// </summary>
public sealed class BehindLicenceTests : IDisposable
{
    private const string Kid = "local-test";
    private static readonly ECDsa LicenceKey = ECDsa.Create();
    private readonly CloudServer server = new();
    private readonly string folder = Path.Combine(Path.GetTempPath(), "zv-local-cloud-" + Guid.NewGuid().ToString("N"));
    private readonly string url;

    public BehindLicenceTests()
    {
        url = server.Start(0, folder);
        TestLicences.Trust(Kid, LicenceKey);
    }

    public void Dispose()
    {
        server.Dispose();
        try { Directory.Delete(folder, true); } catch (IOException) { }
    }

    [Fact]
    public async Task Test_send_goes_by_the_practice_server_to_the_person_and_a_missing_email_stops_it()
    {
        var (settings, cloud) = Pc();
        var scratch = Path.Combine(folder, "setup test");
        // As the wizard's Test page calls it with "Let ZensaVik send it" chosen.
        var result = await SetupWizard.SendTestAsync(cloud, settings, "ann@hill.example", "", link =>
            cloud.ServerEmailProblem(request: false) is null ? new ServerMailAccount(cloud, link.TransferId, link.Link, "ZensaVik test") : null,
            (_, _) => throw new InvalidOperationException("the email app isn't the way chosen"), scratch);

        Assert.True(result.Ok, result.Message);
        Assert.Equal($"Test sent to ann@hill.example. Open it and download the test file. The code to type is {result.Link!.PhoneCode}.", result.Message);
        Assert.StartsWith("%PDF", File.ReadAllText(Path.Combine(scratch, "ZensaVik test.pdf")));
        var mail = File.ReadAllText(Assert.Single(Directory.GetFiles(server.Outbox)));
        Assert.Contains("To: ann@hill.example", mail);
        Assert.Contains(result.Link.Link.Split('#')[0], mail);

        var missing = await SetupWizard.SendTestAsync(cloud, settings, "", "", _ => null, (_, _) => Task.FromResult(true), scratch);
        Assert.Equal((false, "Add your email address on the You step first."), (missing.Ok, missing.Message));
    }

    [Fact]
    public async Task Remove_this_PC_frees_its_place_and_forgets_the_activation()
    {
        var (settings, cloud) = Pc();
        Assert.True(await cloud.RemoveAsync(CancellationToken.None));
        Assert.False(settings.IsActivated);
        Assert.Null(cloud.Licence);
    }

    /// <summary>A practice's PC behind the licence check, activated as the program keeps it.</summary>
    private (AppSettings, CloudClient) Pc()
    {
        var keys = new MemoryDeviceKeys(() => new byte[32]);
        var device = keys.Ensure();
        var (deviceId, org) = (Guid.NewGuid(), Guid.NewGuid());
        var settings = new AppSettings
        {
            ServerUrl = url, DeviceId = deviceId, PracticeType = PracticeType.Health, PracticeName = "Hill Street Clinic",
            PracticePhone = "07 5555 1234", PracticeEmail = "office@hill.example", StaffName = "Ann Lee",
            LicenceJwt = SignLicence(deviceId, org, device.SigPublicKey),
        };
        server.SeedDevice(deviceId, device.SigPublicKey, org, "Hill Street Clinic");
        var staff = Path.Combine(folder, deviceId.ToString("N"));
        var cloud = new CloudClient(settings, keys, "1.0.0", "test")
        {
            StaffKeys = new WrappedStaffKeys(RandomNumberGenerator.GetBytes(32), Path.Combine(staff, "staff.key"), Path.Combine(staff, "staff.json"),
                () => new byte[32], () => "Ann Lee"),
        };
        Assert.NotNull(cloud.LoadSaved());
        return (settings, cloud);
    }

    private static string SignLicence(Guid deviceId, Guid org, byte[] devicePublicKey) =>
        TestLicences.Sign(LicenceKey, Kid, deviceId, org, devicePublicKey, "Hill Street Clinic", sms: false);
}
