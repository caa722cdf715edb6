namespace ZensaVik.Core;

/// <summary>One box the sender can tick, carrying the plain words that go with it.</summary>
/// <param name="Tip">What this is for, shown under the box while the sender is deciding.</param>
public sealed record CheckOption(string Id, string Title, string Description, string Tip, string? Grade = null);
