/*
 * The stand-in for the vendor's cloud server: what it stores, and the device and staff calls.
 * Activation and licence refresh are refused with a 403 and an error text, since no licence can
 * be signed here. A seeded device proves itself for a token by signing a timestamped nonce; a
 * staff key registers with a signature over its own public keys, opens a session by signing a
 * challenge, and is vouched for by the practice key. Devices and usage are counted from storage.
 */
using System.Buffers.Text;
using System.Security.Cryptography;
using ZensaVik.Contracts;
using ZensaVik.Crypto;

namespace ZensaVik.CloudStub;

public sealed partial class CloudServer
{
    internal sealed class Org
    {
        public Guid Id;
        public string Name = "", Email = "", Phone = "";
        public readonly List<(PracticeKeyDto Key, string? Endorsement)> Keys = [];
        public readonly List<ContactInfo> Contacts = [];
        public readonly List<DoctorInfo> Doctors = [];
        public readonly List<KeyLogProblemReport> LogProblems = [];
        public PracticeKeyDto? Current => Keys.Count == 0 ? null : Keys[^1].Key;
    }

    internal sealed class Device
    {
        public Guid Id, OrgId;
        public byte[] SigKey = [];
        public string Name = "";
        public DateTime ActivatedAt;
        public DateTime? LastSeenAt;
        public bool Removed;
        public readonly HashSet<string> Nonces = [];
    }

    internal sealed class Staff
    {
        public Guid Id, OrgId, DeviceId;
        public StaffKeyRegistration Reg = null!;
        public VouchBody? Vouch;
        public VouchedStaffKey Vouched => new(Id, Reg.EncPublicKey, Reg.SigPublicKey, Vouch?.Version ?? 0, Vouch?.Ts ?? 0, Vouch?.Vouch ?? "");
    }

    private readonly Dictionary<Guid, Org> orgs = [];
    private readonly Dictionary<Guid, Device> devices = [];
    private readonly Dictionary<Guid, Staff> staff = [];
    private readonly Dictionary<string, (Guid DeviceId, DateTime Expires)> tokens = [];
    private readonly Dictionary<Guid, (Guid StaffId, Guid DeviceId, byte[] Challenge)> sessions = [];
    private readonly Dictionary<string, (Guid StaffId, Guid DeviceId)> staffTokens = [];
    private readonly List<(Guid OrgId, string Kind, DateTime At)> sent = [];
    private int messageCount;

    /// <summary>The per-practice monthly allowance for secure link data, and the largest file.</summary>
    private const long MonthlyBytes = 10L << 30, MaxFileBytes = 500L << 20;

    private const string NoLicence = "This stand-in for the ZensaVik service can't issue licences: a licence is signed with ZensaVik's own keys.";

    private void MapDevices()
    {
        Map("POST", "v1/activation", Access.None, _ => throw new Refusal(403, NoLicence, "activation_unavailable"));
        Map("POST", "v1/activation/shared", Access.None, _ => throw new Refusal(403, NoLicence, "activation_unavailable"));
        Map("GET", "v1/licence", Access.Device, _ => throw new Refusal(403, NoLicence, "licence_unavailable"));
        Map("POST", "v1/token", Access.None, Token);
        Map("DELETE", "v1/devices/self", Access.Device, RemoveDevice);
        Map("GET", "v1/devices", Access.Device, c => devices.Values.Where(d => d.OrgId == c.Device.OrgId).Select(d =>
            new DeviceSummary(d.Id, d.Name, "windows", "software", d.Removed ? "removed" : "active", d.ActivatedAt, d.LastSeenAt, d.Id == c.Device.Id)).ToList());
        Map("GET", "v1/usage", Access.Device, Usage);
        Map("POST", "v1/staff-keys", Access.Device, RegisterStaffKey);
        Map("POST", "v1/staff-sessions", Access.Device, StartStaffSession);
        Map("POST", "v1/staff-sessions/{id}", Access.Device, FinishStaffSession);
        Map("POST", "v1/staff-keys/{id}/vouch", Access.Staff, Vouch);
    }

    /// <summary>A token for a device that signed a fresh nonce with the key it was registered with.</summary>
    private object Token(Call call)
    {
        var ask = call.Read<TokenRequest>();
        if (!devices.TryGetValue(ask.DeviceId, out var device) || device.Removed)
            throw new Refusal(403, "This PC has been removed from the practice in the ZensaVik portal.", "device_removed");
        if (Math.Abs(DateTimeOffset.UtcNow.ToUnixTimeSeconds() - ask.Ts) > 300)
            throw new Refusal(400, "This PC's clock is more than five minutes out. Correct it and try again.", "clock");
        if (!Verify(device.SigKey, System.Text.Encoding.UTF8.GetBytes(TokenMessage.For(ask.DeviceId, ask.Ts, ask.Nonce)), Decode(ask.Sig))
            || !device.Nonces.Add(ask.Nonce))
            throw new Refusal(403, "This PC's proof of itself didn't check out.");
        var token = NewSecret();
        tokens[token] = (device.Id, Now.AddSeconds(900));
        return new TokenResponse(token, 900);
    }

