namespace ZensaVik.Core.Updates;

/// <summary>Everything the updater needs to know to pick its next move, gathered first.</summary>
/// <remarks>
/// Reading the clock, the disk and the settings inside a decision means those decisions can't be
/// tested at all, so they're read up front and handed in.
/// </remarks>
public sealed record UpdateFacts(
    SemVersion Current,
    UpdateManifest? Latest,
    SemVersion? Minimum,
    bool Installed,
    UpdatePolicy Policy,
    UpdateTrigger Trigger,
    FailedUpdate? LastFailure,
    DateTimeOffset Now);
