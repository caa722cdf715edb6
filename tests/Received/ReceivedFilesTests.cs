/*
 * Drives the received-files screens' Core calls end to end against a CloudServer started in a
 * fresh temp folder, with each test building its own activated PC through Pc(). Pc() signs a
 * licence for a new device id and seeds that same device on the server, then wires the Windows
 * received folder plus records and activity stores under the temp folder. UploadAsync plays the
 * patient on a request link and SendAsync plays the send wizard for a secure link, both writing
 * their files into that folder. Collected files land in the Windows received folder, so their
 * directories are gathered in `saved` and deleted in Dispose with the temp folder.
 */
using System.Buffers.Text;
using System.Net.Http.Json;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ZensaVik.CloudStub;
using ZensaVik.Contracts;
using ZensaVik.Core;
using ZensaVik.Platform.Windows;

namespace ZensaVik.Tests.ReceivedFiles;

/// <summary>
/// Request files, Received files, Code by phone and Sent links, through the Core calls their screens
/// make, against the cloud stand-in started on a free loopback port. The PC begins behind the
/// licence check, with a licence the test signs itself through Licence.TestKeys.
/// </summary>
public sealed class ReceivedFilesTests : IDisposable
{
    private const string Kid = "received-test";
    /// <summary>
    /// Static, so every instance signs with the same key; the constructor trusts it under Kid each
    /// time.
    /// </summary>
    private static readonly ECDsa LicenceKey = ECDsa.Create();
    private readonly CloudServer server = new();
    private readonly string folder = Path.Combine(Path.GetTempPath(), "zv-received-" + Guid.NewGuid().ToString("N"));
    private readonly string url;
    private readonly CancellationToken ct = CancellationToken.None;
    /// <summary>
    /// Directories the collected files were saved into, which lie outside `folder` and need their
    /// own cleanup.
    /// </summary>
    private readonly List<string> saved = [];

    public ReceivedFilesTests()
    {
        // The returned url becomes each PC's ServerUrl and the patient-side HttpClient's base
        // address.
        url = server.Start(0, folder);
        // Trusted before any Pc() is built, so the licences SignLicence makes can pass the check
        // behind which each PC starts.
        TestLicences.Trust(Kid, LicenceKey);
    }

    public void Dispose()
    {
        server.Dispose();
        // An IOException while deleting is swallowed so cleanup cannot fail a test that passed.
        foreach (var dir in saved) try { Directory.Delete(dir, true); } catch (IOException) { }
        try { Directory.Delete(folder, true); } catch (IOException) { }
    }

