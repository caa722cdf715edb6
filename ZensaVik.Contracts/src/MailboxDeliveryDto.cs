namespace ZensaVik.Contracts;

/// <summary>Client→server shape of a browser-sealed mailbox body.</summary>
public sealed record MailboxDeliveryDto(string EphemeralPublicKey, string Nonce, string Sealed);