    private object? RemoveDevice(Call call)
    {
        call.Device.Removed = true;
        foreach (var t in tokens.Where(t => t.Value.DeviceId == call.Device.Id).ToList()) tokens.Remove(t.Key);
        return null;
    }

    private object Usage(Call call)
    {
        var org = call.Device.OrgId;
        var start = new DateTime(Now.Year, Now.Month, 1, 0, 0, 0, DateTimeKind.Utc);
        return new UsageResponse("stand-in", start, start.AddMonths(1),
            new UsageItem(sent.Count(s => s.OrgId == org && s.Kind == "sms" && s.At >= start), null),
            new UsageItem(StoredBytes(org, start), MonthlyBytes),
            new UsageItem(devices.Values.Count(d => d.OrgId == org && !d.Removed), null),
            MaxFileBytes,
            new UsageItem(photoChecks.Values.Count(p => p.OrgId == org && p.At >= start), null));
    }

    /// <summary>A staff key bound to this device's practice; the signature covers both public keys.</summary>
    private object RegisterStaffKey(Call call)
    {
        var reg = call.Read<StaffKeyRegistration>();
        var keysHash = PracticeKeys.KeysHash(Decode(reg.EncPublicKey), Decode(reg.SigPublicKey));
        if (!Verify(reg.SigPublicKey, StaffKeyMessage.For(call.Device.Id, reg.AccountHash, keysHash, reg.Ts, reg.Nonce), reg.Sig))
            throw new Refusal(400, "The staff key's signature didn't check out.");
        var known = staff.Values.FirstOrDefault(s => s.OrgId == call.Device.OrgId && s.Reg.SigPublicKey == reg.SigPublicKey && s.Reg.EncPublicKey == reg.EncPublicKey);
        if (known is null)
            staff[(known = new Staff { Id = Guid.NewGuid(), OrgId = call.Device.OrgId, DeviceId = call.Device.Id }).Id] = known;
        known.Reg = reg;
        return new StaffKeyResponse(known.Id);
    }

    /// <summary>Step one of a staff session: a random challenge for the staff key named.</summary>
    private object StartStaffSession(Call call)
    {
        if (!staff.TryGetValue(call.Read<StaffSessionStart>().StaffKeyId, out var key) || key.OrgId != call.Device.OrgId)
            throw new Refusal(404, "ZensaVik doesn't know that staff key.");
        var id = Guid.NewGuid();
        var challenge = RandomNumberGenerator.GetBytes(32);
        sessions[id] = (key.Id, call.Device.Id, challenge);
        return new StaffSessionChallenge(id, Convert.ToBase64String(challenge));
    }

    /// <summary>Step two: the challenge signed by the staff key gives the staff token.</summary>
    private object FinishStaffSession(Call call)
    {
        var id = call.Id();
        var signature = call.Read<StaffSession>().Signature;
        if (!sessions.TryGetValue(id, out var session) || session.DeviceId != call.Device.Id)
            throw new Refusal(404, "That staff sign-in has ended. Try again.");
        sessions.Remove(id);
        if (!Verify(Decode(staff[session.StaffId].Reg.SigPublicKey), session.Challenge, Decode(signature)))
            throw new Refusal(403, "The staff key's signature didn't check out.");
        var token = NewSecret();
        staffTokens[token] = (session.StaffId, session.DeviceId);
        return new StaffSessionToken(token);
    }

    /// <summary>The practice key vouches for a staff key; kept only when it verifies against that key's version.</summary>
    private object? Vouch(Call call)
    {
        var body = call.Read<VouchBody>();
        if (!staff.TryGetValue(call.Id(), out var key) || key.OrgId != call.Staff.OrgId) throw NotFound("staff key");
        var org = orgs[key.OrgId];
        var practiceKey = org.Keys.Select(k => k.Key).FirstOrDefault(k => k.Version == body.Version)
            ?? throw new Refusal(409, "Your practice has no practice key of that version.");
        if (!PracticeKeys.VerifyVouch(Decode(practiceKey.PublicKey), org.Id, body.Version, key.Id,
                Decode(key.Reg.EncPublicKey), Decode(key.Reg.SigPublicKey), body.Ts, Decode(body.Vouch)))
            throw new Refusal(400, "The practice key's vouch didn't check out.");
        key.Vouch = body;
        return null;
    }
}
