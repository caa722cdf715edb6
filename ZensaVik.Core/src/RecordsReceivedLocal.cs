using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace ZensaVik.Core;

/// <summary>
/// A medical-records bundle a sending practice has delivered to this practice — the
/// local copy this practice keeps, lists and re-serves.
/// </summary>
public sealed record RecordsReceivedLocal(string Path, string Name, long Bytes, string Sha256Hex, DateTime CollectedAt);
