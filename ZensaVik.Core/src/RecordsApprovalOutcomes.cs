/*
 * Lowercase string codes for three records-approval outcomes.
 */
namespace ZensaVik.Core;

public static class RecordsApprovalOutcomes
{
    public const string Approved = "approved";
    public const string DobMismatch = "dob_mismatch";
    public const string Declined = "declined";
}
