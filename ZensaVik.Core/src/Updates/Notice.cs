namespace ZensaVik.Core.Updates;

/// <summary>One line the updater shows, how to draw it, and the one press that acts on it.</summary>
public sealed record Notice(string Text, NoticeKind Kind, string? Action = null);
