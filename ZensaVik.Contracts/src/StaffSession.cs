/*
 * The staff-session exchange: the client names its registered staff key, the service answers with
 * a session id and a random challenge (standard base64), the client signs the raw challenge bytes
 * with that staff key (P1363, base64url) and gets back the staff token it then sends in the
 * ZensaVik-Staff-Token header.
 */
namespace ZensaVik.Contracts;

/// <summary>POST v1/staff-sessions: the staff key a session is asked for.</summary>
public sealed record StaffSessionStart(Guid StaffKeyId);

/// <summary>The service's challenge for one session, to be signed by the staff key.</summary>
public sealed record StaffSessionChallenge(Guid SessionId, string ChallengeB64);

/// <summary>POST v1/staff-sessions/{sessionId}: the staff key's signature over the challenge.</summary>
public sealed record StaffSession(string Signature);

/// <summary>The staff token the signed challenge earns.</summary>
public sealed record StaffSessionToken(string Token);
