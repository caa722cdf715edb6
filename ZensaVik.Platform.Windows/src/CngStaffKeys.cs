/*
 * Keeps the Windows account's own staff keys - an ECDH key-exchange key and an ECDSA signing key,
 * both P-256 - in the user folder, sealed with the Windows Data Protection API so only this account
 * on this PC can open them. They are read lazily on first use; Create replaces them, and Delete
 * removes them with their registration. The registration is plain JSON beside them. AccountHash
 * and DisplayName describe the Windows account they belong to.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ZensaVik.Core;
using ZensaVik.Crypto;

namespace ZensaVik.Platform.Windows;

/// <summary>The staff keys of the Windows account, used until this person's own data key is unlocked.</summary>
public sealed class CngStaffKeys : IStaffKeys
{
    const string Protection = "DPAPI-v1";
    static readonly byte[] Entropy = Encoding.UTF8.GetBytes("ZensaVik-staff-key-v1");
    static string KeyFile => Path.Combine(WindowsPlatform.UserFolder, "staff-key.dpapi");
    static string RegistrationFile => Path.Combine(WindowsPlatform.UserFolder, "staff-key.json");

    ECDiffieHellman? enc;
    ECDsa? sig;

    bool Load()
    {
        if (enc is not null && sig is not null) return true;
        if (!File.Exists(KeyFile)) return false;
        try
        {
            var json = Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(KeyFile), Entropy, DataProtectionScope.CurrentUser));
            var keys = JsonSerializer.Deserialize<Stored>(json)!;
            var agreement = ECDiffieHellman.Create();
            agreement.ImportPkcs8PrivateKey(Convert.FromBase64String(keys.Enc), out _);
            var signature = ECDsa.Create();
            signature.ImportPkcs8PrivateKey(Convert.FromBase64String(keys.Sig), out _);
            enc = agreement;
            sig = signature;
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException
            or JsonException or FormatException or CryptographicException)
        {
            Diag.Warn("Reading the Windows account's staff key failed", e);
            return false;
        }
    }

    public StaffKeyInfo? Current() => Load()
        ? new StaffKeyInfo(enc!.ExportSubjectPublicKeyInfo(), sig!.ExportSubjectPublicKeyInfo(), Protection) : null;

    public StaffKeyInfo Create()
    {
        Delete();
        var agreement = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        var signature = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var json = JsonSerializer.Serialize(new Stored(Convert.ToBase64String(agreement.ExportPkcs8PrivateKey()),
            Convert.ToBase64String(signature.ExportPkcs8PrivateKey())));
        Directory.CreateDirectory(WindowsPlatform.UserFolder);
        File.WriteAllBytes(KeyFile, ProtectedData.Protect(Encoding.UTF8.GetBytes(json), Entropy, DataProtectionScope.CurrentUser));
        enc = agreement;
        sig = signature;
        return Current()!;
    }

    public byte[] Sign(byte[] data)
    {
        if (!Load()) throw new CryptographicException("Your ZensaVik staff key is missing.");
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
        try { File.Delete(KeyFile); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        Registration = null;
    }

    public StaffKeyRegistrationInfo? Registration
    {
        get
        {
            try
            {
                return File.Exists(RegistrationFile)
                    ? JsonSerializer.Deserialize<StaffKeyRegistrationInfo>(File.ReadAllText(RegistrationFile))
                    : null;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { return null; }
        }
        set
        {
            if (value is null)
            {
                try { File.Delete(RegistrationFile); }
                catch (IOException) { }
                return;
            }
            Directory.CreateDirectory(WindowsPlatform.UserFolder);
            File.WriteAllText(RegistrationFile, JsonSerializer.Serialize(value));
        }
    }

    /// <summary>SHA-256 of the account's SID (its domain and name where there is no SID), salted and lower-cased.</summary>
    public byte[] AccountHash() => SHA256.HashData(Encoding.UTF8.GetBytes("ZensaVik-account-v1|"
        + (SharedHostCheck.Sid() ?? Environment.UserDomainName + "\\" + Environment.UserName).ToLowerInvariant()));

    /// <summary>The account's name as Windows shows it.</summary>
    public string DisplayName() => Environment.UserName;

    sealed record Stored(string Enc, string Sig);
}
