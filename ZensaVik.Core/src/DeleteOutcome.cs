namespace ZensaVik.Core;

/// <summary>What deleting one original came to, and if it failed, why.</summary>
public sealed record DeleteOutcome(bool Deleted, string? Problem = null);
