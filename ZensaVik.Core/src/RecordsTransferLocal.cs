/*
 * An immutable record holds one patient's records-transfer case. Identity, doctor and old-practice
 * fields must be supplied. Every later-stage field defaults to null or false, so a transfer can be
 * created from the required fields alone.
 */
using ZensaVik.Contracts;

namespace ZensaVik.Core;

/// <summary>
/// Positional record equality compares each field by value. RecordsFiles is a List, so two
/// transfers are equal only when they share the same list instance, not merely equal contents.
/// </summary>
public sealed record RecordsTransferLocal(
    Guid TransferId,
    Guid? ConsentRequestId,
    string PatientFirstName,
    string PatientSurname,
    string DateOfBirth,
    Guid DoctorId,
    string DoctorName,
    string ProviderNumber,
    string OldPracticeName,
    string OldPracticeEmail,
    DateTime CreatedAt,
    bool PaperConsent = false,
    string? ConsentPdfPath = null,
    string? ConsentJsonPath = null,
    DateTime? ReviewedAt = null,
    string? ReviewedBy = null,
    Guid? RecordsRequestId = null,
    string? RecordsLink = null,
    DateTime? RecordsExpiresAt = null,
    DateTime? RemindedAt = null,
    string? PaperConsentPath = null,
    bool Summary = false,
    bool Urgent = false,
    string? Mobile = null,
    string? IdCheck = null,
    string? PaperIdType = null,
    List<RecordsReceivedLocal>? RecordsFiles = null,
    string? RecordPdfPath = null,
    DateTime? CleanedAt = null,
    bool PhotoId = false,
    DateTime? ConsentCollectedAt = null,
    string? PatientMiddleName = null,
    string? ConsentEmail = null)
{
    /// <summary>Full name: given names then surname.</summary>
    public string PatientName => PersonName.Join(PatientFirstName, PatientMiddleName, PatientSurname);
}
