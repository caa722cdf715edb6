/*
 * Defines the single error type thrown when sealed data fails to open or validate. Also defines an
 * SRF-1 header record whose chunk count and sealed length are recomputed from the plaintext length
 * on every read.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text.Json;

namespace ZensaVik.Crypto;

/// <summary>Thrown when sealed data can't be opened or isn't valid.</summary>
public sealed class Srf1Exception : CryptographicException
{
  public Srf1Exception(string message) : base(message) { }
}

/// <summary>The fixed part of an SRF-1 file; the rest is the chunks, sealed in order.</summary>
public readonly record struct Srf1Header(long PlaintextLength)
{
  public long ChunkCount => Srf1.ChunkCount(PlaintextLength);
  public long CiphertextLength => Srf1.CiphertextLength(PlaintextLength);
}
