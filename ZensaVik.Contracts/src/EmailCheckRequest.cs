namespace ZensaVik.Contracts;

/// <summary>
/// Asks for a check of an email address.
/// </summary>
public sealed record EmailCheckRequest(string Email);
