/*
 * Fixed strings naming the kinds of mail tickets and the check states of a company mailbox.
 */
namespace ZensaVik.Contracts;

public static class MailTicketKinds
{
    public const string Transfer = "transfer";
    public const string RecordsRequest = "records_request";
    /// <summary>
    /// Same text as RecordsDocumentTypes.Consent, though the two belong to different sets.
    /// </summary>
    public const string RecordsConsent = "records_consent";
    public const string TransferSms = "transfer_sms";
}

public static class MailboxStatusCodes
{
    public const string AwaitingCheck = "awaiting_check";
    public const string Verified = "verified";
    public const string Suspended = "suspended";
}
