/*
 * Snake_case string codes for three records prompt kinds, from "consent_signed" to
 * "approval_answered".
 */
namespace ZensaVik.Core;

public static class RecordsPromptKinds
{
    public const string ConsentSigned = "consent_signed";
    public const string RecordsReceived = "records_received";
    public const string ApprovalAnswered = "approval_answered";
}
