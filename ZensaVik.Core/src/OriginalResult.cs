/*
 * Records what Remove did with one original; Note shows a Gone reason as "Already gone".
 */
namespace ZensaVik.Core;

/// <summary>What became of one original after the dialog.</summary>
public sealed record OriginalResult(string Path, string Name, bool Deleted, string? Reason)
{
    public string Note => Deleted ? "Deleted" : Reason == OriginalFiles.Gone ? "Already gone" : "Kept: " + Reason;
}
