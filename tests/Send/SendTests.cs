using System.Buffers.Text;
using System.Net;
using System.Net.Http.Json;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using ZensaVik.CloudStub;
using ZensaVik.Contracts;
using ZensaVik.Core;
using ZensaVik.Crypto;
using ZensaVik.Platform.Windows;

namespace ZensaVik.Tests.Send;

/// <summary>
/// Send files as the main window runs it: its link options, SecureLinkSend with the program's
/// CloudClient against the stand-in, the link by the practice's server mail and by SMS, the
/// disclosure record and the originals step. Each test starts behind the licence check with a
/// licence it signs itself (Licence.TestKeys).
/// </summary>
public sealed class SendTests : IDisposable
{
    private const string Kid = "send-test";
    private static readonly ECDsa LicenceKey = ECDsa.Create();
    private readonly CloudServer server = new();
    private readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "zv-send-" + Guid.NewGuid().ToString("N"))).FullName;
    private readonly CancellationToken ct = CancellationToken.None;

    public SendTests()
    {
        server.Start(0, folder);
        TestLicences.Trust(Kid, LicenceKey);
    }

    public void Dispose()
    {
        server.Dispose();
        try { Directory.Delete(folder, true); } catch (IOException) { }
    }

    [Fact]
    public async Task Files_sent_from_the_wizard_reach_the_recipient_with_the_record_and_the_originals_kept_as_asked()
    {
        var (cloud, settings) = Pc();
        var documents = Directory.CreateDirectory(Path.Combine(folder, "Documents")).FullName;
        var printed = Directory.CreateDirectory(Path.Combine(folder, "Printed")).FullName;
        var paths = new[] { Path.Combine(documents, "referral.pdf"), Path.Combine(documents, "results.pdf"), Path.Combine(printed, "printed.pdf") };
        var plain = paths.Select(p => { var b = RandomNumberGenerator.GetBytes(300_000); File.WriteAllBytes(p, b); return b; }).ToList();

        // SendLinkAsync: the options the recipient page gave, then the send with its progress bar.
        var choice = new LinkOptions("sms", "0412 345 678", LinkOptions.ExpiryDays[3], true, "ann@mail.example", "Sam Staff");
        var subject = RecordSubject.From("Ann Lee", "");
        var sentAs = paths.Select(p => new FileInfo(p)).Select(f => new SentOriginal(f.FullName, f.Length, f.LastWriteTimeUtc)).ToList();
        Assert.Null(SecureLinkSend.Check(paths.Select(p => (Path.GetFileName(p), new FileInfo(p).Length)).ToList(), choice, cloud.Licence!.MaxFileBytes));
        var bar = new Bar();
        var link = await new SecureLinkSend(cloud).SendAsync(paths, choice, bar, ct, new LocalOnly("Ann Lee", subject));
        Assert.Equal(bar.Total, bar.Done);

        // BuildEmailView with the server's mail, then the link by SMS as well. A web address in
        // angle brackets in the signature links without the closing mark.
        settings.EmailSignature = "Hill Street Medical\nBook online: <https://hill.example/book>";
        var email = EmailText.BuildLink(settings, link.Link, link.FileCount, link.ExpiresAt, link.Check, null, link.Channel);
        var outgoing = EmailText.ForAccount(settings, "ann@mail.example", email);
        Assert.Contains("href=\"https://hill.example/book\"", outgoing.HtmlBody);
        var send = new DirectSend(new ServerMailAccount(cloud, link.TransferId, link.Link, null!), outgoing, "Secure link");
        await send.SendAsync(ct);
        var sms = new LinkSmsSend(cloud, link.TransferId, link.Link, "0412 345 678");
        await sms.SendAsync(ct);
        Assert.True(send.Done && sms.Sent);
        var mailed = Regex.Match(Outbox("email", "ann@mail.example"), @"http://\S+/d/\S+").Value;
        Assert.Equal(mailed, Regex.Match(Outbox("sms", "+61412345678"), @"http://\S+/d/\S+").Value);

        // The recipient opens the mailed link with the SMS code, and reads every file back through the link's key.
        using var http = new HttpClient();
        Assert.Equal(HttpStatusCode.Forbidden, (await http.PostAsJsonAsync(mailed, new { code = (string?)null })).StatusCode);
        var code = Regex.Match(Outbox("sms", "+61412345678"), @"code is (\d{6})").Groups[1].Value;
        var opened = await (await http.PostAsJsonAsync(mailed, new { code })).Content.ReadFromJsonAsync<JsonElement>();
        var master = TransferKeys.Master(Base64Url.DecodeFromChars(mailed.Split('#')[1]),
            Base64Url.DecodeFromChars(opened.GetProperty("serverKeyShare").GetString()!), link.PublicId!);
        var files = opened.GetProperty("files").EnumerateArray().ToList();
        for (var i = 0; i < paths.Length; i++)
        {
            using var saved = new MemoryStream();
            await Srf1.DecryptAsync(new MemoryStream(await http.GetByteArrayAsync(files[i].GetProperty("url").GetString())),
                TransferKeys.FileKey(master, i), plain[i].Length, saved);
            Assert.Equal(plain[i], saved.ToArray());
        }

        // FinishLink: the originals offer leaves out the printed copy in ZensaVik's own folder, and
        // deletes only the ticked one; the record then says so, with one record per document.
        var originals = new WindowsOriginalFiles();
        var offers = OriginalFiles.Plan(sentAs, [printed], originals, [(documents, "Documents")]);
        var results = OriginalFiles.Remove(offers, new HashSet<string> { paths[0] }, originals, new WindowsOriginalDeleter());
        Assert.Equal([false, true, true], paths.Select(File.Exists));
        Assert.Equal([true, false], results.Select(r => r.Deleted));
        var record = DisclosureRecord.Build(paths.Select(Path.GetFileName)!, link, DateTime.Now, "ann@mail.example",
            DisclosureRecord.WithSms(DisclosureRecord.SentBy(send), sms.Last3, sms.Sent), settings, "Sam Staff",
            settings.Words.Reasons[0], "ZensaVik 1.0.0", null, subject, originals: OriginalFiles.RecordLine(results));
        Assert.Equal(3, Regex.Matches(record, Regex.Escape("Link sent by: SMS by ZensaVik to the mobile ending 678; " + DisclosureRecord.ServerSent)).Count);
        Assert.Equal(3, Regex.Matches(record, "Originals deleted from this PC: 1 of 2").Count);
        Assert.All(paths, p => Assert.Contains(Path.GetFileNameWithoutExtension(p), record));
    }

    [Fact]
    public async Task A_file_over_the_plan_or_an_empty_recipient_is_refused_and_a_cancelled_send_leaves_no_active_link()
    {
        var (cloud, _) = Pc(maxFileBytes: 1000);
        var path = Path.Combine(folder, "scan.pdf");
        File.WriteAllBytes(path, RandomNumberGenerator.GetBytes(1001));
        var ann = new LinkOptions("phone", null, 7, true, "ann@mail.example", "Sam Staff");
        Assert.Contains("scan.pdf (0.0 MB) is over your plan", SecureLinkSend.Check([("scan.pdf", 1001)], ann, cloud.Licence!.MaxFileBytes));
        // The recipient page left empty: the code by SMS it starts on has no mobile to go to.
        Assert.StartsWith("Enter the recipient's Australian mobile", SecureLinkSend.Check([("scan.pdf", 10)], new LinkOptions("sms", null, 7, true, "", "Sam Staff"), 1000));

        // Cancel pressed while the file goes up: the send stops and the link it began is taken down.
        using var cancel = new CancellationTokenSource();
        var stop = new Bar(cancel.Cancel);
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => new SecureLinkSend(cloud).SendAsync([path], ann, stop, cancel.Token));
        var begun = Assert.Single(await cloud.TransfersAsync(DateTime.UtcNow.AddHours(-1), ct));
        Assert.Equal("revoked", begun.Status);
    }

    /// <summary>The progress bar, which may press Cancel at its first report.</summary>
    private sealed class Bar(Action? first = null) : IProgress<(long Done, long Total)>
    {
        public long Done, Total;
        public void Report((long Done, long Total) p) { (Done, Total) = p; first?.Invoke(); }
    }

    /// <summary>The messages of this kind the stand-in sent to this address.</summary>
    private string Outbox(string kind, string to) => string.Join("\n", Directory.GetFiles(server.Outbox, "*-" + kind + ".txt")
        .Select(File.ReadAllText).Where(m => m.Contains("\nTo: " + to + "\n")));

    /// <summary>A PC behind the licence check: a licence this test signed, the device seeded at the server, a staff key store.</summary>
    private (CloudClient, AppSettings) Pc(long maxFileBytes = 524288000L)
    {
        var keys = new MemoryDeviceKeys(() => new byte[32]);
        var device = keys.Ensure();
        var deviceId = Guid.NewGuid();
        var org = Guid.NewGuid();
        var settings = new AppSettings
        {
            ServerUrl = server.BaseUrl, DeviceId = deviceId, PracticeType = PracticeType.Health,
            PracticeName = "Hill Street Medical", PracticePhone = "(07) 5555 1234", PracticeEmail = "front@hill.example",
            LicenceJwt = SignLicence(deviceId, org, device.SigPublicKey, maxFileBytes),
        };
        server.SeedDevice(deviceId, device.SigPublicKey, org, "Hill Street Medical");
        var cloud = new CloudClient(settings, keys, "1.0.0", "test");
        Assert.NotNull(cloud.LoadSaved());
        return (cloud, settings);
    }

    private static string SignLicence(Guid deviceId, Guid org, byte[] devicePublicKey, long maxFileBytes) =>
        TestLicences.Sign(LicenceKey, Kid, deviceId, org, devicePublicKey, "Hill Street Medical", maxFileBytes: maxFileBytes);
}
