/*
 * Vocabulary for medical records requests: the approval file's name, choices and integer format
 * version, document and file type names, the scope asked for, and the states of outgoing requests
 * and of transfers.
 */
namespace ZensaVik.Contracts;

public static class RecordsApproval
{
    public const string FileName = "approval.json";
    public const string Approve = "approve";
    public const string Decline = "decline";
    public const int Version = 1;
}

public static class RecordsDocumentTypes
{
    /// <summary>
    /// Shares "records_consent" with MailTicketKinds.RecordsConsent, while ConsentFileType is the
    /// shorter "consent" used as a file type.
    /// </summary>
    public const string Consent = "records_consent";
    public const string Records = "medical_records";
    public const string Approval = "records_approval";
    public const string ConsentFileType = "consent";
    public const string ApprovalFileType = "approval";
}

/// <summary>
/// Outgoing and transfer states are separate sets that both hold "declined", so a stored value
/// alone does not tell which set it came from.
/// </summary>
public static class RecordsOutStatuses
{
    public const string New = "new";
    public const string Opened = "opened";
    public const string Preparing = "preparing";
    public const string Sent = "sent";
    public const string Declined = "declined";
    public const string Closed = "closed";
    public const string Expired = "expired";
}

public static class RecordsScopes
{
    public const string All = "all";
    public const string Summary = "summary";
}

public static class RecordsTransferStatuses
{
    public const string WaitingConsent = "waiting_consent";
    public const string Signed = "signed";
    public const string WaitingRecords = "waiting_records";
    public const string Received = "received";
    public const string Declined = "declined";
    public const string Done = "done";
    public const string Cancelled = "cancelled";
}
