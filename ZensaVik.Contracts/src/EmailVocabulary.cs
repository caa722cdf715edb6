/*
 * Shared email vocabulary: outcomes of an address check, icon names, message tones and delivery
 * states of link emails, each a fixed string both sides must match exactly.
 */
namespace ZensaVik.Contracts;

/// <summary>
/// Values are lower-case snake case; renaming one breaks any side still sending the old text.
/// </summary>
public static class EmailCheckResults
{
    public const string Match = "match";
    public const string NoMatch = "no_match";
    public const string NoAddress = "no_address";
}

public static class EmailIcons
{
    public const string Document = "icon-document";
    public const string Upload = "icon-upload";
    public const string Records = "icon-records";
    public const string Check = "icon-check";
    public const string Shield = "icon-shield";
    public const string Alert = "icon-alert";
    public const string Person = "icon-person";
    public const string Card = "icon-card";
    public const string Key = "icon-key";
    public const string Deleted = "icon-deleted";
}

/// <summary>
/// With default System.Text.Json settings a tone travels as its number, so reordering members
/// changes what it means.
/// </summary>
public enum EmailTone
{
    Blue,
    Green,
    Amber,
}

public static class LinkEmailStatuses
{
    public const string Sent = "sent";
    public const string Failed = "failed";
    public const string Accepted = "accepted";
}
