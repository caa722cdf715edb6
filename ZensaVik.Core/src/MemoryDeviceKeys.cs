/*
 * Keeps one P-256 signing key per process, made on the first Ensure and gone after Delete or
 * process exit. Until Ensure runs, Current returns null and Sign throws. After Delete, the next
 * Ensure makes a different key.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;

namespace ZensaVik.Core;

/// <summary>
/// A P-256 key pair held in memory for the life of the process. Nothing is persisted, so nothing can be stolen or
/// left behind.
/// </summary>
public sealed class MemoryDeviceKeys : IDeviceKeys
{
    private readonly Func<byte[]> hardwareIdHash;
    private ECDsa? key;

    public MemoryDeviceKeys(Func<byte[]> hardwareIdHash) => this.hardwareIdHash = hardwareIdHash;

    public DeviceKeyInfo Ensure()
    {
        key ??= ECDsa.Create(ECCurve.NamedCurves.nistP256);
        return Current()!;
    }

    public DeviceKeyInfo? Current() => key is null ? null
        : new DeviceKeyInfo(key.ExportSubjectPublicKeyInfo(), null, "software");

    public byte[] Sign(byte[] data) => (key ?? throw new CryptographicException(
        "This session's ZensaVik key is missing."))
        .SignData(data, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);

    public void Delete() { key?.Dispose(); key = null; }

    public byte[] HardwareIdHash() => hardwareIdHash();
}