    [Fact]
    public async Task A_request_is_made_and_emailed_then_its_upload_collected_through_the_received_screen_byte_for_byte()
    {
        var cloud = Pc();
        // RequestForm: the type chosen from the cloud's list, then the request made and emailed by the server.
        var type = (await cloud.DocumentTypesAsync(ct)).First(t => t.Code == "referral");
        // No SMS is asked for, so the link goes out by email; LocalOnly carries the patient's name
        // for this PC's records.
        var made = await cloud.CreateRequestAsync(type.Code, "", verifyBySms: false, sendSms: false, expiresInDays: 7, ct: ct,
            identityCheck: "none", email: "pat@example.com", local: new LocalOnly("Pat Lee", RecordSubject.From("Pat Lee", "")));
        Assert.Null(made.Response.SmsId); // not texted, so RequestForm emails it
        await cloud.EmailRequestAsync(made.Response.RequestId, "pat@example.com", ct);
        // Only one message has been sent so far, so the outbox holds exactly the request email,
        // which must carry the link.
        Assert.Contains(made.Link, File.ReadAllText(Assert.Single(Directory.GetFiles(server.Outbox))));
        // The uploaded bytes are kept to compare with the collected file.
        var sent = await UploadAsync(cloud, made.Link, "letter.pdf");

        // ReceivedForm: open requests, the inbox, every file collected into the received folder.
        var submitted = Assert.Single(await cloud.RequestsAsync(true, ct));
        // RequestsAsync(true) lists open requests; after submission the request shows one file
        // waiting.
        Assert.Equal(("submitted", 1), (submitted.Status, submitted.FilesWaiting));
        var inbox = await cloud.InboxAsync(ct);
        // A null Problem means the file was collected and saved.
        var result = await cloud.CollectAsync(Assert.Single(inbox.Files), inbox, ct);
        Assert.Null(result.Problem);
        // The folder is recorded before the asserts below, so it is deleted even if one of them
        // fails.
        saved.Add(Path.GetDirectoryName(result.SavedPath)!);
        Assert.StartsWith(WindowsPlatform.ReceivedFiles.Folder, result.SavedPath);
        Assert.Equal(sent, File.ReadAllBytes(result.SavedPath!));
        // Collecting removes the file from the server's inbox.
        Assert.Empty((await cloud.InboxAsync(ct)).Files);

        // The request listed over the last 30 days with its file collected, its note, then closed.
        var r = Assert.Single(await cloud.RequestsAsync(false, ct, DateTime.UtcNow.AddDays(-30)));
        // Collection moves the count from waiting to collected.
        Assert.Equal((1, 0), (r.FilesCollected, r.FilesWaiting));
        Assert.Contains("Referral (1 file collected)", DisclosureRecord.ReceivedNote(r, DateTime.UtcNow));
        await cloud.CloseRequestAsync(r.RequestId, ct);
        // A closed request leaves the open list but still shows in the full list with status
        // "closed".
        Assert.Empty(await cloud.RequestsAsync(true, ct));
        Assert.Equal("closed", Assert.Single(await cloud.RequestsAsync(false, ct)).Status);

        // Retired, the list comes from this PC's records: a request made before the 30 days whose
        // file came in today is not listed as a new request.
        var older = Guid.NewGuid();
        // Worked example: the request dates from 70 days ago and its file from today; with a
        // 30-day cutoff only r is returned, so a late file does not bring an old request back into
        // the list.
        cloud.ReceivedRecords.Add(ReceivedRecord.Request(older, DateTime.UtcNow.AddDays(-70), "referral", "pat@example.com", "Sam Staff"));
        cloud.ReceivedRecords.Add(ReceivedRecord.File(older, Guid.NewGuid(), DateTime.UtcNow, "late.pdf", "application/pdf", 3, "00", "valid"));
        Assert.Equal([r.RequestId], cloud.ReceivedRecords.Requests(DateTime.UtcNow.AddDays(-30)).Select(x => x.RequestId));

        // Activity: the request is on this PC's list, and the server's list turns it "received".
        var item = Assert.Single(cloud.Activity.Load());
        // IsSend false marks this activity entry as a received request rather than a sent link.
        Assert.Equal((false, r.RequestId), (item.IsSend, item.Id));
        // Joined with the server's view of r, the entry's status becomes "received".
        Assert.Equal("received", ActivityJoin.Merge([item], null, [r], DateTime.UtcNow).Items[0].Status);
    }

    [Fact]
    public async Task The_request_evidence_receipt_checks_against_the_published_keys_and_one_with_a_changed_signature_or_hash_is_refused()
    {
        var cloud = Pc();
        // The same call as in the first test, with its arguments given by position.
        var made = await cloud.CreateRequestAsync("documents", "", false, false, 7, ct, "none", "pat@example.com");
        await UploadAsync(cloud, made.Link, "scan.pdf");
        var inbox = await cloud.InboxAsync(ct);
        var collected = await cloud.CollectAsync(Assert.Single(inbox.Files), inbox, ct);
        saved.Add(Path.GetDirectoryName(collected.SavedPath)!);

        // ReceivedForm.EvidenceAsync: fetched, parsed, checked against the keys, drawn as a PDF and JSON.
        var doc = await cloud.RequestReceiptAsync(made.Response.RequestId, ct);
        var parsed = ReceiptVerifier.ParseRequest(doc.Jws)!;
        var keys = (await cloud.ReceiptKeysAsync(ct))!;
        Assert.True(ReceiptVerifier.Verify(parsed, keys));
        var receipt = new RequestEvidenceReceipt(parsed, cloud.ReceivedRecords.ForRequest(made.Response.RequestId, DateTime.UtcNow.AddHours(-1)), true, doc.KeysUrl);
        // Bound means the receipt's file list agrees with the files this PC recorded for the
        // request.
        Assert.Equal(RequestFileListStatus.Bound, receipt.FileList);
        Assert.StartsWith("%PDF-", Encoding.ASCII.GetString(receipt.ToPdf("ZensaVik 1.0.0", DateTime.UtcNow), 0, 5));
        // The JSON form keeps the signed JWS exactly as the server issued it.
        Assert.Equal(doc.Jws, JsonDocument.Parse(receipt.ToJson()).RootElement.GetProperty("jws").GetString());

        // The JWS splits into header, payload and signature, each base64url-encoded.
        var parts = doc.Jws.Split('.');
        var signature = Base64Url.DecodeFromChars(parts[2]);
        // Flipping one bit of the signature while keeping header and payload must make Verify
        // fail.
        signature[5] ^= 1;
        Assert.False(ReceiptVerifier.Verify(ReceiptVerifier.ParseRequest(parts[0] + "." + parts[1] + "." + Base64Url.EncodeToString(signature))!, keys));
        var payload = Encoding.UTF8.GetString(Base64Url.DecodeFromChars(parts[1]));
        var hash = parsed.Payload.Files[0].CiphertextSha256;
        // The hash's last character is swapped between 'A' and 'B' (any other character becomes
        // 'A'), so the value always changes, e.g. "...xA" becomes "...xB".
        var changed = payload.Replace(hash, hash[..^1] + (hash[^1] == 'A' ? 'B' : 'A'));
        // Proves the hash really appeared in the payload, so the tampered receipt differs only in
        // that hash.
        Assert.NotEqual(payload, changed);
        Assert.False(ReceiptVerifier.Verify(ReceiptVerifier.ParseRequest(parts[0] + "." + Base64Url.EncodeToString(Encoding.UTF8.GetBytes(changed)) + "." + parts[2])!, keys));
    }

