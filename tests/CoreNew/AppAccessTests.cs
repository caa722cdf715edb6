/*
 * Checks AppAccess.Check against real licences that the test signs and reads through Licence.Read,
 * varying activation, the secureLinks feature, the time and an unreadable-activation message.
 */
using System.Buffers.Text;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using ZensaVik.Core;

namespace ZensaVik.Tests.CoreNew;

public class AppAccessTests
{
    private const string Kid = "corenew-test";

    [Fact]
    public void Only_an_activated_pc_whose_licence_lets_it_send_may_send()
    {
        using var signer = ECDsa.Create();
        using var device = ECDsa.Create();
        TestLicences.Trust(Kid, signer);
        var now = DateTimeOffset.UtcNow;

        // Builds the licence the same way a signed one arrives, 30 days from expiry, and throws
        // with Read's problem text if it is refused, so a broken licence fails the test at once.
        Licence Signed(bool secureLinks)
        {
            string Part(string json) => Base64Url.EncodeToString(Encoding.UTF8.GetBytes(json));
            var head = Part($"{{\"alg\":\"ES256\",\"typ\":\"zensavik-licence+jwt\",\"kid\":\"{Kid}\"}}");
            var body = Part($"{{\"sub\":\"{Guid.NewGuid()}\",\"org\":\"{Guid.NewGuid()}\",\"orgName\":\"Test practice\"," +
                $"\"edition\":\"health\",\"plan\":\"standard\",\"state\":\"active\"," +
                $"\"features\":{{\"core\":true,\"secureLinks\":{(secureLinks ? "true" : "false")}}}," +
                $"\"iat\":{now.ToUnixTimeSeconds()},\"refreshAfter\":{now.AddDays(1).ToUnixTimeSeconds()},\"exp\":{now.AddDays(30).ToUnixTimeSeconds()}," +
                $"\"cnf\":{{\"jkt\":\"{Licence.Thumbprint(device.ExportSubjectPublicKeyInfo())}\"}}}}");
            var sig = signer.SignData(Encoding.ASCII.GetBytes(head + "." + body), HashAlgorithmName.SHA256);
            return Licence.Read(head + "." + body + "." + Base64Url.EncodeToString(sig), device.ExportSubjectPublicKeyInfo(),
                DateTimeOffset.MinValue, now, out var problem) ?? throw new InvalidOperationException(problem);
        }

        var good = Signed(secureLinks: true);
        var firstRun = now.AddDays(-30);
        // The arguments are: whether the PC is activated, the licence, a problem text, the first
        // run time and the current time.
        var open = AppAccess.Check(true, good, "", firstRun, now);
        Assert.True(open.CanSend);
        Assert.Null(open.Notice);

        // Holding a licence without activation still blocks sending, and a warning is shown.
        var notActivated = AppAccess.Check(false, good, "", firstRun, now);
        Assert.False(notActivated.CanSend);
        Assert.True(notActivated.Warn);
        // With no licence and a first run of now, a PC that isn't activated is not warned.
        Assert.False(AppAccess.Check(false, null, "", now, now).Warn);
        Assert.False(AppAccess.Check(true, Signed(secureLinks: false), "", firstRun, now).CanSend);
        // 31 days on is past the licence's 30-day expiry.
        Assert.False(AppAccess.Check(true, good, "", firstRun, now.AddDays(31)).CanSend);
        var unreadable = AppAccess.Check(true, null, "Windows couldn't open this PC's saved activation for you", firstRun, now);
        Assert.False(unreadable.CanSend);
        Assert.Contains("saved activation", unreadable.Notice);
        // A retired PC can't send.
        Assert.False(AppAccess.Retired(now.AddDays(10), "activate it from Menu > Activate ZensaVik").CanSend);
    }
}
