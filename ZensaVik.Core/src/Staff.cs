/*
 * Keeps one staff member's ECDH and ECDSA private keys as JSON, sealed under their data key in a
 * file. The keys are loaded lazily on first use and cached in the enc and sig fields. Create
 * replaces any existing pair with fresh P-256 keys, writes them, then caches them. Sign and
 * KeyAgreement throw when Load cannot produce both keys, while Current returns null instead. A
 * separate registration file is plain JSON, and Delete clears both files and the cache.
 * SwitchableStaffKeys forwards every call to whichever store was last passed to Use, so anything
 * already holding it follows a login without being rebuilt.
 */
using System.Security.Cryptography;
using System.Text.Json;
using ZensaVik.Crypto;

namespace ZensaVik.Core;

/// <summary>
/// A staff person's signing and key-exchange keys, kept in a file under their own data key.
/// The ECDSA half signs things; the ECDH half is the staff member's long-term key-exchange key.
/// </summary>
public sealed class WrappedStaffKeys : IStaffKeys
{
    const string Purpose = "ZensaVik-staff-key-v1";

    readonly byte[] userKey;
    readonly string keyFile;
    readonly string registrationFile;
    readonly Func<byte[]> accountHash;
    readonly Func<string> displayName;

    public WrappedStaffKeys(byte[] userKey, string keyFile, string registrationFile,
        Func<byte[]> accountHash, Func<string> displayName)
    {
        this.userKey = userKey;
        this.keyFile = keyFile;
        this.registrationFile = registrationFile;
        this.accountHash = accountHash;
        this.displayName = displayName;
    }

    ECDiffieHellman? enc;
    ECDsa? sig;

    bool Load()
    {
        // Once both keys are cached the file is never read again, so a change to the file after a
        // successful load isn't seen until Delete clears the fields.
        if (enc is not null && sig is not null) return true;
        try
        {
            if (!File.Exists(keyFile)) return false;
            // A null result means the sealed text didn't open under this data key and purpose,
            // which is warned about and then treated like a missing file.
            var json = UserKeyCipher.Open(userKey, File.ReadAllText(keyFile).Trim(), Purpose);
            if (json is null)
            {
                Diag.Warn("The staff key file didn't open with this person's data key.");
                return false;
            }
            var keys = JsonSerializer.Deserialize<Stored>(json)!;
            var agreement = ECDiffieHellman.Create();
            agreement.ImportPkcs8PrivateKey(Convert.FromBase64String(keys.Enc), out _);
            var signature = ECDsa.Create();
            signature.ImportPkcs8PrivateKey(Convert.FromBase64String(keys.Sig), out _);
            // The fields are set only after both imports succeed, so a failure on the second key
            // leaves the cache empty and Load returns false.
            enc = agreement;
            sig = signature;
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException
            or JsonException or FormatException or CryptographicException)
        {
            Diag.Warn("Reading the staff key file failed", e);
            return false;
        }
    }

    public StaffKeyInfo? Current()
    {
        if (!Load()) return null;
        // Only the public halves leave here, as SubjectPublicKeyInfo DER; the private keys stay in
        // the cached objects.
        return new StaffKeyInfo(enc!.ExportSubjectPublicKeyInfo(), sig!.ExportSubjectPublicKeyInfo(), "software");
    }

    public StaffKeyInfo Create()
    {
        // Delete runs first, so the old file, the cached keys and the registration are all cleared
        // before the new pair exists, and no registration is left describing the old keys.
        Delete();
        var agreement = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        var signature = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var keys = new Stored(Convert.ToBase64String(agreement.ExportPkcs8PrivateKey()),
            Convert.ToBase64String(signature.ExportPkcs8PrivateKey()));
        Directory.CreateDirectory(Path.GetDirectoryName(keyFile)!);
        File.WriteAllText(keyFile, UserKeyCipher.Seal(userKey, JsonSerializer.Serialize(keys), Purpose));
        enc = agreement;
        sig = signature;
        // Both fields are already set, so Current takes Load's cache path and doesn't reread the
        // file just written.
        return Current()!;
    }

    public byte[] Sign(byte[] data)
    {
        if (!Load()) throw new CryptographicException("Your ZensaVik staff key is missing.");
        // P1363 format gives the fixed r followed by s concatenation rather than DER, which is 64
        // bytes for these P-256 keys.
        return sig!.SignData(data, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
    }

    public IKeyAgreement KeyAgreement()
    {
        if (!Load()) throw new CryptographicException("Your ZensaVik staff key is missing.");
        return new EcdhKeyAgreement(enc!);
    }

    public void Delete()
    {
        enc?.Dispose();
        sig?.Dispose();
        enc = null;
        sig = null;
        // Failures removing the key file are swallowed, so Delete still goes on to clear the
        // registration.
        try { File.Delete(keyFile); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        Registration = null;
    }

    public StaffKeyRegistrationInfo? Registration
    {
        get
        {
            try
            {
                // An absent, unreadable or malformed registration file all read as null.
                return File.Exists(registrationFile)
                    ? JsonSerializer.Deserialize<StaffKeyRegistrationInfo>(File.ReadAllText(registrationFile))
                    : null;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { return null; }
        }
        set
        {
            if (value is null)
            {
                // Only IOException is swallowed here, so an access error while removing the file
                // reaches the caller.
                try { File.Delete(registrationFile); }
                catch (IOException) { }
                return;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(registrationFile)!);
            File.WriteAllText(registrationFile, JsonSerializer.Serialize(value));
        }
    }

    public byte[] AccountHash() => accountHash();
    public string DisplayName() => displayName();

    sealed record Stored(string Enc, string Sig);
}

/// <summary>
/// Swaps which key set the services use when someone logs in, so everything that was already
/// handed the key store sees the right person.
/// </summary>
public sealed class SwitchableStaffKeys : IStaffKeys
{
    IStaffKeys current;
    public SwitchableStaffKeys(IStaffKeys initial) => current = initial;
    /// <summary>
    /// Later calls go to the new store; the previous one is neither disposed nor deleted here.
    /// </summary>
    public void Use(IStaffKeys keys) => current = keys;
    public StaffKeyInfo? Current() => current.Current();
    public StaffKeyInfo Create() => current.Create();
    public byte[] Sign(byte[] data) => current.Sign(data);
    public IKeyAgreement KeyAgreement() => current.KeyAgreement();
    public void Delete() => current.Delete();
    public StaffKeyRegistrationInfo? Registration
    {
        get => current.Registration;
        set => current.Registration = value;
    }
    public byte[] AccountHash() => current.AccountHash();
    public string DisplayName() => current.DisplayName();
}
