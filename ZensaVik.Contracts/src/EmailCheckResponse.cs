namespace ZensaVik.Contracts;

/// <summary>Email check result, with the checks left.</summary>
public sealed record EmailCheckResponse(string Result, int ChecksLeft);
