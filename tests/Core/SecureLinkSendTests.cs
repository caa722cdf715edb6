/*
 * Runs a whole secure-link send against a fake HTTP service, then checks the upload opens with
 * only the link key and the service's key share. Service answers the token, create, complete and
 * delete calls and also acts as the blob store, assembling each file from its staged blocks when
 * the block list is committed. Send puts the fake into CloudClient's two static handler fields by
 * reflection for one send and clears them afterwards, returning the result or the exception.
 */
using System.Buffers.Text;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using ZensaVik.Contracts;
using ZensaVik.Core;
using ZensaVik.Crypto;

namespace ZensaVik.Tests.Core;

public class SecureLinkSendTests
{
    /// <summary>Answers the transfer calls a send makes and keeps what was uploaded.</summary>
    private sealed class Service(bool refuseCompletion) : HttpMessageHandler
    {
        /// <summary>
        /// Values the fake returns on create; the test uses them later to rebuild the transfer
        /// keys.
        /// </summary>
        public readonly string PublicId = Ids.NewRequestPublicId();
        public readonly byte[] KeyShare = RandomNumberGenerator.GetBytes(32);
        public readonly Guid TransferId = Guid.NewGuid();
        /// <summary>
        /// Staged blocks, keyed by file index followed by block id.
        /// </summary>
        public readonly Dictionary<string, byte[]> Blocks = new();
        /// <summary>
        /// Each file's committed bytes, by file index.
        /// </summary>
        public readonly Dictionary<int, byte[]> Uploaded = new();
        public readonly List<string> Calls = new();
        public CompleteTransfer? Completion;

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage req, CancellationToken ct)
        {
            var uri = req.RequestUri!;
            // Logged before any handling, so blob calls appear in Calls too.
            Calls.Add(req.Method + " " + uri.AbsolutePath);
            var body = req.Content is null ? [] : await req.Content.ReadAsByteArrayAsync();
            var json = new JsonSerializerOptions(JsonSerializerDefaults.Web);
            string Reply(object o) => JsonSerializer.Serialize(o, json);
            // On the blob host the path is the file index. A query with comp=block stages a block;
            // any other request is a commit, and the file becomes the staged blocks joined in the
            // order of the Latest ids in its body.
            if (uri.Host == "blob.test")
            {
                var index = int.Parse(uri.AbsolutePath.Trim('/'));
                // The block id is unescaped from the query so that it matches the plain id text in
                // the commit body.
                if (uri.Query.Contains("comp=block&"))
                    Blocks[index + Uri.UnescapeDataString(Regex.Match(uri.Query, "blockid=([^&]+)").Groups[1].Value)] = body;
                else
                    Uploaded[index] = Regex.Matches(Encoding.UTF8.GetString(body), "<Latest>(.*?)</Latest>").Cast<Match>()
                        .SelectMany(m => Blocks[index + m.Groups[1].Value]).ToArray();
                return new HttpResponseMessage(HttpStatusCode.Created);
            }
            // The completion body is kept even when completion is then refused, so the test can
            // still see it.
            if (uri.AbsolutePath.EndsWith("/complete")) Completion = JsonSerializer.Deserialize<CompleteTransfer>(body, json);
            // The create reply gives each requested file an upload URL on blob.test named by its
            // index; a completion under refuseCompletion falls through to null.
            string? answer = (req.Method.Method, uri.AbsolutePath) switch
            {
                ("POST", "/v1/token") => "{\"accessToken\":\"t\",\"expiresIn\":900}",
                ("POST", "/v1/transfers") => Reply(new CreateTransferResponse(TransferId, PublicId, Base64Url.EncodeToString(KeyShare), "ALPHA BRAVO",
                    new DateTime(2026, 6, 8, 0, 0, 0, DateTimeKind.Utc),
                    JsonSerializer.Deserialize<CreateTransfer>(body, json)!.Files
                        .Select(f => new TransferUpload(f.Index, $"http://blob.test/{f.Index}?sig=1", 1 << 30, 1000)).ToList(),
                    new DataUse(100, 1000))),
                ("POST", var p) when p.EndsWith("/complete") && !refuseCompletion =>
                    Reply(new CompleteTransferResponse("active", "https://get.test/d/" + PublicId)),
                ("DELETE", _) => "",
                _ => null,
            };
            // Anything unanswered gets a 500 with a JSON error body.
            return answer is null
                ? new HttpResponseMessage(HttpStatusCode.InternalServerError) { Content = new StringContent("{\"error\":\"no\"}") }
                : new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(answer, Encoding.UTF8, "application/json") };
        }
    }

    private static async Task<(SecureLinkResult? Result, Exception? Error)> Send(Service service, IReadOnlyList<string> files)
    {
        // Both fields get the same handler, so API calls and blob uploads reach this one fake.
        var seams = new[] { "TestHandler", "TestUploadHandler" }
            .Select(n => typeof(CloudClient).GetField(n, BindingFlags.NonPublic | BindingFlags.Static)!).ToList();
        // The finally block below sets both fields back to null, even after a failure, so no later
        // test sends through this fake.
        seams.ForEach(f => f.SetValue(null, service));
        try
        {
            var keys = new MemoryDeviceKeys(() => new byte[32]);
            keys.Ensure();
            // The settings hold only a DeviceId; the fake answers by path and host, whatever base
            // address the client uses.
            var cloud = new CloudClient(new AppSettings { DeviceId = Guid.NewGuid() }, keys, "1.0.0", "test");
            return (await new SecureLinkSend(cloud).SendAsync(files, new LinkOptions("phone", null, 7, false, "ann@hill.example", "Sam"),
                null, CancellationToken.None, new LocalOnly("Ann Lee", new RecordSubject("Bob Lee", null))), null);
        }
        catch (Exception ex) { return (null, ex); }
        finally { seams.ForEach(f => f.SetValue(null, null)); }
    }

    [Fact]
    public async Task Files_go_up_encrypted_and_open_only_with_the_key_the_link_carries()
    {
        var path = Path.Combine(Path.GetTempPath(), "zv-send-" + Guid.NewGuid().ToString("N") + ".pdf");
        var plain = RandomNumberGenerator.GetBytes(2500);
        File.WriteAllBytes(path, plain);
        try
        {
            var service = new Service(refuseCompletion: false);
            var (result, error) = await Send(service, [path]);
            Assert.Null(error);
            Assert.Equal("ALPHA BRAVO", result!.PhoneCode);
            // The link's fragment after # carries the link key in base64url.
            var linkKey = Base64Url.DecodeFromChars(result.Link.Split('#')[1]);
            Assert.StartsWith("https://get.test/d/" + service.PublicId + "#", result.Link);

            var cipher = service.Uploaded[0];
            // The first 64 plaintext bytes, base64-encoded, must not show up in the ciphertext's
            // base64.
            Assert.DoesNotContain(Convert.ToBase64String(plain.Take(64).ToArray()), Convert.ToBase64String(cipher));
            // The master key is derived from the link key, the service's key share and the public
            // id together.
            var master = TransferKeys.Master(linkKey, service.KeyShare, service.PublicId);
            var entry = Assert.Single(TransferKeys.DecryptManifest(master, service.PublicId,
                Base64Url.DecodeFromChars(service.Completion!.EncManifest)).Files);
            Assert.Equal(Path.GetFileName(path), entry.Name);
            // The completion reports the SHA-256 of the ciphertext exactly as it was uploaded.
            Assert.Equal(Base64Url.EncodeToString(SHA256.HashData(cipher)), Assert.Single(service.Completion.Files).CiphertextSha256);
            using var opened = new MemoryStream();
            // File index 0 gives the first file's key; decrypting with it restores the original
            // 2500 bytes.
            await Srf1.DecryptAsync(new MemoryStream(cipher), TransferKeys.FileKey(master, 0), plain.Length, opened);
            Assert.Equal(plain, opened.ToArray());
            // FileSetSha256 is FileSet.Hash over the lowercase hex SHA-256 of each plaintext file.
            Assert.Equal(FileSet.Hash([Convert.ToHexStringLower(SHA256.HashData(plain))]), result.FileSetSha256);

            // A send the service won't complete is taken down again, and the failure reaches the caller.
            var refusing = new Service(refuseCompletion: true);
            (result, error) = await Send(refusing, [path]);
            // The refused completion surfaces as a CloudException, and a DELETE on the created
            // transfer's path was sent.
            Assert.IsType<CloudException>(error);
            Assert.Contains("DELETE /v1/transfers/" + refusing.TransferId, refusing.Calls);
        }
        finally
        {
            // The temp file is removed whether or not the asserts pass.
            File.Delete(path);
        }
    }
}
