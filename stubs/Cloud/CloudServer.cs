/*
 * The stand-in for the vendor's cloud server: a small working replacement that answers, on one
 * loopback port, the calls CloudClient, RecordsUploader and the mailer make. It keeps what it is
 * given in memory and answers from that; the mail and SMS it is asked to send are written as text
 * files to its outbox folder. Activation and licence refresh are always refused, because a licence
 * needs the vendor's private keys. This part holds the listener, the one routing table, the call
 * context, device and staff authentication, and the calls only a test's own code can make.
 */
using System.Buffers.Text;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ZensaVik.CloudStub;

/// <summary>
/// The stand-in for the vendor's cloud server. Start it on a loopback port, point the practice
/// file's <c>SmsGateway=</c> at <see cref="BaseUrl"/>, and stop it when done.
/// </summary>
public sealed partial class CloudServer : IDisposable
{
    /// <summary>The JSON options CloudClient uses: Web defaults, nulls written.</summary>
    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>Every call runs its handler under this one lock, so the stores need no other.</summary>
    private readonly object gate = new();
    private readonly List<Route> routes = [];
    private HttpListener? listener;
    private readonly ECDsa receiptKey = ECDsa.Create();
    private readonly string receiptKid = "stand-in-" + Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(6));

    /// <summary>Where the server answers, e.g. http://127.0.0.1:5080, with no trailing slash.</summary>
    public string BaseUrl { get; private set; } = "";

    /// <summary>The folder that holds one readable text file for each message the server was asked to send.</summary>
    public string Outbox { get; private set; } = "";

    public CloudServer()
    {
        MapDevices();
        MapTransfers();
        MapRequests();
        MapKeys();
    }

    /// <summary>Starts listening on 127.0.0.1; port 0 takes a free one. Returns <see cref="BaseUrl"/>.</summary>
    public string Start(int port = 0, string? dataFolder = null)
    {
        if (port == 0)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }
        BaseUrl = $"http://127.0.0.1:{port}";
        Outbox = Path.Combine(dataFolder ?? Path.Combine(Path.GetTempPath(), $"ZensaVik-cloud-{port}"), "outbox");
        Directory.CreateDirectory(Outbox);
        listener = new HttpListener();
        listener.Prefixes.Add(BaseUrl + "/");
        listener.Start();
        _ = Task.Run(AcceptAsync);
        return BaseUrl;
    }

    public void Stop()
    {
        var l = listener;
        listener = null;
        try { l?.Close(); } catch (ObjectDisposedException) { }
    }

    public void Dispose() => Stop();

    // ----- Calls only a test's own code makes (no HTTP route reaches them) -----

    /// <summary>
    /// Registers a device as a real activation would have, for a test that signs its own licence
    /// through Licence.TestKeys: the device's id and signing key, and the practice it belongs to.
    /// </summary>
    public void SeedDevice(Guid deviceId, byte[] sigPublicKey, Guid organisationId,
        string practiceName = "", string practiceEmail = "", string practicePhone = "")
    {
        lock (gate)
        {
            if (!orgs.TryGetValue(organisationId, out var org))
                orgs[organisationId] = org = new Org { Id = organisationId };
            org.Name = practiceName.Length > 0 ? practiceName : org.Name;
            org.Email = practiceEmail.Length > 0 ? practiceEmail : org.Email;
            org.Phone = practicePhone.Length > 0 ? practicePhone : org.Phone;
            devices[deviceId] = new Device { Id = deviceId, OrgId = organisationId, SigKey = sigPublicKey, Name = "PC " + deviceId.ToString()[..8], ActivatedAt = Now };
        }
    }

    /// <summary>
    /// Signs the key log's head from now on with this licence key id and signer, as the vendor
    /// signs it with a licence key. Without it the head goes unsigned and clients refuse the log.
    /// </summary>
    public void SignKeyLogWith(string kid, Func<byte[], byte[]> sign)
    {
        lock (gate) keyLogSigner = (kid, sign);
    }

    /// <summary>The key log problems a practice's PCs have reported, as the vendor's support would see them.</summary>
    public IReadOnlyList<ZensaVik.Contracts.KeyLogProblemReport> KeyLogProblemsOf(Guid organisationId)
    {
        lock (gate) return orgs.TryGetValue(organisationId, out var org) ? org.LogProblems.ToList() : [];
    }

    // ----- Listening and routing -----

    private async Task AcceptAsync()
    {
        while (listener is { IsListening: true } l)
        {
            HttpListenerContext context;
            try { context = await l.GetContextAsync(); }
            catch (Exception e) when (e is HttpListenerException or ObjectDisposedException or InvalidOperationException) { return; }
            _ = Task.Run(() => ServeAsync(context));
        }
    }

    /// <summary>How a route is authenticated: not at all, by the device's bearer token, or by that plus a staff session.</summary>
    private enum Access { None, Device, Staff }

    private sealed record Route(string Method, string[] Parts, Access Access, Func<Call, object?> Handle);

    private void Map(string method, string path, Access access, Func<Call, object?> handle) =>
        routes.Add(new Route(method, path.Split('/'), access, handle));

    /// <summary>A refused call: its status and the error text and code the client shows or acts on.</summary>
    internal sealed class Refusal(int status, string error, string? code = null) : Exception(error)
    {
        public int Status { get; } = status;
        public string? Code { get; } = code;

        /// <summary>The number of the file refused, when one was.</summary>
        public int? Index { get; init; }
    }

    /// <summary>An answer with a status, body and content type of its own.</summary>
    private sealed record Reply(int Status, byte[] Body, string Type);

    private async Task ServeAsync(HttpListenerContext context)
    {
        var request = context.Request;
        Reply reply;
        try
        {
            using var read = new MemoryStream();
            await request.InputStream.CopyToAsync(read);
            var parts = request.Url!.AbsolutePath.Trim('/').Split('/').Select(Uri.UnescapeDataString).ToArray();
            object? answer;
            lock (gate) answer = Dispatch(request, parts, read.ToArray());
            reply = answer switch
            {
                null => new Reply(204, [], "application/json"),
                Reply r => r,
                byte[] bytes => new Reply(200, bytes, "application/octet-stream"),
                _ => new Reply(200, JsonSerializer.SerializeToUtf8Bytes(answer, answer.GetType(), Json), "application/json"),
            };
        }
        catch (Refusal refused)
        {
            reply = new Reply(refused.Status, JsonSerializer.SerializeToUtf8Bytes(new { error = refused.Message, code = refused.Code, index = refused.Index }, Json), "application/json");
        }
        catch (Exception e)
        {
            Console.Error.WriteLine($"{request.HttpMethod} {request.Url?.AbsolutePath}: {e}");
            reply = new Reply(500, JsonSerializer.SerializeToUtf8Bytes(new { error = "The stand-in server failed: " + e.Message }, Json), "application/json");
        }
        try
        {
            var response = context.Response;
            response.StatusCode = reply.Status;
            response.ContentType = reply.Type;
            response.ContentLength64 = reply.Body.Length;
            await response.OutputStream.WriteAsync(reply.Body, 0, reply.Body.Length);
            response.Close();
        }
        catch (Exception e) when (e is HttpListenerException or IOException or ObjectDisposedException) { }
    }

    private object? Dispatch(HttpListenerRequest request, string[] parts, byte[] body)
    {
        var pathFound = false;
        foreach (var route in routes)
        {
            if (route.Parts.Length != parts.Length) continue;
            var args = new Dictionary<string, string>();
            var match = true;
            for (var i = 0; i < parts.Length && match; i++)
            {
                if (route.Parts[i].StartsWith("{")) args[route.Parts[i].Trim('{', '}')] = parts[i];
                else match = route.Parts[i] == parts[i];
            }
            if (!match) continue;
            pathFound = true;
            if (route.Method != request.HttpMethod) continue;
            var call = new Call(request, args, body);
            if (route.Access != Access.None) call.Device = DeviceOf(call);
            if (route.Access == Access.Staff) call.Staff = StaffOf(call);
            return route.Handle(call);
        }
        throw pathFound ? new Refusal(405, "That method isn't allowed here.") : new Refusal(404, "There's nothing at that address.");
    }

    /// <summary>One call: its path arguments, query, headers and body, and who made it.</summary>
    internal sealed class Call(HttpListenerRequest request, Dictionary<string, string> args, byte[] body)
    {
        public Device Device { get; set; } = null!;
        public Staff Staff { get; set; } = null!;
        public byte[] Body => body;
        public string Arg(string name) => args[name];
        public string? Query(string name) => request.QueryString[name];
        public string? Header(string name) => request.Headers[name];

        /// <summary>A path argument read as a GUID; anything else is an address with nothing at it.</summary>
        public Guid Id(string name = "id") =>
            Guid.TryParse(args[name], out var id) ? id : throw new Refusal(404, "There's nothing at that address.");

        public T Read<T>()
        {
            try { return JsonSerializer.Deserialize<T>(body, Json) ?? throw new JsonException("null"); }
            catch (JsonException) { throw new Refusal(400, "The request body isn't what this call takes."); }
        }
    }

    // ----- Authentication -----

    /// <summary>The device behind the bearer token; a 401 makes the client fetch a new token once.</summary>
    private Device DeviceOf(Call call)
    {
        var auth = call.Header("Authorization") ?? "";
        if (!auth.StartsWith("Bearer ") || !tokens.TryGetValue(auth[7..], out var t) || t.Expires < Now
            || !devices.TryGetValue(t.DeviceId, out var device) || device.Removed)
            throw new Refusal(401, "ZensaVik didn't accept this PC's access token.");
        device.LastSeenAt = Now;
        return device;
    }

    /// <summary>The staff key behind the staff token; 403 with staff_token_invalid makes the client sign in again once.</summary>
    private Staff StaffOf(Call call)
    {
        if (call.Header("ZensaVik-Staff-Token") is not { } token || !staffTokens.TryGetValue(token, out var s)
            || s.DeviceId != call.Device.Id)
            throw new Refusal(403, "Your staff sign-in has ended. Try again.", "staff_token_invalid");
        return staff[s.StaffId];
    }

    // ----- Small shared helpers -----

    private static DateTime Now => DateTime.UtcNow;

    private static string NewSecret() => Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(32));

    private static Refusal NotFound(string what) => new(404, $"ZensaVik has no {what} like that.");

    /// <summary>Checks a P-256 P1363 signature, all parts base64url except the message.</summary>
    private static bool Verify(string spki, string message, string? signature) =>
        Verify(Decode(spki), Encoding.UTF8.GetBytes(message), signature is null ? [] : Decode(signature));

    private static bool Verify(byte[] spki, byte[] data, byte[] signature)
    {
        if (signature.Length != 64) return false;
        try
        {
            using var key = ECDsa.Create();
            key.ImportSubjectPublicKeyInfo(spki, out _);
            return key.VerifyData(data, signature, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        }
        catch (CryptographicException) { return false; }
    }

    /// <summary>Base64url text to bytes; bad text is a bad request.</summary>
    private static byte[] Decode(string? text)
    {
        try { return Base64Url.DecodeFromChars((text ?? "").AsSpan()); }
        catch (FormatException) { throw new Refusal(400, "A value in the request isn't base64url."); }
    }

    private static bool SameText(string? a, string? b) =>
        a is not null && b is not null && CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(a), Encoding.UTF8.GetBytes(b));

    /// <summary>A mobile's last three digits; null when there is no mobile.</summary>
    private static string Last3(string? mobile) => mobile is { Length: >= 3 } m ? m[^3..] : null!;

    /// <summary>How many times a link or request has been released (opened by its recipient) so far.</summary>
    private static int Releases(IEnumerable<ZensaVik.Contracts.ReceiptEvent> events) => events.Count(e => e.Type == ZensaVik.Contracts.Receipts.Release);

    /// <summary>A base64url SHA-256 as the lower-case hex receipts carry; null stays null.</summary>
    private static string? Hex(string? base64Url) => base64Url is null ? null : Convert.ToHexStringLower(Decode(base64Url));

    /// <summary>A signed JWS over the canonical payload bytes, as the receipts carry.</summary>
    private string Sign(byte[] payload)
    {
        var header = Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(
            new { alg = "ES256", kid = receiptKid, typ = ZensaVik.Contracts.Receipts.JwsType }, Json));
        var signed = header + "." + Base64Url.EncodeToString(payload);
        var sig = receiptKey.SignData(Encoding.ASCII.GetBytes(signed), HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        return signed + "." + Base64Url.EncodeToString(sig);
    }

    /// <summary>Writes one message to the outbox as a readable text file, and returns its name as the message id.</summary>
    private string Send(Guid orgId, string kind, string to, string subject, string text, string? replyTo = null)
    {
        var name = $"{Now:yyyyMMdd-HHmmss}-{++messageCount:D4}-{kind}.txt";
        File.WriteAllText(Path.Combine(Outbox, name),
            $"Kind: {kind}\nTo: {to}\n" + (replyTo is null ? "" : $"Reply-To: {replyTo}\n") + $"Subject: {subject}\nSent: {Now:yyyy-MM-dd HH:mm:ss}Z\n\n{text}\n");
        sent.Add((orgId, kind, Now));
        return name;
    }
}
