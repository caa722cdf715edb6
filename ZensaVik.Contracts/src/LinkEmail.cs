/*
 * Immutable positional records carry the send requests and their outcome, and two instances are
 * equal when all their fields match.
 */
namespace ZensaVik.Contracts;

public sealed record SendLinkEmail(
    string To,
    string ReplyTo,
    string PracticeName,
    string PracticePhone,
    string LinkKey,
    string Reference = null);

/// <summary>
/// Summary and Urgent both default to false, and nothing in this record stops both being true at
/// once.
/// </summary>
public sealed record SendRequestEmail(
    string To,
    string ReplyTo,
    string PracticeName,
    string PracticePhone,
    string PackageKey = null,
    bool   Summary    = false,
    bool   Urgent     = false);

public sealed record LinkEmailResult(string Status, System.DateTime SentAt);
