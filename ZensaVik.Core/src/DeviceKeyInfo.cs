using ZensaVik.Contracts;
using ZensaVik.Crypto;

namespace ZensaVik.Core;

/// <summary>The result desk's device entry as the helper stores it, plus how its key is protected.</summary>
public sealed record DeviceKeyInfo(byte[] SigPublicKey, byte[] EncPublicKey, string Protection);
