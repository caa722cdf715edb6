namespace ZensaVik.Contracts;

/// <summary>Ask who holds this address.</summary>
public sealed record MailboxLookupRequest(string Email);

/// <summary>Who holds the address, with its public keys.</summary>
public sealed record MailboxLookup(
    Guid OrganisationId,
    string PracticeName,
    string LegalName,
    string Abn,
    int Version,
    string PracticePublicKey,
    string MailboxPublicKey,
    string Vouch,
    long VouchTs,
    bool Listed);
