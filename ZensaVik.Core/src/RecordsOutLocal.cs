/*
 * An immutable record holds one records request another practice sent to this one, as this PC
 * works through it: the request as opened, the patient match, the approval asked of the patient or
 * the override, the files checked and the send. Everything after the opening fields defaults to
 * null or false. The patient's details, the consent answers and what may be sent are worked out
 * from the stored data block and file list rather than stored twice.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using ZensaVik.Contracts;

namespace ZensaVik.Core;

/// <summary>
/// A records request being answered from this PC, kept in records-out.dat by
/// <see cref="RecordsOutStore"/>. Files, Skipped and CheckedSha256 are lists, so two copies are
/// equal only when they share the same list instances.
/// </summary>
/// <param name="Step">The wizard step the staff reached, by name (see RecordsOutSteps).</param>
/// <param name="DataJson">The package's data block as JSON; null for a package without one.</param>
/// <param name="Scope">"all" or "summary".</param>
/// <param name="Files">The files picked to send, each with its checksum and, once uploaded, when.</param>
/// <param name="Skipped">Paths taken off the list, so the export folder doesn't offer them again.</param>
/// <param name="CheckedSha256">The checksums of the files when the staff ticked them as checked.</param>
/// <param name="Override">The reason code the patient's approval was overridden with.</param>
public sealed record RecordsOutLocal(
    Guid RequestId,
    string PublicId,
    string Link,
    DateTime OpenedAt,
    string FromPractice,
    string? FromPhone,
    string? Practitioner,
    string? ProviderNumber,
    bool Urgent,
    DateTime ExpiresAt,
    Guid KeyId,
    string EncPublicKey,
    string Step = "request",
    string? DataJson = null,
    string? ExportFolder = null,
    string Scope = "all",
    List<RecordsOutFile>? Files = null,
    DateTime? MatchedAt = null,
    string? MatchedBy = null,
    string? Mobile = null,
    Guid? ConfirmRequestId = null,
    string? ConfirmPublicId = null,
    DateTime? ApprovalAskedAt = null,
    string? ApprovalAnswer = null,
    string? ApprovalDob = null,
    DateTime? ApprovalAnsweredAt = null,
    string? ApprovalOutcome = null,
    string? Override = null,
    string? OverrideNote = null,
    bool OverrideDobChecked = false,
    string? OverrideBy = null,
    DateTime? OverrideAt = null,
    List<string>? Skipped = null,
    DateTime? CheckedAt = null,
    string? CheckedBy = null,
    List<string>? CheckedSha256 = null,
    DateTime? QueuedAt = null,
    string? QueuedBy = null,
    string? SendProblem = null,
    DateTime? SendProblemAt = null,
    DateTime? SentAt = null,
    string? SentBy = null,
    DateTime? DeclinedAt = null,
    string? DeclineReason = null,
    string? RequestPdfPath = null,
    string? NotePdfPath = null,
    bool SentAutomatically = false,
    DateTime? CleanedAt = null)
{
    /// <summary>The package's data block, or null when there is none or it no longer reads.</summary>
    [JsonIgnore]
    public RecordsPackageData? Data
    {
        get
        {
            if (DataJson is null) return null;
            try { return JsonSerializer.Deserialize<RecordsPackageData>(DataJson, RecordsOutStore.Json); }
            catch (JsonException) { return null; }
        }
    }

    /// <summary>The patient's signed consent answers carried in the data block, if any.</summary>
    [JsonIgnore]
    public RecordsConsentAnswers? Answers => Data is { } d ? RecordsPackage.Answers(d) : null;

    /// <summary>Whether the patient's details were typed in by the requesting practice's staff
    /// (a paper consent) rather than taken from consent answers.</summary>
    [JsonIgnore]
    public bool PatientEnteredByStaff => Answers is null && Data?.Request.Patient is not null;

    [JsonIgnore]
    public string PatientFirstName => Answers?.Patient.FirstName ?? Data?.Request.Patient?.FirstName ?? "";

    [JsonIgnore]
    public string PatientSurname => Answers?.Patient.Surname ?? Data?.Request.Patient?.Surname ?? "";

    /// <summary>Full name, or "" when the request carries none.</summary>
    [JsonIgnore]
    public string PatientName => Answers?.PatientName ?? PersonName.Join(PatientFirstName, "", PatientSurname);

    /// <summary>The patient's date of birth as the request gives it ("yyyy-MM-dd"), or null.</summary>
    [JsonIgnore]
    public string? PatientDob => Answers?.Patient.DateOfBirth ?? Data?.Request.Patient?.DateOfBirth;

    /// <summary>The files that go with the records, sent or not.</summary>
    [JsonIgnore]
    public IReadOnlyList<RecordsOutFile> ToSend => Files ?? [];

    /// <summary>Whether the files were ticked as checked and none has been added, removed or
    /// changed since.</summary>
    [JsonIgnore]
    public bool FilesChecked => CheckedAt is not null && CheckedSha256 is { } sums
        && sums.SequenceEqual(ToSend.Select(f => f.Sha256Hex), StringComparer.OrdinalIgnoreCase);

    /// <summary>Whether the records may go: the patient approved, or the staff overrode after
    /// calling them.</summary>
    [JsonIgnore]
    public bool MaySend => Override is not null || ApprovalOutcome == "approved";

    /// <summary>
    /// This copy with what happened elsewhere to the saved copy brought in: a finished send, files
    /// marked sent, the patient's answer to the approval asked, a send problem newer than the
    /// queueing, and a clean-up. Whatever this copy changed itself is kept.
    /// </summary>
    public RecordsOutLocal KeepingFrom(RecordsOutLocal? saved)
    {
        if (saved is null || saved.RequestId != RequestId) return this;
        // A cleaned request stays cleaned, and a sent one stays sent.
        if ((saved.CleanedAt is not null && CleanedAt is null) || (saved.SentAt is not null && SentAt is null)) return saved;
        var r = this;
        if (Files is { } files && saved.Files is { } sent)
            r = r with
            {
                Files = files.Select(f => f.SentAt is null && sent.FirstOrDefault(s => s.SentAt is not null
                    && string.Equals(s.Path, f.Path, StringComparison.OrdinalIgnoreCase)) is { } s ? f with { SentAt = s.SentAt } : f).ToList(),
            };
        if (saved.ApprovalAnsweredAt is not null && ApprovalAnsweredAt is null && saved.ConfirmRequestId == ConfirmRequestId)
            r = r with
            {
                ApprovalAnswer = saved.ApprovalAnswer,
                ApprovalDob = saved.ApprovalDob,
                ApprovalAnsweredAt = saved.ApprovalAnsweredAt,
                ApprovalOutcome = saved.ApprovalOutcome,
            };
        if (saved.SendProblemAt is { } at && at > (SendProblemAt ?? DateTime.MinValue) && at > (QueuedAt ?? DateTime.MinValue))
            r = r with { SendProblem = saved.SendProblem, SendProblemAt = at };
        return r;
    }
}
