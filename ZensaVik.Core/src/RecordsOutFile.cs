using System;

namespace ZensaVik.Core;

/// <summary>One file in the package: its path and name, its type and size, and its SHA-256.</summary>
public sealed record RecordsOutFile(
    string Path, string Name, string Type, long Bytes, string Sha256Hex, DateTime? SentAt = null);