    [Fact]
    public async Task A_caller_reference_is_looked_up_and_given_a_code_that_opens_the_link_and_an_unknown_one_is_not_found()
    {
        var cloud = Pc();
        var sent = await SendAsync(cloud, new LinkOptions("phone", null, Email: "pat@example.com"));

        // CallerCodeForm finds it, GiveCodeForm checks the caller's email and issues a code.
        var found = await cloud.LookupCallerAsync(CallerCode.Parse(sent.CallerReference!.ToLowerInvariant())!, ct);
        Assert.Equal((sent.TransferId, true), (found.TransferId, found.FromThisPc));
        // A null from NoCode means nothing blocks giving this caller a code.
        Assert.Null(CallerCode.NoCode(found, DateTime.UtcNow));
        Assert.Equal("match", (await cloud.CheckEmailAsync(sent.TransferId, "Pat@Example.com", ct)).Result);
        var code = await cloud.IssuePhoneCodeAsync(sent.TransferId, "Sam Staff", true, ct);
        using var http = new HttpClient();
        // The issued code opens the link when posted to it without its fragment, as the
        // recipient's page would post it.
        Assert.True((await http.PostAsJsonAsync(sent.Link.Split('#')[0], new { code = code.Code })).IsSuccessStatusCode);
        // The lookup now counts the one code given.
        Assert.Equal(1, (await cloud.LookupCallerAsync(found.Reference, ct)).CodesGiven);

        // An unknown reference throws, and Refused turns that failure into the message staff see.
        var missing = await Assert.ThrowsAsync<CloudException>(() => cloud.LookupCallerAsync(CallerCode.Parse("SR-7KQ4-M2")!, ct));
        Assert.Equal("No link with that reference. Check it with the caller.", CallerCode.Refused(missing));
    }

    [Fact]
    public async Task A_revoked_link_no_longer_serves_its_files_and_its_evidence_receipt_says_so()
    {
        var cloud = Pc();
        var sent = await SendAsync(cloud, new LinkOptions("phone", null));
        using var http = new HttpClient();
        // Opening with the phone code returns the file list with a download URL for each file.
        var opened = await (await http.PostAsJsonAsync(sent.Link.Split('#')[0], new { code = sent.PhoneCode })).Content.ReadFromJsonAsync<JsonElement>();
        var file = opened.GetProperty("files")[0].GetProperty("url").GetString()!;
        Assert.True((await http.GetAsync(file)).IsSuccessStatusCode);

        // SentLinksForm: listed over 30 days with its opening, then revoked.
        var listed = Assert.Single(await cloud.TransfersAsync(DateTime.UtcNow.AddDays(-30), ct));
        Assert.True(RevokeLink.Allowed(listed));
        // The link was opened above, so the disclosure note has an opening to report.
        Assert.NotNull(DisclosureRecord.OpenedNote(listed));
        await cloud.RevokeTransferAsync(sent.TransferId, ct);
        // After revoking, both a fresh opening and the file URL fetched earlier are refused.
        Assert.False((await http.PostAsJsonAsync(sent.Link.Split('#')[0], new { code = sent.PhoneCode })).IsSuccessStatusCode);
        Assert.False((await http.GetAsync(file)).IsSuccessStatusCode);
        var revoked = Assert.Single(await cloud.TransfersAsync(DateTime.UtcNow.AddDays(-30), ct));
        Assert.Equal("revoked", revoked.Status);
        var item = Assert.Single(cloud.Activity.Load());
        Assert.Equal((true, sent.TransferId), (item.IsSend, item.Id));
        // Merged with the server's revoked record, the activity entry no longer shows a working
        // link.
        Assert.False(ActivityJoin.Merge([item], [revoked], null, DateTime.UtcNow).Items[0].LinkWorks);

        // Its evidence receipt checks against the published keys and tells of the revoke.
        var evidence = await cloud.TransferReceiptAsync(sent.TransferId, ct);
        var signed = ReceiptVerifier.Parse(evidence.Jws)!;
        // No local file list is given here; whether the signature checked comes straight from
        // Verify.
        var receipt = new EvidenceReceipt(signed, null, ReceiptVerifier.Verify(signed, (await cloud.ReceiptKeysAsync(ct))!), evidence.KeysUrl);
        Assert.True(receipt.SignatureChecked);
        Assert.StartsWith("%PDF-", Encoding.ASCII.GetString(receipt.ToPdf("ZensaVik 1.0.0", DateTime.UtcNow), 0, 5));
    }

