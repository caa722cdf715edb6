namespace ZensaVik.Core;

/// <summary>What came of collecting a document: where it was saved, or what went wrong.</summary>
public sealed record CollectResult(string? SavedPath, string? Problem, bool Retry = false,
                                   string? Sha256 = null, string? Result = null, string? Name = null,
                                   string? Type = null, long Bytes = 0)
{
    /// <summary>Saved, but the check reported a mismatch.</summary>
    public bool Mismatch => SavedPath != null && Result == "mismatch";
}
