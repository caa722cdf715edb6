/*
 * The stand-in for the vendor's cloud server: practice keys and the key log, and the update
 * manifest. A practice key is created once and then only rotated with the old key's endorsement;
 * each change is appended to the one key log every practice reads, chained by hash as the crypto
 * library describes. The log's head is signed only when a test has handed over its licence key
 * (the vendor signs it with a licence key, which isn't here). Practices are found by email.
 */
using System.Buffers.Text;
using System.Security.Cryptography;
using ZensaVik.Contracts;
using ZensaVik.Crypto;

namespace ZensaVik.CloudStub;

public sealed partial class CloudServer
{
    private readonly List<KeyLogEntryDto> keyLog = [];
    private (string Kid, Func<byte[], byte[]> Sign)? keyLogSigner;
    private (string Version, byte[] Package, string[] Notes)? update;

    private void MapKeys()
    {
        Map("GET", "v1/practice-key", Access.Staff, c => new PracticeKeyStatus(orgs[c.Staff.OrgId].Current, (orgs[c.Staff.OrgId].Current?.Version ?? 0) + 1));
        Map("POST", "v1/practice-key", Access.Staff, CreatePracticeKey);
        Map("POST", "v1/practice-key/rotate", Access.Staff, RotatePracticeKey);
        Map("GET", "v1/key-log", Access.Staff, KeyLogPage);
        Map("POST", "v1/key-log/problem", Access.Staff, c =>
        {
            var report = c.Read<KeyLogProblemReport>();
            orgs[c.Staff.OrgId].LogProblems.Add(report);
            Console.Error.WriteLine($"Key log refused by practice {c.Staff.OrgId}: {report.Reason} at {report.Seq}");
            return null;
        });
        Map("GET", "v1/practices/{id}/keys", Access.Staff, c =>
            PracticeKeysOf(orgs.TryGetValue(c.Id(), out var org) && org.Current is not null ? org : throw NotFound("practice key")));
        Map("POST", "v1/practices/lookup", Access.Staff, c =>
        {
            var email = c.Read<PracticeLookup>().Email?.Trim();
            return PracticeKeysOf(orgs.Values.FirstOrDefault(o => o.Current is not null && o.Email.Length > 0
                && string.Equals(o.Email, email, StringComparison.OrdinalIgnoreCase)) ?? throw NotFound("practice using that address"));
        });
        Map("GET", "windows/latest.json", Access.None, _ => update is { } u ? Manifest(u) : throw NotFound("update"));
        Map("GET", "windows/{file}", Access.None, c => update is { } u && c.Arg("file") == $"ZensaVik-v{u.Version}.exe" ? u.Package : throw NotFound("update"));
    }

    /// <summary>Serves this package as the newest version for the updates job, whose manifest sits at /windows/latest.json.</summary>
    public void PublishUpdate(string version, byte[] package, params string[] notes)
    {
        lock (gate) update = (version, package, notes);
    }

    private object Manifest((string Version, byte[] Package, string[] Notes) u) => new
    {
        version = u.Version,
        url = $"{BaseUrl}/windows/ZensaVik-v{u.Version}.exe",
        sha256 = Convert.ToHexStringLower(SHA256.HashData(u.Package)),
        size = u.Package.LongLength,
        published = Now,
        notes = u.Notes,
    };

    private object? CreatePracticeKey(Call call)
    {
        var key = call.Read<PracticeKeyDto>();
        var org = orgs[call.Staff.OrgId];
        if (org.Current is not null) throw new Refusal(409, "Your practice already has a practice passphrase. Enter it to carry on.");
        if (key.Version != 1) throw new Refusal(409, "That isn't the practice key version that comes next.");
        CheckKey(key.PublicKey);
        org.Keys.Add((key, null));
        AppendKeyLog(KeyLog.Listed, org.Id, key);
        return null;
    }

    /// <summary>A new practice key, accepted only with the current key's endorsement of it.</summary>
    private object? RotatePracticeKey(Call call)
    {
        var ask = call.Read<RotatePracticeKey>();
        var org = orgs[call.Staff.OrgId];
        var old = org.Current ?? throw new Refusal(409, "Your practice hasn't made its practice passphrase yet.");
        if (ask.New.Version != old.Version + 1) throw new Refusal(409, "That isn't the practice key version that comes next.");
        CheckKey(ask.New.PublicKey);
        if (!PracticeKeys.VerifyEndorsement(Decode(old.PublicKey), org.Id, old.Version, ask.New.Version, Decode(ask.New.PublicKey), Decode(ask.Endorsement)))
            throw new Refusal(400, "The old practice key's endorsement of the new one didn't check out.");
        org.Keys.Add((ask.New, ask.Endorsement));
        AppendKeyLog(KeyLog.Retired, org.Id, old);
        AppendKeyLog(KeyLog.Rotated, org.Id, ask.New);
        return null;
    }

    private static void CheckKey(string spki)
    {
        try { using var key = ECDsa.Create(); key.ImportSubjectPublicKeyInfo(Decode(spki), out _); }
        catch (CryptographicException) { throw new Refusal(400, "That practice key isn't a P-256 public key."); }
    }

    private void AppendKeyLog(string kind, Guid orgId, PracticeKeyDto key)
    {
        var seq = keyLog.Count + 1L;
        var previous = keyLog.Count == 0 ? KeyLog.Start : Decode(keyLog[^1].Hash);
        var fingerprint = PracticeKeys.Fingerprint(Decode(key.PublicKey));
        var ts = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        keyLog.Add(new KeyLogEntryDto(seq, kind, orgId, key.Version, fingerprint, ts,
            Base64Url.EncodeToString(KeyLog.EntryHash(seq, kind, orgId, key.Version, fingerprint, ts, previous))));
    }

    /// <summary>Whether the log lists this exact key as the practice's, not since retired.</summary>
    private bool Listed(Guid orgId, PracticeKeyDto key) =>
        keyLog.LastOrDefault(e => e.OrganisationId == orgId && e.Version == key.Version) is { Kind: not KeyLog.Retired } entry
        && entry.Fingerprint == PracticeKeys.Fingerprint(Decode(key.PublicKey));

    /// <summary>Entries after the one asked for, a page at a time, with the whole log's signed head.</summary>
    private object KeyLogPage(Call call)
    {
        var after = long.TryParse(call.Query("after"), out var a) ? a : 0;
        var entries = keyLog.Where(e => e.Seq > after).Take(ZensaVik.Contracts.KeyLogPage.Max).ToList();
        var seq = keyLog.Count;
        var hash = keyLog.Count == 0 ? KeyLog.Start : Decode(keyLog[^1].Hash);
        var signature = keyLogSigner is { } signer ? signer.Sign(System.Text.Encoding.UTF8.GetBytes(KeyLog.HeadMessage(seq, hash))) : [];
        return new KeyLogPage(entries, new KeyLogHead(seq, Base64Url.EncodeToString(hash), keyLogSigner?.Kid ?? "", Base64Url.EncodeToString(signature)),
            entries.Count > 0 && entries[^1].Seq < seq);
    }

    private PracticeKeysResponse PracticeKeysOf(Org org)
    {
        var current = org.Current!;
        var previous = org.Keys.Count > 1 ? org.Keys[^2].Key : null;
        return new PracticeKeysResponse(org.Id, org.Name, current.Version, current.PublicKey,
            staff.Values.Where(s => s.OrgId == org.Id && s.Vouch?.Version == current.Version).Select(s => s.Vouched).ToList(),
            previous?.Version, previous?.PublicKey, previous is null ? null : org.Keys[^1].Endorsement, Listed(org.Id, current));
    }
}
