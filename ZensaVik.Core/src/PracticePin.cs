/*
 * Keeps trusted organisation signing-key pins in one encrypted file on the device and classifies
 * each arriving key against them. Every read decrypts and deserialises the whole list, and Save
 * rewrites the whole list under a lock, so there is at most one pin per organisation. Check looks
 * up the pin and compares fingerprints. It accepts a different key only when a rotation envelope
 * shows that the pinned key endorsed it.
 */
using System.Text.Json;
using ZensaVik.Crypto;

namespace ZensaVik.Core;

/// <summary>
/// A practice's chosen name and organisation signing key, pinned on first use.
/// </summary>
/// <remarks>
/// No server copy: a first contact is trust-on-first-use, and a changed key is read out over
/// the phone before a signature over it counts. Own keys pin too, marked with <see cref="Own"/>.
/// </remarks>
public sealed record PracticePin(Guid OrganisationId, string Name, string Fingerprint,
                                 int Version, DateTime FirstSeen, bool CheckedByPhone = false,
                                 bool Own = false, Guid? VouchedStaffKeyId = null,
                                 string PublicKey = "", long? VouchTs = null, bool FromRegistry = false);

/// <summary>
/// Practice keys pinned by organisation — one local store on this device.
/// </summary>
public sealed class PracticePinStore
{
    private string _path;
    private ISecretStore _secrets;
    /// <summary>
    /// Serialises Load and the read-modify-write in Save within this instance only; separate
    /// instances on the same path share no lock.
    /// </summary>
    private readonly object _gate = new();

    public PracticePinStore(string path, ISecretStore secrets) { _path = path; _secrets = secrets; }

    /// <summary>The same per-user folder the user settings file lives in.</summary>
    public static PracticePinStore For(IAppPaths paths, ISecretStore secrets) =>
        new(Path.Combine(Path.GetDirectoryName(paths.UserSettingsFile)!, "practice-pins.dat"), secrets);

    public IReadOnlyList<PracticePin> Load()
    {
        lock (_gate) return Read();
    }

    private List<PracticePin> Read()
    {
        try
        {
            return ReadOrThrow();
        }
        // A pin that can't be read is no pin — the practice gets pinned afresh on next contact.
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            // Only I/O, access and JSON failures are absorbed here; any other exception type
            // propagates to the caller.
            Diag.Warn("Couldn't read the trusted practice keys", e);
            return [];
        }
    }

    /// <summary>Reads the pin list, letting any read or parse failure propagate.</summary>
    private List<PracticePin> ReadOrThrow()
    {
        // A missing file, or one that decrypts to nothing, means no pins yet.
        if (!File.Exists(_path)) return [];
        var json = SecretFile.Read(_path, _secrets);
        return json.Length == 0 ? [] : JsonSerializer.Deserialize<List<PracticePin>>(json, Json) ?? [];
    }

    /// <summary>Remembers a practice, replacing whatever was pinned for that organisation before.</summary>
    /// <remarks>
    /// Idempotent by <see cref="PracticePin.OrganisationId"/>.
    /// The load, removal and write happen under one lock, so concurrent callers can't both
    /// rewrite the whole list from the same snapshot and clobber each other's entry.
    /// </remarks>
    public void Save(PracticePin pin)
    {
        lock (_gate)
        {
            // The organisation's old entry is dropped and the new one appended, so a re-saved pin
            // moves to the end. If the existing file can't be read, Save throws and leaves it
            // untouched; only pins that don't parse are dropped, as Read drops them.
            List<PracticePin> pins;
            try { pins = ReadOrThrow(); }
            catch (JsonException e) { Diag.Warn("Couldn't read the trusted practice keys", e); pins = []; }
            var all = pins.Where(p => p.OrganisationId != pin.OrganisationId).Append(pin).ToList();
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            var tmp = _path + ".tmp";
            // The list is written to a sibling temporary file and then moved over the real one, so
            // the file is replaced in a single move rather than rewritten in place.
            File.WriteAllText(tmp, _secrets.ProtectForUser(JsonSerializer.Serialize(all, Json)));
            File.Move(tmp, _path, overwrite: true);
        }
    }

    /// <summary>
    /// Each lookup reads and decrypts the file afresh, so it also sees pins saved through other
    /// instances.
    /// </summary>
    public PracticePin? Find(Guid organisationId) => Load().FirstOrDefault(p => p.OrganisationId == organisationId);

    /// <summary>This device's own practice pin, when there is one.</summary>
    public PracticePin? Own() => Load().FirstOrDefault(p => p.Own);

    /// <summary>
    /// Checks an arrived key against the pin for its organisation.
    /// </summary>
    /// <remarks>
    /// <paramref name="previousPublicKey"/>, <paramref name="previousVersion"/> and
    /// <paramref name="endorsement"/> are the rotation envelope — when all three are present
    /// and the old key is the pinned one, a new key with a valid endorsement is
    /// <see cref="PinCheck.Rotated"/> rather than <see cref="PinCheck.Changed"/>.
    /// </remarks>
    public PinCheck Check(Guid organisationId, byte[] publicKey, int version,
        byte[]? previousPublicKey = null, int? previousVersion = null, byte[]? endorsement = null)
    {
        var pin = Find(organisationId);
        // No pin means first contact; Check itself stores nothing, so pinning needs a separate
        // Save.
        if (pin == null) return PinCheck.Unpinned;

        var fingerprint = PracticeKeys.Fingerprint(publicKey);
        // Only fingerprints are compared, so the version plays no part in a Same result.
        if (pin.Fingerprint == fingerprint) return PinCheck.Same;

        // For example, with key A pinned, key B arriving with previous key A, versions 3 and 4,
        // and an endorsement that VerifyEndorsement accepts for A, the organisation, 3, 4 and B
        // gives Rotated; drop any part and it is Changed. The stored pin is never updated here.
        if (previousPublicKey != null && previousVersion != null && endorsement != null
            && pin.Fingerprint == PracticeKeys.Fingerprint(previousPublicKey)
            && PracticeKeys.VerifyEndorsement(previousPublicKey, organisationId,
                previousVersion.Value, version, publicKey, endorsement))
            return PinCheck.Rotated;

        return PinCheck.Changed;
    }

    /// <summary>
    /// Web defaults read and write camelCase property names and match them case-insensitively when
    /// reading the pin file.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
}
