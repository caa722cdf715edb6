/*
 * Keeps this PC's P-256 signing key for the Windows account in the user folder, sealed with the
 * Windows Data Protection API so only this account on this PC can open it. The key is made by the
 * first Ensure and read from its file on first use after that; until it exists Current gives null
 * and Sign throws. HardwareIdHash hashes the machine's own id, so the service can tell one PC from
 * another without learning the id.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;
using ZensaVik.Core;

namespace ZensaVik.Platform.Windows;

/// <summary>The device identity for licence proofs, held for this Windows account.</summary>
public sealed class CngDeviceKeys : IDeviceKeys
{
    const string Protection = "DPAPI-v1";
    static readonly byte[] Entropy = Encoding.UTF8.GetBytes("ZensaVik-device-key-v1");
    static string KeyFile => Path.Combine(WindowsPlatform.UserFolder, "device-key.dpapi");

    ECDsa? key;

    public DeviceKeyInfo Ensure()
    {
        if (Load() is null)
        {
            var made = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            Directory.CreateDirectory(WindowsPlatform.UserFolder);
            File.WriteAllBytes(KeyFile, ProtectedData.Protect(made.ExportPkcs8PrivateKey(), Entropy, DataProtectionScope.CurrentUser));
            key = made;
        }
        return Current()!;
    }

    public DeviceKeyInfo? Current() => Load() is { } k
        ? new DeviceKeyInfo(k.ExportSubjectPublicKeyInfo(), null, Protection) : null;

    public byte[] Sign(byte[] data) => (Load() ?? throw new CryptographicException("This PC's ZensaVik key is missing."))
        .SignData(data, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);

    public void Delete()
    {
        key?.Dispose();
        key = null;
        try { File.Delete(KeyFile); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>SHA-256 of Windows' MachineGuid (the machine name where there is none), salted and lower-cased.</summary>
    public byte[] HardwareIdHash()
    {
        using var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var cryptography = machine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
        var id = cryptography?.GetValue("MachineGuid") as string ?? Environment.MachineName;
        return SHA256.HashData(Encoding.UTF8.GetBytes("ZensaVik-hardware-v1|" + id.ToLowerInvariant()));
    }

    /// <summary>The key, read from its file once; null when there is none or it doesn't open for this account.</summary>
    ECDsa? Load()
    {
        if (key is not null || !File.Exists(KeyFile)) return key;
        try
        {
            var read = ECDsa.Create();
            read.ImportPkcs8PrivateKey(ProtectedData.Unprotect(File.ReadAllBytes(KeyFile), Entropy, DataProtectionScope.CurrentUser), out _);
            return key = read;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or CryptographicException)
        {
            Diag.Warn("Reading this PC's key failed", e);
            return null;
        }
    }
}
