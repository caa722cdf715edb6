/*
 * Eight lowercase string codes for a records send state, "none" through "error"; two share their
 * text with RecordsApprovalOutcomes.
 */
namespace ZensaVik.Core;

public static class RecordsSendStates
{
    public const string None = "none";
    public const string Waiting = "waiting";
    public const string Sending = "sending";
    public const string Sent = "sent";
    public const string Declined = "declined";
    public const string DobMismatch = "dob_mismatch";
    public const string Expired = "expired";
    public const string Error = "error";
}
