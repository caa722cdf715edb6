namespace ZensaVik.Core;

/// <summary>
/// What the transfers list asked the window to show when it opened: which sheet,
/// and for which transfer.
/// </summary>
public sealed record RecordsPrompt(string Kind, Guid TransferId);
