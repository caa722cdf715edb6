namespace ZensaVik.Contracts;

/// <summary>The staff inbox answer: the staff key, the maximum file size, the files to
/// collect and the transfers waiting elsewhere.</summary>
public sealed record InboxResponse(
    Guid StaffKeyId,
    long MaxFileBytes,
    IReadOnlyList<InboxFile> Files,
    IReadOnlyList<WaitingElsewhere> Elsewhere);