    /// <summary>The patient's side of a request link: opened with its key hash, a PDF uploaded and submitted as the upload page does.</summary>
    private async Task<byte[]> UploadAsync(CloudClient cloud, string link, string name)
    {
        // The link reads base/u/publicId#keyHash: the last path segment before the fragment is the
        // public id, and the fragment is posted as the key hash.
        var publicId = link.Split('#')[0].Split('/').Last();
        using var get = new HttpClient { BaseAddress = new Uri(url + "/") };
        var page = await (await get.PostAsJsonAsync($"u/{publicId}", new { keyHash = link.Split('#')[1] })).Content.ReadFromJsonAsync<JsonElement>();
        var token = page.GetProperty("uploadToken").GetString()!;
        var pdf = Path.Combine(folder, name);
        // A minimal PDF, just enough to begin with "%PDF".
        File.WriteAllText(pdf, "%PDF-1.4\n1 0 obj << /Type /Catalog >> endobj\ntrailer << /Root 1 0 R >>\n%%EOF\n");
        // A throwaway patient key that signs the upload as the page would.
        using var patient = ECDsa.Create();
        // The token-refresh callback is discarded, so the first upload token is reused for the
        // submit.
        await RecordsUploader.UploadAsync(get, publicId, () => token, _ => { }, cloud.StaffKeys.Registration.KeyId, cloud.StaffKeys.Current().EncPublicKey,
            pdf, name, "pdf", m => patient.SignData(m, HashAlgorithmName.SHA256), null, ct);
        await RecordsUploader.SubmitAsync(get, publicId, token, ct);
        // The plaintext bytes are returned, so a byte-for-byte match after collection shows
        // decryption worked.
        return File.ReadAllBytes(pdf);
    }

    /// <summary>A secure link sent as the send wizard sends one: one PDF, encrypted and uploaded.</summary>
    private async Task<SecureLinkResult> SendAsync(CloudClient cloud, LinkOptions options)
    {
        var path = Path.Combine(folder, "scan.pdf");
        // 50,000 random bytes; each call rewrites the same scan.pdf.
        File.WriteAllBytes(path, RandomNumberGenerator.GetBytes(50_000));
        return await new SecureLinkSend(cloud).SendAsync([path], options, null, ct, new LocalOnly("Pat Lee", RecordSubject.From("Pat Lee", "")));
    }

    /// <summary>A PC behind the licence check, as MainForm builds its CloudClient: the program's received folder, records and activity stores.</summary>
    private CloudClient Pc()
    {
        var keys = new MemoryDeviceKeys(() => new byte[32]);
        var device = keys.Ensure();
        var deviceId = Guid.NewGuid();
        var org = Guid.NewGuid();
        var settings = new AppSettings
        {
            ServerUrl = url, DeviceId = deviceId, PracticeType = PracticeType.Health, PracticeName = "Test Practice",
            LicenceJwt = SignLicence(deviceId, org, device.SigPublicKey),
        };
        // Seeded with the same device id, signing key and org as the licence, so the server
        // accepts this device.
        server.SeedDevice(deviceId, device.SigPublicKey, org, "Test Practice");
        var cloud = new CloudClient(settings, keys, "1.0.0", "test")
        {
            StaffKeys = new WrappedStaffKeys(RandomNumberGenerator.GetBytes(32), Path.Combine(folder, "staff.key"), Path.Combine(folder, "staff.json"),
                () => new byte[32], () => "Sam Staff"),
            ReceivedFiles = WindowsPlatform.ReceivedFiles,
            ReceivedRecords = new ReceivedStore(Path.Combine(folder, "records"), WindowsPlatform.Secrets),
            Activity = new ActivityStore(Path.Combine(folder, "activity.dat"), WindowsPlatform.Secrets),
        };
        // A non-null LoadSaved shows the PC came up activated from its saved licence.
        Assert.NotNull(cloud.LoadSaved());
        return cloud;
    }

    private static string SignLicence(Guid deviceId, Guid org, byte[] devicePublicKey) =>
        TestLicences.Sign(LicenceKey, Kid, deviceId, org, devicePublicKey);
}
