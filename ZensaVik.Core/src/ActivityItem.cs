/*
 * One line of the recent activity: a secure link sent or a request made from this PC, with what the
 * sender typed about it and the status the server last gave. Kept as JSON in recent-activity.dat
 * by ActivityStore and joined with the server's summaries by ActivityJoin.
 */
using System.Text.Json.Serialization;

namespace ZensaVik.Core;

/// <summary>A send or a request this PC made, as the activity list shows it.</summary>
/// <param name="Kind">"send" or "request" (see <see cref="ActivityKinds"/>).</param>
/// <param name="Recipient">Who it went to, as shown (see <see cref="RecipientText"/>).</param>
/// <param name="SubjectText">The record subject's name, when one was typed.</param>
/// <param name="Reference">The subject's reference, when one was typed.</param>
/// <param name="Status">The status word (see <see cref="ActivityStatuses"/>).</param>
/// <param name="StatusAt">When the server's status was last joined in; null before that.</param>
/// <param name="LinkWorks">Whether the link still opens, for a send.</param>
/// <param name="CallBack">The number the sender said the recipient may call back on.</param>
/// <param name="IdName">The name a photo-ID check is compared with.</param>
/// <param name="IdDob">The date of birth a photo-ID check is compared with, "yyyy-MM-dd".</param>
public sealed record ActivityItem(
    string Kind,
    Guid Id,
    DateTime At,
    string Recipient,
    string? SubjectText,
    string? Reference,
    DateTime ExpiresAt,
    string Status,
    DateTime? StatusAt = null,
    bool LinkWorks = false,
    string? CallBack = null,
    string? IdName = null,
    string? IdDob = null)
{
    /// <summary>Whether this is a secure link sent, rather than a request.</summary>
    [JsonIgnore]
    public bool IsSend => Kind == ActivityKinds.Send;

    /// <summary>
    /// Who a send or request went to, for the list: the name typed (with the company, when one was
    /// given), else the email address, else the mobile by its last three digits.
    /// </summary>
    public static string RecipientText(LocalOnly? local, string? email, string? last3)
    {
        if (!string.IsNullOrWhiteSpace(local?.RecipientName))
            return string.IsNullOrWhiteSpace(local!.RecipientCompany)
                ? local.RecipientName.Trim()
                : $"{local.RecipientName.Trim()} ({local.RecipientCompany!.Trim()})";
        if (!string.IsNullOrWhiteSpace(email)) return email!.Trim();
        return last3 is null ? "the recipient" : "the mobile ending " + last3;
    }
}
