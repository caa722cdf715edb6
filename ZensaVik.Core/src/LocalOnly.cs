namespace ZensaVik.Core;

using ZensaVik.Contracts;

/// <summary>What the sender typed about the recipient and has not sent yet: the name,
/// the subject, and the name and date of birth to check against.</summary>
public sealed record LocalOnly(
    string RecipientName, RecordSubject Subject,
    string? RecipientCompany = null, RecipientKind? Kind = null,
    string? CallBack = null, string? IdName = null, DateOnly? IdDob = null)
{
    /// <summary>The date of birth, in the server's own spelling, which is what the
    /// verification is compared against.</summary>
    public string? IdDobText => IdDob?.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
}
