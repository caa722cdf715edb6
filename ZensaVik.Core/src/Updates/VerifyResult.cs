namespace ZensaVik.Core.Updates;

/// <summary>What <see cref="UpdateVerifier"/> made of a downloaded file.</summary>
public sealed record VerifyResult(bool Ok, string? Problem, bool VersionFromManifest)
{
    /// <summary>The first check that failed, in words for the log and the dialog.</summary>
    public static VerifyResult Fail(string why) => new(false, why, false);
}
