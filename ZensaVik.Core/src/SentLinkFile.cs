namespace ZensaVik.Core;

/// <summary>One file held under a sent link, named and fingerprinted.</summary>
public sealed record SentLinkFile(
    int Index, string Name, string Type, long Bytes, string Sha256);
