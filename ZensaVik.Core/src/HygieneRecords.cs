/*
 * Describes items that can be removed from this machine, the two folders they come from, what a
 * scan returns and what each removal came to. Each item builds its own display line from its kind,
 * location, age and size, and counts itself as at least one file even with no paths. A scan's file
 * total adds up those per-item counts, so an item with no paths still adds one.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZensaVik.Core;

/// <summary>One removable thing. <see cref="KindText"/> is the category the list groups by.</summary>
public sealed record HygieneItem(
    HygieneKind Kind,
    string Name,
    string Where,
    DateTime AtUtc,
    long Bytes,
    IReadOnlyList<string> Paths,
    Guid? TransferId = null,
    SentOriginal? Original = null)
{
    /// <summary>The number of files this one removal takes with it.</summary>
    public int Files => Math.Max(1, Paths.Count);

    /// <summary>The plain word the list groups and labels by.</summary>
    public string KindText => Kind switch
    {
        HygieneKind.Transfer => "Records transfer",
        HygieneKind.Original => "Sent original",
        _ => "Received",
    };

    /// <summary>"3 files in Records · 2 days ago · 6.2 MB": where it is, how old it is and how big it is.</summary>
    public string Line(DateTime nowUtc)
    {
        // A transfer shows its file count and folder, or "Patient details only" when it has no
        // paths; other kinds show Where alone. For example, 3 paths in Records give "3 files in
        // Records", and 1 path gives "1 file in Records".
        var place = Kind == HygieneKind.Transfer
            ? Paths.Count == 0 ? "Patient details only"
                : $"{Paths.Count} file{(Paths.Count == 1 ? "" : "s")} in {Where}"
            : Where;
        // The size is left out when there are no paths, and empty parts are filtered out before
        // joining, so no separator is left dangling or doubled.
        return string.Join("  ·  ", new[] { place, DataHygiene.Age(AtUtc, nowUtc), Paths.Count == 0 ? "" : DataHygiene.Size(Bytes) }
            .Where(s => s.Length > 0));
    }
}

/// <summary>The received and records folders.</summary>
public sealed record HygieneFolders(string Received, string Records)
{
    /// <summary>Both folders, received first.</summary>
    public IReadOnlyList<string> Roots => [Received, Records];
}

/// <summary>What a read of this machine comes back with.</summary>
public sealed record HygieneScan(IReadOnlyList<HygieneItem> Items, IReadOnlyList<SentOriginal> Stale)
{
    /// <summary>Every removable thing on disk, transfers counted by what they take with them.</summary>
    public int Files => Items.Sum(i => i.Files);
}

/// <summary>What one removal of an item came to.</summary>
public sealed record HygieneOutcome(HygieneItem Item, bool Removed, int Deleted, string Reason);
